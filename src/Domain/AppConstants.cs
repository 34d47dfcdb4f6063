/*
 * Groups fixed Ukrainian and English text values into nested static classes by area:
 * counterparties, documents, bank import and sync, HR, audit, company types. Several classes
 * repeat enums defined elsewhere, using the same member names as text. Every member is const, so
 * its value is copied into callers at compile time, and changing one requires rebuilding those
 * callers.
 */
namespace ElbeDor.Domain
{
    public static class AppConstants
    {
        // --- Типи контрагентів ---
        public static class CounterpartyTypes
        {
            /// <summary>
            /// Matches the CounterpartyType enum by member name. Fop has the same text as
            /// CompanyTypes.Fop.
            /// </summary>
            public const string Fop = "ФОП";
            public const string LegalEntity = "Юрособа";
            public const string Individual = "Фізособа";
        }

        // --- Напрямок документів (Вхідний/Вихідний) ---
        public static class DocumentDirection
        {
            /// <summary>
            /// Same member names and order as the PrimaryDocDirection enum, holding text instead of
            /// numbers.
            /// </summary>
            public const string Outgoing = "Вихідний";
            public const string Incoming = "Вхідний";
            public const string Internal = "Внутрішній";
        }

        // --- Статуси первинних документів ---
        public static class DocumentStatus
        {
            /// <summary>
            /// Mirrors PrimaryDocStatus member for member and in the same order, from Formed (1) to
            /// Cancelled (5).
            /// </summary>
            public const string Formed = "Сформовано";
            public const string PartiallyPaid = "Частково оплачено";
            public const string Paid = "Оплачено";
            public const string Posted = "Проведено"; // Для майбутнього бухгалтерського обліку
            public const string Cancelled = "Скасовано";
        }

        // --- Модуль банківської синхронізації ---
        public static class TransactionStatus
        {
            /// <summary>
            /// Mirrors BankTransactionStatus one to one, in the same order.
            /// </summary>
            public const string New = "Новий";
            public const string Recognized = "Розпізнано";
            public const string NewCounterparty = "Новий контрагент";
            public const string Duplicate = "Дублікат";
            public const string ReadyToImport = "Готово до імпорту";
        }

        public static class TransactionDirection
        {
            public const string Income = "Прихід";
            public const string Expense = "Розхід";
            /// <summary>
            /// All is an English filter value, not a direction. The TransactionDirection enum has
            /// no member for it.
            /// </summary>
            public const string All = "All";
        }

        public static class BankFormats
        {
            public const string Auto = "Auto";
            public const string SenseBank = "SenseBank";
            public const string PrivatBank = "PrivatBank";
            public const string Custom = "Custom";
            /// <summary>
            /// ProfilePrefix is only the start of a key, not a complete format key like Auto,
            /// SenseBank, PrivatBank or Custom.
            /// </summary>
            public const string ProfilePrefix = "profile_";
        }

        public static class BankSyncProviders
        {
            /// <summary>
            /// These texts equal the BankSyncType member names, and PrivatBank also equals
            /// BankFormats.PrivatBank.
            /// </summary>
            public const string Monobank = "Monobank";
            public const string PrivatBank = "PrivatBank";
        }

        public static class BankColumnRoles
        {
            /// <summary>
            /// One constant per ColumnMappingRole member, spelled identically, with None first.
            /// </summary>
            public const string None = "None";
            public const string Date = "Date";
            public const string Amount = "Amount";
            public const string IncomeAmount = "IncomeAmount";
            public const string ExpenseAmount = "ExpenseAmount";
            public const string OperationType = "OperationType";
            public const string CounterpartyName = "CounterpartyName";
            public const string CounterpartyTaxId = "CounterpartyTaxId";
            public const string CounterpartyIban = "CounterpartyIban";
            public const string Purpose = "Purpose";
        }

        // --- Кадрове діловодство ---
        public static class EmployeeStatus
        {
            public const string Working = "Працює";
            public const string Dismissed = "Звільнений";
            public const string NotRegistered = "Не оформлений";
        }

        // --- Журнал аудиту ---
        public static class AuditActions
        {
            public const string Created = "Створення";
            public const string Updated = "Редагування";
            public const string SoftDeleted = "В корзину";
            public const string Restored = "Відновлено";
            public const string HardDeleted = "Видалено остаточно";
        }

        public static class AuditEntities
        {
            public const string PrimaryDocument = "Первинний документ";

            // Кадровий модуль
            public const string Employee = "Працівник";
            public const string MonthlyPayroll = "Зарплатна відомість";

            // Інше
            public const string BankTransaction = "Банківська виписка";
            public const string ZReport = "Z-звіт";
            public const string Nomenclature = "Номенклатура";
            public const string Company = "Підприємство";
            public const string Counterparty = "Контрагент";
        }

        public static class CompanyTypes
        {
            public const string Fop = "ФОП";
            public const string Tov = "ТОВ";
            public const string Pp = "ПП";
        }

        // --- Системні контрагенти ---
        public static class StandardCounterparties
        {
            /// <summary>
            /// Any lookup of this standard counterparty by name depends on this exact text.
            /// </summary>
            public const string OneTimeCustomerName = "Разовий покупець";
        }
    }
}

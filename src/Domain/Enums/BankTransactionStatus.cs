namespace ElbeDor.Domain.Enums
{
    public enum BankTransactionStatus
    {
        /// <summary>
        /// Starts at 1, so a default-initialised status is not a valid member. Texts match
        /// AppConstants.TransactionStatus.
        /// </summary>
        New = 1,               // Новий (тільки що прочитаний з файлу)
        Recognized = 2,        // Контрагента впізнано за ЄДРПОУ або IBAN
        NewCounterparty = 3,   // Контрагента не знайдено (потрібне ручне створення)
        Duplicate = 4,         // Дублікат (вже є в базі)
        ReadyToImport = 5      // Готово до фінальної обробки
    }
}

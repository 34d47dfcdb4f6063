/*
 * Converts domain enums to Ukrainian display labels and parses free text, in Ukrainian or English,
 * back into enum values. The ToDisplayName, ToShortPrefix and similar switches map each listed
 * member to a fixed label and send unlisted values to a fallback label. Each Parse method returns
 * a default for null, empty or whitespace input. Otherwise it trims and case-folds the text and
 * tests substrings in a fixed order, so the first matching check wins and unmatched text falls
 * back to a default. The methods are static and share no state, so they can be called in any
 * order.
 */
using ElbeDor.Domain.Enums;

namespace ElbeDor.Helpers;

/// <summary>
/// Розширення для відображення національних (українською мовою) назв для перелічувальних типів (Enums) у додатку.
/// </summary>
public static class EnumDisplayExtensions
{
    // --- Про підприємницьку діяльність ---

    /// <summary>
    /// Отримати підтримуване скорочення (ФОП / Юрособа) для типу реєстрації підприємства.
    /// </summary>
    public static string ToShortPrefix(this CompanyType type) => type switch
    {
        CompanyType.Fop => "ФОП",
        CompanyType.LegalEntity => "Юрособа",
        _ => "ФОП"
    };

    /// <summary>
    /// Отримати повну юридичну назву (Фізична особа - підприємець / Юридична особа).
    /// </summary>
    public static string ToFullLegalPrefix(this CompanyType type) => type switch
    {
        CompanyType.Fop => "Фізична особа - підприємець",
        CompanyType.LegalEntity => "Юридична особа",
        _ => "Фізична особа - підприємець"
    };

    /// <summary>
    /// Отримати коротку назву для інтерфейсу (ФОП / Юрособа).
    /// </summary>
    public static string ToDisplayName(this CompanyType type) => type switch
    {
        CompanyType.Fop => "ФОП",
        CompanyType.LegalEntity => "Юрособа",
        _ => "ФОП"
    };

    // --- Про юридичні форми підприємств ---

    /// <summary>
    /// Отримати повну офіційну назву організаційно-правової форми юридичної особи.
    /// </summary>
    public static string ToDisplayName(this LegalEntityForm form) => form switch
    {
        LegalEntityForm.Tov => "ТОВ (Товариство з обмеженою відповідальністю)",
        LegalEntityForm.Pp => "ПП (Приватне підприємство)",
        LegalEntityForm.Fg => "ФГ (Фермерське господарство)",
        LegalEntityForm.At => "АТ (Акціонерне товариство)",
        LegalEntityForm.Go => "ГО (Громадська організація)",
        LegalEntityForm.Bo => "БО (Благодійна організація)",
        LegalEntityForm.Other => "Інша форма",
        _ => "ТОВ"
    };

    /// <summary>
    /// Отримати офіційний буквенний префікс юридичної форми.
    /// </summary>
    public static string ToShortPrefix(this LegalEntityForm form) => form switch
    {
        LegalEntityForm.Tov => "ТОВ",
        LegalEntityForm.Pp => "ПП",
        LegalEntityForm.Fg => "ФГ",
        LegalEntityForm.At => "АТ",
        LegalEntityForm.Go => "ГО",
        LegalEntityForm.Bo => "БО",
        _ => "ТОВ"
    };

    // --- Про кадровий облік та зарплату працівників ---

    /// <summary>
    /// Отримати стать співробітника українською мовою.
    /// </summary>
    public static string ToDisplayName(this Gender gender) => gender switch
    {
        Gender.Male => "чоловіча",
        Gender.Female => "жіноча",
        _ => "чоловіча"
    };

    /// <summary>
    /// Отримати тип розрахунку аліментів українською мовою.
    /// </summary>
    public static string ToDisplayName(this AlimonyCalculationType type) => type switch
    {
        AlimonyCalculationType.Percentage => "Відсоток",
        AlimonyCalculationType.FixedAmount => "Фіксована сума",
        _ => "Відсоток"
    };

    // --- Про номенклатурні позиції (Склад та послуги) ---

    /// <summary>
    /// Отримати тип номенклатури (Товар або Послуга) українською.
    /// </summary>
    public static string ToDisplayName(this NomenclatureType type) => type switch
    {
        NomenclatureType.Product => "Товар",
        NomenclatureType.Service => "Послуга",
        _ => "Товар"
    };

    // --- Про банківські виписки та транзакції ---

    /// <summary>
    /// Отримати тип фінансової транзакції (Прихід / Розхід) українською.
    /// </summary>
    public static string ToDisplayName(this TransactionDirection direction) => direction switch
    {
        TransactionDirection.Income => "Прихід",
        TransactionDirection.Expense => "Розхід",
        _ => "Прихід"
    };

    /// <summary>
    /// Отримати скорочений термін доходу/витрати для формування статей бюджету (Дохід / Витрата).
    /// </summary>
    public static string ToCategoryTypeName(this TransactionDirection direction) => direction switch
    {
        TransactionDirection.Income => "Дохід",
        TransactionDirection.Expense => "Витрата",
        _ => "Дохід"
    };

    /// <summary>
    /// Отримати назву банку для автоматичного оновлення виписки.
    /// </summary>
    public static string ToDisplayName(this BankSyncType syncType) => syncType switch
    {
        BankSyncType.Monobank => "Monobank",
        BankSyncType.PrivatBank => "ПриватБанк",
        _ => "Вимкнено"
    };

    // --- Про контрагентів та їхню роль ---

    /// <summary>
    /// Отримати тип контрагента українською.
    /// </summary>
    public static string ToDisplayName(this CounterpartyType type) => type switch
    {
        CounterpartyType.Fop => "ФОП",
        CounterpartyType.LegalEntity => "Юрособа",
        CounterpartyType.Individual => "Фізособа",
        _ => "ФОП"
    };

    /// <summary>
    /// Отримати бізнес-роль контрагента українською (Покупець, Постачальник, тощо).
    /// </summary>
    public static string ToDisplayName(this CounterpartyRole role) => role switch
    {
        CounterpartyRole.Universal => "Універсальний",
        CounterpartyRole.Customer => "Покупець",
        CounterpartyRole.Supplier => "Постачальник",
        CounterpartyRole.Internal => "Внутрішній",
        _ => "Універсальний"
    };

    // --- Про документи (Паспорти та Первісні документи) ---

    /// <summary>
    /// Отримати вид документа, що посвідчує особу, українською.
    /// </summary>
    public static string ToDisplayName(this PassportType type) => type switch
    {
        PassportType.IdCard => "ID-картка",
        PassportType.Booklet => "Паспорт-книжечка",
        PassportType.Foreign => "Закордонний паспорт",
        _ => "ID-картка"
    };

    /// <summary>
    /// Отримати напрямок переміщення первинного документа українською.
    /// </summary>
    public static string ToDisplayName(this PrimaryDocDirection direction) => direction switch
    {
        PrimaryDocDirection.Outgoing => "Вихідний",
        PrimaryDocDirection.Incoming => "Вхідний",
        PrimaryDocDirection.Internal => "Внутрішній",
        _ => "Вихідний"
    };

    /// <summary>
    /// Отримати поточний статус первинного документа українською.
    /// </summary>
    public static string ToDisplayName(this PrimaryDocStatus status) => status switch
    {
        PrimaryDocStatus.Formed => "Сформовано",
        PrimaryDocStatus.PartiallyPaid => "Частково оплачено",
        PrimaryDocStatus.Paid => "Оплачено",
        PrimaryDocStatus.Posted => "Проведено",
        PrimaryDocStatus.Cancelled => "Скасовано",
        _ => "Сформовано"
    };

    /// <summary>
    /// Отримати поточний статус розрахунку відпускних коштів.
    /// </summary>
    public static string ToDisplayName(this VacationStatus status) => status switch
    {
        VacationStatus.Draft => "Очікує розрахунку",
        VacationStatus.Calculated => "Розраховано",
        VacationStatus.Approved => "Затверджено",
        VacationStatus.Cancelled => "Скасовано",
        _ => "Розраховано"
    };

    /// <summary>
    /// Отримати призначення одиниць вимірювання українською.
    /// </summary>
    public static string ToDisplayName(this UnitAppliesTo appliesTo) => appliesTo switch
    {
        UnitAppliesTo.All => "Універсальна",
        UnitAppliesTo.Services => "Послуги",
        UnitAppliesTo.Goods => "Товари",
        _ => "Універсальна"
    };

    /// <summary>
    /// Отримати роль співробітника у системі українською.
    /// </summary>
    public static string ToDisplayName(this UserRole role) => role switch
    {
        UserRole.Owner => "Власник",
        UserRole.Accountant => "Бухгалтер",
        UserRole.Viewer => "Аудитор",
        _ => "Користувач"
    };

    /// <summary>
    /// Отримати поточний статус кадрового документа українською.
    /// </summary>
    public static string ToDisplayName(this HrDocumentStatus status) => status switch
    {
        HrDocumentStatus.Created => "Створено",
        HrDocumentStatus.Signed => "Підписано",
        HrDocumentStatus.Cancelled => "Скасовано",
        _ => "Створено"
    };

    /// <summary>
    /// Отримати статус обробки банківської транзакції українською.
    /// </summary>
    public static string ToDisplayName(this BankTransactionStatus status) => status switch
    {
        BankTransactionStatus.New => "Новий",
        BankTransactionStatus.Recognized => "Розпізнано",
        BankTransactionStatus.NewCounterparty => "Новий контрагент",
        BankTransactionStatus.Duplicate => "Дублікат",
        BankTransactionStatus.ReadyToImport => "Готово до імпорту",
        _ => "Новий"
    };

    // --- Парсери текстових значень (українською/англійською) у системні значення Enum ---

    public static HrDocumentStatus ParseHrDocumentStatus(string raw)
    {
        // Blank input returns Created. The text is trimmed and lower-cased, so casing and
        // surrounding spaces do not change the substring tests below.
        if (string.IsNullOrWhiteSpace(raw)) return HrDocumentStatus.Created;
        var lower = raw.Trim().ToLowerInvariant();
        // Signed is tested before Cancelled, and the first hit wins. The display labels
        // round-trip: 'Підписано' contains 'підпис' and gives Signed, 'Скасовано' contains 'скас'
        // and gives Cancelled, and 'Створено' matches neither and falls through to Created.
        if (lower.Contains("підпис") || lower.Contains("signed")) return HrDocumentStatus.Signed;
        if (lower.Contains("скас") || lower.Contains("cancel")) return HrDocumentStatus.Cancelled;
        return HrDocumentStatus.Created;
    }

    public static BankTransactionStatus ParseBankTransactionStatus(string raw)
    {
        // Blank input returns New, the same value as the ToDisplayName fallback.
        if (string.IsNullOrWhiteSpace(raw)) return BankTransactionStatus.New;
        var lower = raw.Trim().ToLowerInvariant();
        // Checks run in the order Recognized, NewCounterparty, Duplicate, ReadyToImport. 'Новий
        // контрагент' lowercases to text that reaches the second check, and 'Готово до імпорту'
        // contains 'готов'. Plain 'Новий' matches nothing and returns New.
        if (lower.Contains("розпізнан") || lower.Contains("recognized")) return BankTransactionStatus.Recognized;
        if (lower.Contains("новий контрагент")) return BankTransactionStatus.NewCounterparty;
        if (lower.Contains("дублікат") || lower.Contains("duplicate")) return BankTransactionStatus.Duplicate;
        if (lower.Contains("готов") || lower.Contains("ready")) return BankTransactionStatus.ReadyToImport;
        return BankTransactionStatus.New;
    }

    public static Gender ParseGender(string raw)
    {
        // Blank input gives Male, which matches the ToDisplayName fallback.
        if (string.IsNullOrWhiteSpace(raw)) return Gender.Male;
        var lower = raw.Trim().ToLowerInvariant();
        // Female needs the text to start with 'ж' or 'f', or to contain 'female'. For example,
        // 'Жіноча' lowercases to 'жіноча' and gives Female, while 'чоловіча' gives Male.
        if (lower.StartsWith("ж") || lower.StartsWith("f") || lower.Contains("female")) return Gender.Female;
        return Gender.Male;
    }

    public static AlimonyCalculationType ParseAlimonyType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return AlimonyCalculationType.Percentage;
        var lower = raw.Trim().ToLowerInvariant();
        // 'Фіксована сума' contains 'фікс' and gives FixedAmount. 'Відсоток' contains none of the
        // three keys and stays Percentage, as blank input does.
        if (lower.Contains("фікс") || lower.Contains("сума") || lower.Contains("fixed")) return AlimonyCalculationType.FixedAmount;
        return AlimonyCalculationType.Percentage;
    }

    public static NomenclatureType ParseNomenclatureType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return NomenclatureType.Product;
        var lower = raw.Trim().ToLowerInvariant();
        // Any of 'послуг', 'робот' or 'service' gives Service, so 'Послуга' parses to Service. All
        // other text, such as 'Товар', gives Product.
        if (lower.Contains("послуг") || lower.Contains("робот") || lower.Contains("service")) return NomenclatureType.Service;
        return NomenclatureType.Product;
    }

    public static TransactionDirection ParseTransactionDirection(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return TransactionDirection.Income;
        var lower = raw.Trim().ToLowerInvariant();
        // Expense wins when any of the five keys appears anywhere in the lowercased text. So
        // 'Розхід' gives Expense, and 'Outgoing' does too through 'out'. 'Прихід', 'credit' and
        // blank input give Income.
        if (lower.Contains("розхід") || lower.Contains("витрат") || lower.Contains("debit") || lower.Contains("out") || lower.Contains("дебет"))
            return TransactionDirection.Expense;
        return TransactionDirection.Income;
    }

    public static BankSyncType ParseBankSyncType(string raw)
    {
        // Blank input gives None. 'Вимкнено', the ToDisplayName label for None, matches no key and
        // also gives None.
        if (string.IsNullOrWhiteSpace(raw)) return BankSyncType.None;
        var lower = raw.Trim().ToLowerInvariant();
        // 'mono' is tested before the PrivatBank keys. 'Monobank' and 'ПриватБанк' lowercase to
        // texts containing 'mono' and 'приват', so both display labels parse back to their own
        // value.
        if (lower.Contains("mono")) return BankSyncType.Monobank;
        if (lower.Contains("privat") || lower.Contains("приват")) return BankSyncType.PrivatBank;
        return BankSyncType.None;
    }

    public static CompanyType ParseCompanyType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return CompanyType.Fop;
        // Unlike most parsers here, this one upper-cases the text, so its keys are written in
        // capitals, and Cyrillic and Latin keys sit together in one check.
        var upper = raw.Trim().ToUpperInvariant();
        // Any of these keys makes the company a LegalEntity. 'ТОВ' gives LegalEntity, and so does
        // 'Юрособа', whose uppercase form 'ЮРОСОБА' contains 'ЮР'. 'ФОП' contains none of the keys
        // and gives Fop, as blank input does.
        if (upper.Contains("ТОВ") || upper.Contains("TOV") || upper.Contains("LLC") || upper.Contains("ПП") || upper.Contains("ФГ") || upper.Contains("АТ") || upper.Contains("ЮР") || upper.Contains("LEGAL"))
            return CompanyType.LegalEntity;
        return CompanyType.Fop;
    }

    public static LegalEntityForm ParseLegalEntityForm(this string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return LegalEntityForm.Tov;
        // The first matching form wins in this order: ПП, ФГ, АТ, БО (full word), ГО, БО. If none
        // match, the result is Tov, which is also the empty-input default.
        var upper = raw.Trim().ToUpperInvariant();
        // Latin 'PE', 'JSC' and 'NGO' are tried alongside the Cyrillic codes. Every ToShortPrefix
        // output parses back: 'ПП', 'ФГ', 'АТ', 'ГО' and 'БО' each hit their own check, and 'ТОВ'
        // hits none and returns Tov.
        if (upper.Contains("ПП") || upper.Contains("PE")) return LegalEntityForm.Pp;
        if (upper.Contains("ФГ")) return LegalEntityForm.Fg;
        if (upper.Contains("АТ") || upper.Contains("JSC")) return LegalEntityForm.At;
        // 'Благодійна організація' uppercases to text containing 'БЛАГОДІЙН' and returns Bo here,
        // before the two-letter checks run.
        if (upper.Contains("БЛАГОДІЙН")) return LegalEntityForm.Bo;
        if (upper.Contains("ГО") || upper.Contains("NGO")) return LegalEntityForm.Go;
        if (upper.Contains("БО")) return LegalEntityForm.Bo;
        return LegalEntityForm.Tov;
    }

    public static CounterpartyType ParseCounterpartyType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return CounterpartyType.Fop;
        var lower = raw.Trim().ToLowerInvariant();
        // Legal-entity keys are tested before individual ones. 'Юрособа' contains 'юр' and gives
        // LegalEntity, 'Фізособа' contains 'фіз' and gives Individual, and 'ФОП' matches neither
        // group and gives Fop, the same as blank input.
        if (lower.Contains("юр") || lower.Contains("тов") || lower.Contains("пп") || lower.Contains("legal"))
            return CounterpartyType.LegalEntity;
        if (lower.Contains("фіз") || lower.Contains("громад") || lower.Contains("цпх") || lower.Contains("individual"))
            return CounterpartyType.Individual;
        return CounterpartyType.Fop;
    }

    public static CounterpartyRole ParseCounterpartyRole(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return CounterpartyRole.Universal;
        var lower = raw.Trim().ToLowerInvariant();
        // Checks run in the order Customer, Supplier, Internal. 'Покупець' hits 'покуп',
        // 'Постачальник' hits 'постач' and 'Внутрішній' hits 'внутр'. 'Універсальний' hits none
        // and returns Universal, as blank input does.
        if (lower.Contains("покуп") || lower.Contains("клієнт") || lower.Contains("customer"))
            return CounterpartyRole.Customer;
        if (lower.Contains("постач") || lower.Contains("supplier"))
            return CounterpartyRole.Supplier;
        if (lower.Contains("внутр") || lower.Contains("склад") || lower.Contains("internal"))
            return CounterpartyRole.Internal;
        return CounterpartyRole.Universal;
    }

    public static TaxSystemType? ParseTaxSystemType(string raw)
    {
        // Returns null for blank text, for text containing 'неплатник', and for text that no rule
        // matches, so callers receive a nullable value and have to handle null.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var lower = raw.Trim().ToLowerInvariant();
        if (lower.Contains("неплатник")) return null;
        // Group rules need both a digit and 'груп'. The digit test is a plain substring, and '1'
        // is tried before '2' and '3'. 'Спрощена (1 група)' lowercases to text with '1' and 'груп'
        // and gives SingleTaxGroup1.
        if (lower.Contains("1") && lower.Contains("груп")) return TaxSystemType.SingleTaxGroup1;
        if (lower.Contains("2") && lower.Contains("груп")) return TaxSystemType.SingleTaxGroup2;
        // The 3% rule comes before the generic group-3 rule. 'Спрощена (3 група, 3% з ПДВ)'
        // contains '3%' and gives SingleTaxGroup3_3Pct. 'Спрощена (3 група, 5% без ПДВ)' has no
        // '3%', and its 'пдв' sits inside 'без пдв', so it reaches the next line and gives
        // SingleTaxGroup3_5Pct.
        if (lower.Contains("3%") || lower.Contains("3 %") || (lower.Contains("пдв") && !lower.Contains("без пдв") && !lower.Contains("загальн"))) return TaxSystemType.SingleTaxGroup3_3Pct;
        if (lower.Contains("3") && lower.Contains("груп")) return TaxSystemType.SingleTaxGroup3_5Pct;
        // 'Загальна система' fails every earlier rule and gives General. The TaxSystemHelper
        // fallback label 'Не визначено' matches nothing and gives null.
        if (lower.Contains("загальн")) return TaxSystemType.General;
        return null;
    }

    public static PassportType ParsePassportType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return PassportType.IdCard;
        var lower = raw.Trim().ToLowerInvariant();
        // Booklet keys are tested first, then Foreign. 'Паспорт-книжечка' contains 'книж' and
        // 'Закордонний паспорт' contains 'закорд'. 'ID-картка' matches neither and gives IdCard,
        // which is also the blank-input default.
        if (lower.Contains("книж") || lower.Contains("1994") || lower.Contains("booklet")) return PassportType.Booklet;
        if (lower.Contains("закорд") || lower.Contains("foreign")) return PassportType.Foreign;
        return PassportType.IdCard;
    }

    public static PrimaryDocDirection ParsePrimaryDocDirection(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return PrimaryDocDirection.Outgoing;
        var lower = raw.Trim().ToLowerInvariant();
        // 'Вхідний' contains 'вхід' and gives Incoming, and 'Внутрішній' gives Internal through
        // 'внутр'. 'Вихідний' contains neither key, because its letters read 'вихід', so it falls
        // through to Outgoing.
        if (lower.Contains("вхід") || lower.Contains("incoming") || lower.Contains("купівл")) return PrimaryDocDirection.Incoming;
        if (lower.Contains("внутр") || lower.Contains("internal") || lower.Contains("інвент")) return PrimaryDocDirection.Internal;
        return PrimaryDocDirection.Outgoing;
    }

    public static PrimaryDocStatus ParsePrimaryDocStatus(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return PrimaryDocStatus.Formed;
        var lower = raw.Trim().ToLowerInvariant();
        // 'частков' is tested first because 'Частково оплачено' also contains 'оплач' and would
        // otherwise give Paid. 'Проведено' hits 'провед', 'Скасовано' hits 'скас', and
        // 'Сформовано' hits none and gives Formed.
        if (lower.Contains("частков")) return PrimaryDocStatus.PartiallyPaid;
        if (lower.Contains("оплач") || lower.Contains("paid")) return PrimaryDocStatus.Paid;
        if (lower.Contains("провед") || lower.Contains("posted")) return PrimaryDocStatus.Posted;
        if (lower.Contains("скас") || lower.Contains("cancel")) return PrimaryDocStatus.Cancelled;
        return PrimaryDocStatus.Formed;
    }

    public static VacationStatus ParseVacationStatus(string raw)
    {
        // Blank input gives Calculated, not Draft, which matches the ToDisplayName fallback.
        if (string.IsNullOrWhiteSpace(raw)) return VacationStatus.Calculated;
        var lower = raw.Trim().ToLowerInvariant();
        // 'Очікує розрахунку' contains 'очік' and gives Draft. 'Розраховано' matches none of the
        // three checks and gives Calculated.
        if (lower.Contains("очік") || lower.Contains("draft")) return VacationStatus.Draft;
        if (lower.Contains("затверд") || lower.Contains("approved")) return VacationStatus.Approved;
        if (lower.Contains("скас") || lower.Contains("cancel")) return VacationStatus.Cancelled;
        return VacationStatus.Calculated;
    }

    public static UnitAppliesTo ParseUnitAppliesTo(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return UnitAppliesTo.All;
        var lower = raw.Trim().ToLowerInvariant();
        // Services is tested before Goods. 'Послуги' and 'Товари' hit their own keys, and
        // 'Універсальна' hits neither, so it returns All.
        if (lower.Contains("service") || lower.Contains("послуг")) return UnitAppliesTo.Services;
        if (lower.Contains("good") || lower.Contains("товар")) return UnitAppliesTo.Goods;
        return UnitAppliesTo.All;
    }

    public static UserRole ParseUserRole(string raw)
    {
        // Blank input gives Accountant. 'Власник' gives Owner, and 'Аудитор' contains 'аудит' and
        // gives Viewer. Both 'Бухгалтер' and the ToDisplayName fallback 'Користувач' match nothing
        // and give Accountant.
        if (string.IsNullOrWhiteSpace(raw)) return UserRole.Accountant;
        var lower = raw.Trim().ToLowerInvariant();
        if (lower.Contains("owner") || lower.Contains("власник")) return UserRole.Owner;
        if (lower.Contains("view") || lower.Contains("аудит") || lower.Contains("спостерігач")) return UserRole.Viewer;
        return UserRole.Accountant;
    }
    /// <summary>
    /// Returns full names without the abbreviation. Other and any unlisted value get the Tov full
    /// name, whereas ToDisplayName gives Other its own label.
    /// </summary>
    public static string ToFullLegalPrefix(this LegalEntityForm form) => form switch
    {
        LegalEntityForm.Tov => "Товариство з обмеженою відповідальністю",
        LegalEntityForm.Pp => "Приватне підприємство",
        LegalEntityForm.Fg => "Фермерське господарство",
        LegalEntityForm.At => "Акціонерне товариство",
        LegalEntityForm.Go => "Громадська організація",
        LegalEntityForm.Bo => "Благодійна організація",
        _ => "Товариство з обмеженою відповідальністю"
    };
}

namespace ElbeDor.Domain;

/// <summary>
/// Стандартні символи табеля обліку робочого часу
/// </summary>
public static class TimesheetCodes
{
    /// <summary>
    /// Codes are written into printed timesheets, so they must stay exactly as listed, including
    /// Cyrillic letters.
    /// </summary>
    public const string WorkDay = "Р";       // Явка на роботу (робочий день)
    public const string DefaultEightHours = "8"; // Восьмигодинний робочий день
    public const string Weekend = "В";       // Вихідний день / Святковий неробочий день

    public const string VacationAnnual = "ВЧ";     // Щорічна чергова відпустка
    public const string VacationAdditional = "ВД";     // Щорічна додаткова відпустка
    public const string VacationUnpaid = "НА";     // Додаткова відпустка без збереження з/п
    public const string VacationUnpaidMandatory = "ДБ";     // Відпустка без збереження

    public const string SickLeave = "ТН";     // Нетривала хвороба (лікарняний)
    public const string MaternityLeave = "ВП";     // Відпустка по вагітності та пологах (декретна)
    
    /// <summary>
    /// MobilizedMilitary and OtherAbsence have the same code, so a cell with this code cannot be
    /// told apart by code alone.
    /// </summary>
    public const string MobilizedMilitary = "ІН";     // Перебування на військовій службі за призовом під час мобілізації
    public const string SuspendedContract = "ПП";     // Перебування в особливий період
    public const string Absent = "НЗ";     // Неявка з невідомих причин
    public const string OtherAbsence = "ІН";     // Інша неявка

    /// <summary>
    /// "0" marks days outside the employment period and is distinct from the Weekend code.
    /// </summary>
    public const string EmptyOrInactive = "0";     // Поза межами контрактного періоду
}

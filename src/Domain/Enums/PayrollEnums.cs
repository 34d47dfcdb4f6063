namespace ElbeDor.Domain.Enums;

/// <summary>
/// Типи відпусток
/// </summary>
public enum LeaveType
{
    /// <summary>
    /// Starts at 1. A default-initialised 0 is not a valid leave type.
    /// </summary>
    AnnualPaid = 1,                  // Щорічна основна
    AnnualAdditional = 2,            // Додаткова
    UnpaidAgreement = 3,             // Відпустка без збереження (за згодою)
    UnpaidMandatory = 4,              // Відпустка без збереження (обов'язкова)
    Mobilization = 5,                // Призов по мобілізації
    SuspensionContract = 6,          // Особливий період
    /// <summary>
    /// Compensation is a payout for unused days, not an actual absence.
    /// </summary>
    Compensation = 7                 // Компенсація за невикористані дні
}

/// <summary>
/// Статуси заявок на відпустку
/// </summary>
public enum VacationStatus
{
    /// <summary>
    /// Draft is 0, so a new request defaults to draft.
    /// </summary>
    Draft = 0,      // Чернетка
    Calculated = 1, // Розраховано
    Approved = 2,   // Затверджено наказом
    Cancelled = 3   // Скасовано
}

namespace ElbeDor.Domain.Enums;

public enum CompanyType
{
    /// <summary>
    /// Starts at 1, so the default 0 is not a valid company type.
    /// </summary>
    Fop = 1,            // ФОП
    LegalEntity = 2     // Юрособа (ТОВ, ПП)
}

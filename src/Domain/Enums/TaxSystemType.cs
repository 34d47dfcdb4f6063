namespace ElbeDor.Domain.Enums;

public enum TaxSystemType
{
    /// <summary>
    /// General is 0, so an unset tax system means the general system. The 3rd group has two
    /// members, one for each rate.
    /// </summary>
    General = 0, // Загальна система
    SingleTaxGroup1 = 1, // Єдиний податок, 1 група
    SingleTaxGroup2 = 2, // Єдиний податок, 2 група
    SingleTaxGroup3_5Pct = 3, // Єдиний податок, 3 група, 5%
    SingleTaxGroup3_3Pct = 4 // Єдиний податок, 3 група, 3%
}

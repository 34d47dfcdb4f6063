/*
 * Maps each tax system value to a long label or a short badge, each through a switch expression
 * with a fallback for unlisted values.
 */
using ElbeDor.Domain.Enums;

namespace ElbeDor.Helpers;

public static class TaxSystemHelper
{
    /// <summary>
    /// These labels parse back to the same value through ParseTaxSystemType, and the 'Не визначено'
    /// fallback parses to null.
    /// </summary>
    public static string GetDisplayName(TaxSystemType type) => type switch
    {
        TaxSystemType.General => "Загальна система",
        TaxSystemType.SingleTaxGroup1 => "Спрощена (1 група)",
        TaxSystemType.SingleTaxGroup2 => "Спрощена (2 група)",
        TaxSystemType.SingleTaxGroup3_5Pct => "Спрощена (3 група, 5% без ПДВ)",
        TaxSystemType.SingleTaxGroup3_3Pct => "Спрощена (3 група, 3% з ПДВ)",
        _ => "Не визначено"
    };

    /// <summary>
    /// Badges are shorter forms of the same mapping, and unlisted values get a dash.
    /// </summary>
    public static string GetShortBadge(TaxSystemType type) => type switch
    {
        TaxSystemType.General => "Загальна",
        TaxSystemType.SingleTaxGroup1 => "ФОП 1 гр.",
        TaxSystemType.SingleTaxGroup2 => "ФОП 2 гр.",
        TaxSystemType.SingleTaxGroup3_5Pct => "ЄП 3 гр. (5%)",
        TaxSystemType.SingleTaxGroup3_3Pct => "ЄП 3 гр. (3%)",
        _ => "—"
    };
}

/*
 * Holds one audited stock line and derives the counted-minus-book gap and its value at unit cost.
 */
using ElbeDor.Data;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

public class InventoryAuditItemDto
{
    public int NomenclatureId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ClassifierCode { get; set; }
    public string Unit { get; set; } = "шт";
    public decimal BookQuantity { get; set; }
    public decimal ActualQuantity { get; set; }
    public decimal UnitCost { get; set; }
    
    public decimal Difference => ActualQuantity - BookQuantity;
    /// <summary>
    /// Halves round away from zero: gap -3 at 0.125 gives -0.375, then -0.38.
    /// </summary>
    public decimal DifferenceSum => Math.Round(Difference * UnitCost, 2, MidpointRounding.AwayFromZero);
}

using ElbeDor.Domain.Enums;

namespace ElbeDor.Domain
{
    /// <summary>
    /// One stock movement; Quantity and TotalCost are negative for an outflow. Manual adjustments
    /// have no PrimaryDocumentId.
    /// </summary>
    public class StockMovement
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }
        public Warehouse? Warehouse { get; set; }
        public int NomenclatureId { get; set; }
        public Nomenclature? Nomenclature { get; set; }
        public int? PrimaryDocumentId { get; set; }
        public PrimaryDocument? PrimaryDocument { get; set; }
        public DateTime MovementDate { get; set; }
        public StockMovementType MovementType { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalCost { get; set; }
        public string? Comment { get; set; }
    }
}

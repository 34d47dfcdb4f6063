/*
 * Holds a stock item's current quantity and total cost, and derives the average unit cost from
 * them.
 */
using System;

namespace ElbeDor.Domain
{
    public class StockBalanceDto
    {
        public int NomenclatureId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string? ClassifierCode { get; set; }

        public decimal CurrentQuantity { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Rounds to two digits: TotalCost 100 with quantity 3 gives 33.33. A zero quantity gives 0
        /// instead of dividing by zero.
        /// </summary>
        public decimal AverageUnitCost => CurrentQuantity != 0 ? Math.Round(TotalCost / CurrentQuantity, 2) : 0.00m;
    }
}

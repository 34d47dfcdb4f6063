/*
 * Stores one monthly inflation index keyed by Year and Month, with a flag marking whether it was
 * entered by hand.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    public class InflationIndex
    {
        public int Id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        
        /// <summary>
        /// A decimal(6,2) column holds at most four digits before the point, so the largest value
        /// it can store is 9999.99.
        /// </summary>
        [Column(TypeName = "decimal(6,2)")]
        public decimal Value { get; set; } = 100.0M; // Індекс від 100 (напр. 112.5)
       
        public bool IsManual { get; set; } = false; // Чи був змінений вручну
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}

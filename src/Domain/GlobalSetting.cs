using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    /// <summary>
    /// Rates for one year; the defaults seed the year 2026.
    /// </summary>
    public class GlobalSetting
    {
        public int Id { get; set; }
        public int Year { get; set; } = 2026;

        [Column(TypeName = "decimal(18,2)")]
        public decimal MinWage { get; set; } = 8647.00m;

        [Column(TypeName = "decimal(18,2)")]
        public decimal LivingWage { get; set; } = 3209.00m;

        /// <summary>
        /// Rates are percentages, 18.0 meaning 18%, kept to four decimal places.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal PdfoRate { get; set; } = 18.0m;

        [Column(TypeName = "decimal(18,4)")]
        public decimal VzRate { get; set; } = 5.0m;

        [Column(TypeName = "decimal(18,4)")]
        public decimal EsvRate { get; set; } = 22.0m;

        /// <summary>
        /// Percentage of pay, 60 by default.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal AdvancePercentage { get; set; } = 60.0m;
    }
}

/*
 * Stores one year's wage and tax-rate settings, each defaulting to the matching TaxConstants
 * value. The rates use decimal(18,4) and keep four decimal places, while MinWage, LivingWage and
 * AdvancePercentage keep two.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ElbeDor.Domain
{
    public class GlobalSetting
    {
        public int Id { get; set; }
        public int Year { get; set; } = TaxConstants.CurrentYear;

        [Column(TypeName = "decimal(18,2)")]
        public decimal MinWage { get; set; } = TaxConstants.MinWage;

        [Column(TypeName = "decimal(18,2)")]
        public decimal LivingWage { get; set; } = TaxConstants.LivingWage;

        [Column(TypeName = "decimal(18,4)")]
        public decimal PdfoRate { get; set; } = TaxConstants.PdfoRate;

        [Column(TypeName = "decimal(18,4)")]
        public decimal VzRate { get; set; } = TaxConstants.MilitaryTaxRate;

        [Column(TypeName = "decimal(18,4)")]
        public decimal EsvRate { get; set; } = TaxConstants.EsvRate;

        [Column(TypeName = "decimal(18,2)")]
        public decimal AdvancePercentage { get; set; } = TaxConstants.DefaultAdvancePercent;
    }
}

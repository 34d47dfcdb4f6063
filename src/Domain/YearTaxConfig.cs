/*
 * Holds tax settings for one year and maps them to JSON names through System.Text.Json attributes.
 * The wage and rate properties start from the TaxConstants values, so any of them absent from the
 * JSON keeps that default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElbeDor.Domain
{
    public class YearTaxConfig
    {
        [JsonPropertyName("minWage")]
        public decimal MinWage { get; set; } = TaxConstants.MinWage;
        
        [JsonPropertyName("livingWage")]
        public decimal LivingWage { get; set; } = TaxConstants.LivingWage;
        
        /// <summary>
        /// Rates are percentages such as 18, like the TaxConstants rate constants;
        /// TaxConstants.ToRateFactor turns 18 into 0.18.
        /// </summary>
        [JsonPropertyName("pdfoRate")]
        public decimal PdfoRate { get; set; } = TaxConstants.PdfoRate;
        
        [JsonPropertyName("militaryTaxRate")]
        public decimal MilitaryTaxRate { get; set; } = TaxConstants.MilitaryTaxRate;
        
        [JsonPropertyName("esvRate")]
        public decimal EsvRate { get; set; } = TaxConstants.EsvRate;
        
        [JsonPropertyName("esvDisabledRate")]
        public decimal EsvDisabledRate { get; set; } = TaxConstants.EsvDisabledRate;
        
        [JsonPropertyName("vatRate")]
        public decimal VatRate { get; set; } = TaxConstants.VatRate;
        
        [JsonPropertyName("corporateProfitTaxRate")]
        public decimal CorporateProfitTaxRate { get; set; } = TaxConstants.CorporateProfitTaxRate;
        
        [JsonPropertyName("vatMandatoryLimit")]
        public decimal VatMandatoryLimit { get; set; } = 1000000.00m;

        /// <summary>
        /// These dictionaries have no initializer, so they stay null when the JSON omits them, and
        /// a lookup must check for null first.
        /// </summary>
        [JsonPropertyName("minWageOverrides")]
        public Dictionary<string, decimal> MinWageOverrides { get; set; }
        
        [JsonPropertyName("livingWageOverrides")]
        public Dictionary<string, decimal> LivingWageOverrides { get; set; }

        // Зворотна сумісність для старого полів періоду та діапазону застосування (Applied)
        [JsonPropertyName("fopLimitGroup1")]
        public decimal FopLimitGroup1 { get; set; }
        
        /// <summary>
        /// The three FOP limit properties have no initializer and read as 0 when the JSON does not
        /// contain them.
        /// </summary>
        [JsonPropertyName("fopLimitGroup2")]
        public decimal FopLimitGroup2 { get; set; }
        
        [JsonPropertyName("fopLimitGroup3")]
        public decimal FopLimitGroup3 { get; set; }
    }
}

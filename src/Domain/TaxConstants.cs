using System;

namespace ElbeDor.Domain
{
    public static class TaxConstants
    {
        /// <summary>
        /// A fixed year; yearly values that change belong in YearTaxConfig.
        /// </summary>
        public const int CurrentYear = 2026;

        // --- РОЗМІРИ МІНІМАЛЬНОЇ ЗАРПЛАТИ ТА ПРОЖИТКОВОГО МІНІМУМУ ---
        // Мінімальна зарплата з 1 січня 2026 року становить 8647 грн.
        public const decimal MinWage = 8647.00m;
        public const decimal LivingWage = 3209.00m;

        // --- ПОДАТКОВІ СТАВКИ ТА ЕКВІВАЛЕНТИ НАРАХУВАНЬ ---
        public const decimal VatRate = 20.0m; // ПДВ 20%
        public const decimal PdfoRate = 18.0m; // ПДФО 18%
        public const decimal MilitaryTaxRate = 5.0m; // Військовий збір 5%
        public const decimal EsvRate = 22.0m; // Єдиний соц. внесок 22%
        public const decimal EsvDisabledRate = 8.41m; // ЄСВ для інвалідів (8.41%) для ФОП
        public const decimal CorporateProfitTaxRate = 18.0m; // Податок на прибуток підприємств 18%
        public const decimal SingleTaxGroup3Rate = 5.0m;   // Єдиний податок 5% для ФОП 3 групи
        public const decimal SingleTaxGroup3VatRate = 3.0m; // ЄП 3% для ФОП 3 групи на загальних умовах ПДВ

        public const decimal DefaultAdvancePercent = 60.0m; // Аванс на заробітну плату 60%

        // --- КОНСТАНТИ ВІДОБРАЖЕННЯ ТА КОНСТАНТИ МНОЖНИКІВ РОЗРАХУНКІВ ---
        public static decimal VatFactor => 1.2m;
        /// <summary>
        /// These factors duplicate the rate constants above and must be kept in step with them.
        /// </summary>
        public static decimal PdfoFactor => 0.18m;         // Множник ПДФО (18% / 100)
        public static decimal MilitaryTaxFactor => 0.05m;  // Множник військового збору (5% / 100)
        public static decimal EsvFactor => 0.22m;          // Множник ЄСВ (22% / 100)
        public static decimal EsvDisabledFactor => 0.0841m; // Множник ЄСВ для інвалідів
        public static decimal CorporateProfitTaxFactor => 0.18m; // Множник податку на прибуток (18% / 100)

        // --- ТЕКСТОВІ РЯДКИ ДЛЯ UI ---
        public static string VatBadgeText => $"ПДВ {VatRate:0.#}%";
        public static string VatPayerTitle => $"Платник ПДВ ({VatRate:0.#}%)";
        public static string VatIncludedText => $"Ціна включає ПДВ {VatRate:0.#}%";

        public static string PdfoTitle => $"ПДФО ({PdfoRate:0.#}%)";
        public static string MilitaryTaxTitle => $"Військовий збір ({MilitaryTaxRate:0.#}%)";
        public static string MilitaryTaxShortTitle => $"ВЗ ({MilitaryTaxRate:0.#}%)";
        public static string EsvTitle => $"ЄСВ ({EsvRate:0.#}%)";
        public static string EsvDisabledTitle => $"ЄСВ ({EsvDisabledRate:0.##}%)";
        public static string EsvDisabledBadge => $"{EsvDisabledRate:0.##}%";
        public static string CorporateProfitTaxTitle => $"Податок на прибуток {CorporateProfitTaxRate:0.#}%";

        /// <summary>
        /// Accepts either a percent or a factor: 18 becomes 0.18, while 0.18 or exactly 1 is
        /// returned unchanged. A value of 1 is therefore treated as 100%, not 1%.
        /// </summary>
        public static decimal ToRateFactor(decimal rate)
        {
            return rate > 1.0m ? Math.Round(rate / 100m, 4, MidpointRounding.AwayFromZero) : rate;
        }

        /// <summary>
        /// Reverse of ToRateFactor: 0.0841 becomes 8.41; zero, negative values and values above 1
        /// are returned as they are.
        /// </summary>
        public static decimal ToPercentage(decimal rate)
        {
            return rate <= 1.0m && rate > 0 ? Math.Round(rate * 100m, 2, MidpointRounding.AwayFromZero) : rate;
        }

        // --- ЩОРІЧНИЙ ВІДПУСТОК ---
        // Тривалість щорічної основної відпустки = 24 календарних дні (Ст. 6)
        public const int YearlyVacationDays = 24;
    }
}

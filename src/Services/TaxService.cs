/*
 * Calculates payroll and advance withholdings and builds hint text for tax regimes, reading rates
 * and limits through TaxRateProvider for the requested year. Rates are stored as percentages and
 * divided by 100 before use. Each withholding is rounded to two decimals, with midpoint values
 * rounded away from zero. The social contribution (ЄСВ) base is capped at MaxEsvBaseMultiplier
 * times the minimum wage, while income tax and the military levy apply to the full gross amount.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services;

public class TaxService
{
    /// <summary>
    /// Caps the contribution base: with a minimum wage of 8000, the base cannot exceed 120000.
    /// </summary>
    private static readonly decimal MaxEsvBaseMultiplier = 15m;

    private readonly TaxRateProvider _taxProvider;

    public TaxService(TaxRateProvider taxProvider)
    {
        _taxProvider = taxProvider;
    }

    public decimal GetMinWage(int year, int month) => _taxProvider.GetMinWage(year, month);
    public decimal GetLivingWage(int year, int month) => _taxProvider.GetLivingWage(year, month);

    public YearTaxConfig GetYearConfig(int year) => _taxProvider.GetYearConfig(year);

    public decimal GetIncomeLimit(TaxSystemType taxSystem, int year)
    {
        var config = _taxProvider.GetYearConfig(year);
        // Unlisted regimes fall back to the group 3 limit; the General regime returns
        // VatMandatoryLimit instead of a group income ceiling.
        return taxSystem switch
        {
            TaxSystemType.SingleTaxGroup1 => config.FopLimitGroup1,
            TaxSystemType.SingleTaxGroup2 => config.FopLimitGroup2,
            TaxSystemType.SingleTaxGroup3_5Pct or TaxSystemType.SingleTaxGroup3_3Pct => config.FopLimitGroup3,
            TaxSystemType.General => config.VatMandatoryLimit,
            _ => config.FopLimitGroup3
        };
    }

    public string GetTaxSystemHint(TaxSystemType taxSystem, int year, bool isFop = true)
    {
        var config = _taxProvider.GetYearConfig(year);
        // The 0.## format drops trailing zeros, so a rate of 5.00 prints as 5 and 1.50 prints as
        // 1.5.
        return taxSystem switch
        {
            TaxSystemType.SingleTaxGroup1 =>
                $"Єдиний податок: до 10% ПМ | Військовий збір: {config.MilitaryTaxRate:0.##}% | ЄСВ: {config.EsvRate:0.##}% МЗП (Без ПДВ).",
            TaxSystemType.SingleTaxGroup2 =>
                $"Єдиний податок: до 20% МЗП | Військовий збір: {config.MilitaryTaxRate:0.##}% | ЄСВ: {config.EsvRate:0.##}% МЗП (Без ПДВ).",
            TaxSystemType.SingleTaxGroup3_5Pct =>
                $"Єдиний податок: {5m:0.##}% від доходу | Військовий збір: {config.MilitaryTaxRate:0.##}% | ЄСВ: {config.EsvRate:0.##}% МЗП (Без ПДВ).",
            TaxSystemType.SingleTaxGroup3_3Pct =>
                $"Єдиний податок: {3m:0.##}% від доходу + {TaxConstants.VatBadgeText} | Військовий збір: {config.MilitaryTaxRate:0.##}% | ЄСВ: {config.EsvRate:0.##}% МЗП.",
            TaxSystemType.General => isFop
                ? $"ПДФО {config.PdfoRate:0.##}% + Військовий збір {config.MilitaryTaxRate:0.##}% + ЄСВ {config.EsvRate:0.##}% від чистого прибутку."
                : $"{TaxConstants.CorporateProfitTaxTitle} від фінансового результату.",
            _ => "Ставки податків згідно з діючим Податковим кодексом України."
        };
    }

    public string GetCounterpartyTaxHint(TaxSystemType? taxSystem, CounterpartyType counterpartyType, int year)
    {
        var config = _taxProvider.GetYearConfig(year);
        // A null regime is treated as a private individual without entrepreneur status; it is
        // checked before the switch, so the null case never reaches the default arm.
        if (taxSystem == null)
        {
            return $"Фізична особа без статусу ФОП. {TaxConstants.PdfoTitle} + {TaxConstants.MilitaryTaxTitle} утримуються податковим агентом при виплаті.";
        }

        return taxSystem switch
        {
            TaxSystemType.SingleTaxGroup1 => "Єдиний податок 1 група (роздрібна торгівля на ринках / побутові послуги). Без ПДВ.",
            TaxSystemType.SingleTaxGroup2 => "Єдиний податок 2 група (послуги платникам ЄП або населенню, виробництво/продаж товарів). Без ПДВ.",
            TaxSystemType.SingleTaxGroup3_5Pct => $"Єдиний податок 3 група ({5m:0.##}% від отриманого доходу). Без сплати ПДВ.",
            TaxSystemType.SingleTaxGroup3_3Pct => $"Єдиний податок 3 група ({3m:0.##}% від доходу) + обов'язкова реєстрація {TaxConstants.VatPayerTitle.ToLower()}.",
            TaxSystemType.General => counterpartyType == CounterpartyType.LegalEntity
                ? $"Загальна система: {TaxConstants.CorporateProfitTaxTitle}. {TaxConstants.VatBadgeText} — за наявності свідоцтва платника."
                : $"Загальна система ФОП: ПДФО {config.PdfoRate:0.##}% + Військовий збір {config.MilitaryTaxRate:0.##}% + ЄСВ {config.EsvRate:0.##}% від чистого прибутку.",
            _ => "Загальні ставки оподаткування згідно з ПКУ."
        };
    }

    public (decimal Pdfo, decimal Military, decimal Esv, decimal NetEntitlement) CalculateAdvanceTaxes(decimal grossAdvance, int year, bool isDisabled)
    {
        // Zero or negative amounts return all zeros without reading the config.
        if (grossAdvance <= 0)
        {
            return (0, 0, 0, 0);
        }

        var config = _taxProvider.GetYearConfig(year);
        // Uses the year's base MinWage rather than GetMinWage, so monthly overrides do not change
        // the cap here.
        var maxBase = config.MinWage * MaxEsvBaseMultiplier;
        var esvBase = Math.Min(grossAdvance, maxBase);

        var rPdfo = config.PdfoRate / 100m;
        var rMilitary = config.MilitaryTaxRate / 100m;
        var rEsv = isDisabled ? (config.EsvDisabledRate / 100m) : (config.EsvRate / 100m);

        var pdfo = Math.Round(grossAdvance * rPdfo, 2, MidpointRounding.AwayFromZero);
        var military = Math.Round(grossAdvance * rMilitary, 2, MidpointRounding.AwayFromZero);
        var esv = Math.Round(esvBase * rEsv, 2, MidpointRounding.AwayFromZero);

        // ЄСВ is not subtracted from net, and Math.Max clamps net at zero; for a gross of 10000
        // with rates of 18 and 1.5, income tax is 1800, the levy 150 and net 8050.
        var netEntitlement = Math.Max(0m, grossAdvance - pdfo - military);

        return (pdfo, military, esv, netEntitlement);
    }

    public (decimal Pdfo, decimal Military, decimal EsvEmployee, decimal EsvEmployer, decimal Net) CalculateSalaryTaxes(
        decimal grossSalary, int year, int month, bool isMainJob, bool isDisabled, bool isFullMonthEmployed)
    {
        if (grossSalary <= 0)
        {
            return (0, 0, 0, 0, 0);
        }

        var config = _taxProvider.GetYearConfig(year);
        // Here the cap uses the month-specific minimum wage, so an override for this month changes
        // both the cap and the top-up rule below.
        var minWage = _taxProvider.GetMinWage(year, month);
        var maxLimit = minWage * MaxEsvBaseMultiplier;

        var esvBase = Math.Min(grossSalary, maxLimit);

        var pdfo = Math.Round(grossSalary * (config.PdfoRate / 100m), 2, MidpointRounding.AwayFromZero);
        var military = Math.Round(grossSalary * (config.MilitaryTaxRate / 100m), 2, MidpointRounding.AwayFromZero);
        var net = Math.Max(0m, grossSalary - pdfo - military);

        var rEsv = (isDisabled ? config.EsvDisabledRate : config.EsvRate) / 100m;

        // Only the top-up branch sets esvEmployer; the other branches leave it at 0.
        decimal esvEmployee, esvEmployer = 0;
        // The disabled-rate branch is checked first, so a disabled employee never gets a top-up,
        // even on a main job paid below the minimum wage.
        if (isDisabled)
        {
            esvEmployee = Math.Round(esvBase * rEsv, 2, MidpointRounding.AwayFromZero);
        }
        else if (isMainJob && isFullMonthEmployed && grossSalary < minWage)
        {
            // Top-up case: the employee part is the contribution on the actual pay, and the
            // employer part raises the total to the contribution on the full minimum wage. With
            // minWage 8000, gross 6000 and a 22% rate, the employee part is 1320, the full amount
            // is 1760 and the employer part is 440.
            esvEmployee = Math.Round(grossSalary * rEsv, 2, MidpointRounding.AwayFromZero);
            var esvOnMinWage = Math.Round(minWage * rEsv, 2, MidpointRounding.AwayFromZero);
            esvEmployer = Math.Max(0m, esvOnMinWage - esvEmployee);
        }
        else
        {
            esvEmployee = Math.Round(esvBase * rEsv, 2, MidpointRounding.AwayFromZero);
        }

        return (pdfo, military, esvEmployee, esvEmployer, net);
    }
}

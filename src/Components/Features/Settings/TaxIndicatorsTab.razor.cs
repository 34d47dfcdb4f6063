/*
 * Shows the tax figures for one selected year and lets the user review, sync and hand-edit twelve
 * monthly inflation indexes. At start-up, and whenever a valid year is entered,
 * UpdateConfigForYear takes the year's configuration from TaxProvider and turns its minimum wage
 * overrides into labelled periods; LoadYearData then fills monthValues from InflationService. The
 * render method only reads currentConfig, minWagePeriods, monthValues, selectedYear and isSyncing.
 * The handlers change these fields and rely on Blazor re-rendering after each event. Month edits
 * live only in memory until the save button stores the manual ones. Any reload caused by a year
 * change, a sync or a save replaces monthValues with stored data and drops edits that were not
 * saved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System;
using ElbeDor.Domain;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.Settings;

public class TaxIndicatorsTab : ComponentBase
{
    /// <summary>
    /// True while SyncInflation runs. Rendering reads it to disable the sync button and to swap its
    /// icon for a spinner, so a second sync cannot start from the UI while the first is still
    /// awaiting.
    /// </summary>
    private bool isSyncing;

    /// <summary>
    /// Builds the whole tab from component state. The integer passed to each builder call is a
    /// fixed sequence number that Blazor uses to match elements between renders, so it must stay
    /// constant for a given position even inside loops and branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "d-flex flex-column h-100 w-100 gap-3");
        __builder.AddAttribute(2, "style", "overflow-x: hidden;");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "page-top-bar pb-2 border-bottom");
        __builder.AddMarkupContent(5, "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-bank fs-5\"></i></div>\r\n            <div><h5 class=\"page-title fs-6 mb-0\">Державні нормативи та податкові ставки</h5>\r\n                <p class=\"page-subtitle mb-0\">Офіційні показники України згідно з нормами Податкового кодексу та Держбюджету</p></div></div>\r\n\r\n        ");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "d-flex align-items-center gap-2");
        __builder.AddMarkupContent(8, "<label class=\"form-label text-secondary small fw-bold mb-0\">Рік:</label>\r\n            ");
        __builder.OpenElement(9, "input");
        __builder.AddAttribute(10, "type", "number");
        __builder.AddAttribute(11, "class", "form-control form-control-sm text-center fw-bold font-monospace");
        __builder.AddAttribute(12, "style", "width: 90px;");
        // The year box is fed from selectedYear. The box is not two-way bound: typed text reaches
        // state only through OnYearInputChanged, which rejects non-numbers and years outside
        // 1990–2100.
        __builder.AddAttribute(13, "value", selectedYear);
        __builder.AddAttribute(14, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnYearInputChanged));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "row g-3");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "col-md-6");
        __builder.OpenElement(20, "div");
        __builder.AddAttribute(21, "class", "card p-3 h-100 d-flex flex-column justify-content-between border");
        __builder.AddAttribute(22, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important; border-left: 4px solid var(--primary) !important;");
        __builder.OpenElement(23, "div");
        __builder.AddMarkupContent(24, "<span class=\"text-secondary small fw-semibold text-uppercase d-block mb-2\" style=\"font-size: 0.74rem; letter-spacing: 0.3px;\">\r\n                        Мінімальна заробітна плата\r\n                    </span>");
        // More than one period means the minimum wage changes during the year, so each period is
        // shown as its own chip. With zero or one period, a single large figure from
        // currentConfig.MinWage is shown instead.
        if (minWagePeriods.Count > 1)
        {
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "d-flex flex-wrap gap-2 mb-2");
            foreach (var ms in minWagePeriods)
            {
            var __b_ms = ms;
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "p-2 rounded-3 border");
            __builder.AddAttribute(29, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
            __builder.OpenElement(30, "span");
            __builder.AddAttribute(31, "class", "text-muted small d-block font-monospace");
            __builder.AddAttribute(32, "style", "font-size: 0.72rem;");
            __builder.AddContent(33, __b_ms.Item1);
            __builder.AddContent(34, ":");
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n                                    ");
            __builder.OpenElement(36, "span");
            __builder.AddAttribute(37, "class", "fw-bold font-monospace fs-5");
            __builder.AddAttribute(38, "style", "color: var(--primary);");
            __builder.AddContent(39, __b_ms.Item2.ToString("N2"));
            __builder.AddMarkupContent(40, " ₴\r\n                                    ");
            __builder.CloseElement();
            __builder.CloseElement();

            }
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(41, "h3");
            __builder.AddAttribute(42, "class", "fw-bold font-monospace mb-2");
            __builder.AddAttribute(43, "style", "color: var(--primary);");
            __builder.AddContent(44, currentConfig.MinWage.ToString("N2"));
            __builder.AddMarkupContent(45, " ₴\r\n                        ");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n                ");
        __builder.OpenElement(47, "small");
        __builder.AddAttribute(48, "class", "text-muted");
        __builder.AddAttribute(49, "style", "font-size: 0.78rem;");
        __builder.AddMarkupContent(50, "\r\n                    База для розрахунку мінімального ЄСВ (22%)");
        // The note about the period of effect is added only when the chips are shown, so the
        // caption matches the layout chosen above.
        __builder.AddContent(51, minWagePeriods.Count > 1 ? " з урахуванням періоду дії" : "");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(52, "\r\n\r\n        \r\n        ");
        __builder.OpenElement(53, "div");
        __builder.AddAttribute(54, "class", "col-md-6");
        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "card p-3 h-100 d-flex flex-column justify-content-between border");
        __builder.AddAttribute(57, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important; border-left: 4px solid var(--success) !important;");
        __builder.OpenElement(58, "div");
        __builder.AddMarkupContent(59, "<span class=\"text-secondary small fw-semibold text-uppercase d-block mb-2\" style=\"font-size: 0.74rem; letter-spacing: 0.3px;\">\r\n                        Прожитковий мінімум для працездатних\r\n                    </span>\r\n                    ");
        __builder.OpenElement(60, "h3");
        __builder.AddAttribute(61, "class", "fw-bold font-monospace mb-2");
        __builder.AddAttribute(62, "style", "color: var(--success);");
        __builder.AddContent(63, currentConfig.LivingWage.ToString("N2"));
        __builder.AddMarkupContent(64, " ₴\r\n                    ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n                ");
        __builder.AddMarkupContent(66, "<small class=\"text-muted\" style=\"font-size: 0.78rem;\">Базова сума для нарахування щомісячної індексації зарплати</small>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(67, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(68, "div");
        __builder.OpenElement(69, "div");
        __builder.AddAttribute(70, "class", "d-flex align-items-center gap-2 mb-2");
        __builder.AddMarkupContent(71, "<i class=\"bi bi-percent text-primary fs-6\"></i>\r\n            ");
        __builder.OpenElement(72, "h6");
        __builder.AddAttribute(73, "class", "fw-semibold mb-0");
        __builder.AddAttribute(74, "style", "color: var(--text-main);");
        __builder.AddMarkupContent(75, "Ставки податків та зборів за ");
        __builder.AddContent(76, selectedYear);
        __builder.AddMarkupContent(77, " рік");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(78, "\r\n\r\n        ");
        __builder.OpenElement(79, "div");
        __builder.AddAttribute(80, "class", "page-table-card");
        __builder.OpenElement(81, "div");
        __builder.AddAttribute(82, "class", "table-scroll-area");
        __builder.OpenElement(83, "table");
        __builder.AddAttribute(84, "class", "custom-table");
        __builder.AddMarkupContent(85, "<thead><tr><th class=\"ps-3\" style=\"min-width: 240px;\">Податок / Збір</th>\r\n                            <th style=\"width: 120px;\" class=\"text-center\">Ставка</th>\r\n                            <th>Опис застосування</th></tr></thead>\r\n                    ");
        __builder.OpenElement(86, "tbody");
        __builder.OpenElement(87, "tr");
        __builder.AddMarkupContent(88, "<td class=\"fw-semibold ps-3\" style=\"color: var(--text-main);\">ПДФО (Податок на доходи фізичних осіб)</td>\r\n                            ");
        __builder.OpenElement(89, "td");
        __builder.AddAttribute(90, "class", "text-center");
        __builder.OpenElement(91, "span");
        __builder.AddAttribute(92, "class", "badge-custom-pill badge-pill-primary font-monospace");
        // Rates are shown with one decimal place, except the disabled-person rate below, which
        // uses two, so a rate with a second decimal digit is not rounded away in that row.
        __builder.AddContent(93, currentConfig.PdfoRate.ToString("0.0"));
        __builder.AddMarkupContent(94, " %\r\n                                ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(95, "\r\n                            ");
        __builder.AddMarkupContent(96, "<td class=\"text-secondary small\">Утримується з нарахованої зарплати найманих працівників</td>");
        __builder.CloseElement();
        __builder.AddMarkupContent(97, "\r\n                        ");
        __builder.OpenElement(98, "tr");
        __builder.AddMarkupContent(99, "<td class=\"fw-semibold ps-3\" style=\"color: var(--text-main);\">Військовий збір</td>\r\n                            ");
        __builder.OpenElement(100, "td");
        __builder.AddAttribute(101, "class", "text-center");
        __builder.OpenElement(102, "span");
        __builder.AddAttribute(103, "class", "badge-custom-pill badge-pill-danger font-monospace");
        __builder.AddContent(104, currentConfig.MilitaryTaxRate.ToString("0.0"));
        __builder.AddMarkupContent(105, " %\r\n                                ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(106, "\r\n                            ");
        __builder.AddMarkupContent(107, "<td class=\"text-secondary small\">Утримується з доходів та заробітної плати</td>");
        __builder.CloseElement();
        __builder.AddMarkupContent(108, "\r\n                        ");
        __builder.OpenElement(109, "tr");
        __builder.AddMarkupContent(110, "<td class=\"fw-semibold ps-3\" style=\"color: var(--text-main);\">ЄСВ (Єдиний соціальний внесок)</td>\r\n                            ");
        __builder.OpenElement(111, "td");
        __builder.AddAttribute(112, "class", "text-center");
        __builder.OpenElement(113, "span");
        __builder.AddAttribute(114, "class", "badge-custom-pill badge-pill-success font-monospace");
        __builder.AddContent(115, currentConfig.EsvRate.ToString("0.0"));
        __builder.AddMarkupContent(116, " %\r\n                                ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(117, "\r\n                            ");
        __builder.AddMarkupContent(118, "<td class=\"text-secondary small\">Нараховується роботодавцем на фонд оплати праці</td>");
        __builder.CloseElement();
        __builder.AddMarkupContent(119, "\r\n                        ");
        __builder.OpenElement(120, "tr");
        __builder.AddMarkupContent(121, "<td class=\"fw-semibold ps-3\" style=\"color: var(--text-main);\">ЄСВ для осіб з інвалідністю</td>\r\n                            ");
        __builder.OpenElement(122, "td");
        __builder.AddAttribute(123, "class", "text-center");
        __builder.OpenElement(124, "span");
        __builder.AddAttribute(125, "class", "badge-custom-pill badge-pill-info font-monospace");
        __builder.AddContent(126, currentConfig.EsvDisabledRate.ToString("0.00"));
        __builder.AddMarkupContent(127, " %\r\n                                ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(128, "\r\n                            ");
        __builder.AddMarkupContent(129, "<td class=\"text-secondary small\">Пільгова ставка для працівників з підтвердженою інвалідністю</td>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(130, "\r\n\r\n    \r\n    ");
        __builder.OpenElement(131, "div");
        __builder.AddAttribute(132, "class", "card p-3 border");
        __builder.AddAttribute(133, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
        __builder.OpenElement(134, "div");
        __builder.AddAttribute(135, "class", "d-flex justify-content-between align-items-center mb-3 pb-2 border-bottom flex-wrap gap-2");
        __builder.OpenElement(136, "div");
        __builder.OpenElement(137, "div");
        __builder.AddAttribute(138, "class", "d-flex align-items-center gap-2");
        __builder.AddMarkupContent(139, "<i class=\"bi bi-graph-up-arrow text-primary\"></i>\r\n                    ");
        __builder.OpenElement(140, "span");
        __builder.AddAttribute(141, "class", "fw-semibold");
        __builder.AddAttribute(142, "style", "color: var(--text-main);");
        __builder.AddMarkupContent(143, "Індекси споживчих цін (інфляції) за ");
        __builder.AddContent(144, selectedYear);
        __builder.AddMarkupContent(145, " рік");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(146, "\r\n                ");
        __builder.AddMarkupContent(147, "<div class=\"page-subtitle mt-1\">Офіційні дані Держстату для щомісячного розрахунку індексації зарплати</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(148, "\r\n            ");
        __builder.OpenElement(149, "div");
        __builder.AddAttribute(150, "class", "d-flex gap-2");
        __builder.OpenElement(151, "button");
        __builder.AddAttribute(152, "type", "button");
        __builder.AddAttribute(153, "class", "btn btn-secondary btn-sm d-flex align-items-center gap-2 px-3");
        // Sync and save are separate actions. Sync fetches indexes through the service and then
        // reloads them, while save writes only the months the user has marked as manual.
        __builder.AddAttribute(154, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SyncInflation));
        // Blazor omits a boolean attribute when its value is false, so the button is enabled
        // whenever isSyncing is false.
        __builder.AddAttribute(155, "disabled", isSyncing);
        if (isSyncing)
        {
            __builder.AddMarkupContent(156, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>\r\n                        ");
            __builder.AddMarkupContent(157, "<span>Оновлення...</span>");
        }
        else
        {
            __builder.AddMarkupContent(158, "<i class=\"bi bi-cloud-arrow-down-fill text-primary\"></i>\r\n                        ");
            __builder.AddMarkupContent(159, "<span>Синхронізувати</span>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(160, "\r\n                ");
        __builder.OpenElement(161, "button");
        __builder.AddAttribute(162, "type", "button");
        __builder.AddAttribute(163, "class", "btn btn-primary btn-sm d-flex align-items-center gap-2 px-3");
        __builder.AddAttribute(164, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAllManualChanges));
        __builder.AddMarkupContent(165, "<i class=\"bi bi-check2\"></i>\r\n                    ");
        __builder.AddMarkupContent(166, "<span>Зберегти зміни</span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(167, "\r\n\r\n        ");
        __builder.OpenElement(168, "div");
        __builder.AddAttribute(169, "class", "row g-2");
        // Always renders exactly twelve month cards, indexed into monthValues by month minus one.
        // This relies on monthValues keeping its twelve entries, which LoadYearData preserves by
        // replacing items in place rather than resizing.
        for (int i = 1; i <= 12; i++)
        {
            // The for-loop variable i is a single variable shared by every closure created in the
            // loop. Without this per-iteration copy, each onchange lambda would see i after the
            // loop ends, which is 13, and would write to the wrong month.
            var currentMonth = i;
            var item = monthValues[currentMonth - 1];
            // A month counts as future only when the selected year is the current calendar year
            // and the month is later than today's. For earlier or later years nothing is future.
            // The flag changes only the placeholder, not whether the input can be edited.
            var isFuture = selectedYear == DateTime.Today.Year && currentMonth > DateTime.Today.Month;
        __builder.OpenElement(170, "div");
        __builder.AddAttribute(171, "class", "col-6 col-md-4 col-lg-3");
        __builder.OpenElement(172, "div");
        __builder.AddAttribute(173, "class", "month-rate-card");
        __builder.OpenElement(174, "div");
        __builder.AddAttribute(175, "class", "d-flex justify-content-between align-items-center");
        __builder.OpenElement(176, "span");
        __builder.AddAttribute(177, "class", "fw-medium small");
        __builder.AddAttribute(178, "style", "color: var(--text-main); font-size: 0.8rem;");
        __builder.AddContent(179, GetMonthName(currentMonth));
        __builder.CloseElement();
        // The badge is chosen in priority order: a manual entry wins, then any positive stored
        // value, and otherwise the month is shown as pending. For example, a month with Value 0
        // and IsManual false shows the pending badge.
        if (item.IsManual)
        {
            __builder.AddMarkupContent(180, "<span class=\"badge-custom-pill badge-pill-warning\" style=\"font-size: 0.68rem;\">\r\n                                    Вручну\r\n                                </span>");
        }
        else if (item.Value > 0m)
        {
            __builder.AddMarkupContent(181, "<span class=\"badge-custom-pill badge-pill-success\" style=\"font-size: 0.68rem;\">\r\n                                    Держстат\r\n                                </span>");
        }
        else
        {
            __builder.AddMarkupContent(182, "<span class=\"badge-custom-pill\" style=\"font-size: 0.68rem;\">\r\n                                    Очікується\r\n                                </span>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(183, "\r\n                        ");
        __builder.OpenElement(184, "div");
        __builder.AddAttribute(185, "class", "month-rate-input-box");
        __builder.OpenElement(186, "input");
        __builder.AddAttribute(187, "type", "number");
        __builder.AddAttribute(188, "step", "0.01");
        __builder.AddAttribute(189, "class", "font-monospace fw-semibold " + (item.Value > 0m ? "text-primary" : "text-muted"));
        // Positive values are written with invariant culture and two decimals, for example 101.5
        // becomes "101.50", because a number input expects a dot separator. Zero or negative
        // values are shown as an empty box so the placeholder is visible.
        __builder.AddAttribute(190, "value", item.Value > 0m ? item.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "");
        __builder.AddAttribute(191, "placeholder", isFuture ? "—" : "100.00");
        // Passes the raw text of the changed input with the captured month. A null value becomes a
        // null string, which OnMonthValueChanged treats as a cleared entry.
        __builder.AddAttribute(192, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) =>
        {
        OnMonthValueChanged(currentMonth, e.Value?.ToString());
    }
    ));
        __builder.CloseElement();
        __builder.AddMarkupContent(193, "\r\n                            ");
        __builder.AddMarkupContent(194, "<span class=\"unit\">%</span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(195, "\r\n\r\n    \r\n    ");
        __builder.AddMarkupContent(196, "<div class=\"p-3 rounded-3 border d-flex align-items-center gap-3\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important; border-left: 4px solid var(--info) !important;\"><i class=\"bi bi-info-circle-fill fs-5 flex-shrink-0\" style=\"color: var(--info);\"></i>\r\n        <div class=\"small text-secondary\">\r\n            Державні нормативи та індекси інфляції синхронізуються з центрального репозиторію нормативів або можуть бути скориговані бухгалтером вручну.\r\n        </div></div>");
        __builder.CloseElement();
    }
    
    /// <summary>
    /// Services are injected by Blazor after construction, so they are only usable from lifecycle
    /// methods and handlers, never from field initializers.
    /// </summary>
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private TaxRateProvider TaxProvider { get; set; } = default!;
    [Inject] private InflationSyncService InflationService { get; set; } = default!;

    /// <summary>
    /// Year whose data the tab shows. It is changed only by OnYearInputChanged after range
    /// validation.
    /// </summary>
    private int selectedYear = TaxConstants.CurrentYear;
    /// <summary>
    /// Starts as an empty configuration so the first render, which can happen while
    /// OnInitializedAsync is still awaiting the provider, has an object to read instead of null.
    /// </summary>
    private YearTaxConfig currentConfig = new();
    /// <summary>
    /// One entry per run of consecutive months with the same minimum wage, in month order. It
    /// starts empty so the first render takes the single-value branch.
    /// </summary>
    private List<(string Label, decimal Value)> minWagePeriods = new();

    /// <summary>
    /// Mutable holder for one month's index and whether the user entered it by hand.
    /// OnMonthValueChanged edits it in place, while LoadYearData replaces the instances.
    /// </summary>
    private class MonthItem
    {
        public decimal Value { get; set; }
        public bool IsManual { get; set; }
    }

    /// <summary>
    /// Twelve non-null items exist before any data loads, so the month grid can render during
    /// initialization without null checks. Index 0 is January.
    /// </summary>
    private MonthItem[] monthValues = Enumerable.Range(1, 12).Select(_ => new MonthItem()).ToArray();

    protected override async Task OnInitializedAsync()
    {
        // Гарантуємо завантаження конфігурації податків перед відображенням
        await TaxProvider.InitializeAsync();
        // Must run after the provider is initialized, because GetYearConfig reads what
        // InitializeAsync loaded. The render that may already have happened used the default empty
        // config.
        UpdateConfigForYear();
        // Loads the inflation indexes last. If this await has not finished, the month cards keep
        // showing the default zero values, which appear as pending.
        await LoadYearData();
    }

    private async Task OnYearInputChanged(ChangeEventArgs e)
    {
        // Non-numeric input or a year outside 1990–2100 is ignored without any message, and the
        // previously selected year's data stays in place.
        if (int.TryParse(e.Value?.ToString(), out int year) && year >= 1990 && year <= 2100)
        {
            selectedYear = year;
            // Config and indexes are reloaded together so the rate cards and month grid always
            // describe the same year. Unsaved manual edits for the old year are discarded by
            // LoadYearData.
            UpdateConfigForYear();
            await LoadYearData();
        }
    }

    /// <summary>
    /// Keeps currentConfig and minWagePeriods in step: both come from the same call and are always
    /// updated together.
    /// </summary>
    private void UpdateConfigForYear()
    {
        currentConfig = TaxProvider.GetYearConfig(selectedYear);
        minWagePeriods = CalculateMinWagePeriods(currentConfig);
    }

    /// <summary>
    /// Expands the overrides into a twelve-month array and then merges neighbouring equal months
    /// into ranges. For example, with MinWage 8000 and overrides "4" to "12" set to 8647, the
    /// result is ("Січ – Бер", 8000) and ("Кві – Гру", 8647). Equal values that are not adjacent
    /// produce separate entries.
    /// </summary>
    private List<(string Label, decimal Value)> CalculateMinWagePeriods(YearTaxConfig config)
    {
        var result = new List<(string Label, decimal Value)>();
        // Without overrides, a single whole-year entry is returned, so Count is 1 and the render
        // shows the single-figure layout.
        if (config.MinWageOverrides == null || config.MinWageOverrides.Count == 0)
        {
            result.Add(("Весь рік", config.MinWage));
            return result;
        }

        var months = new decimal[12];
        for (int m = 1; m <= 12; m++)
        {
            // Overrides are looked up by the month number as an unpadded decimal string, "1" to
            // "12". A key in any other form, such as "01", is not matched, and that month falls
            // back to config.MinWage.
            if (config.MinWageOverrides.TryGetValue(m.ToString(), out var val))
            {
                months[m - 1] = val;
            }
            else
            {
                months[m - 1] = config.MinWage;
            }
        }

        // Tracks the open run. January opens the first run, and a new run begins at each month
        // whose value differs from the current one.
        int currentStartMonth = 1;
        decimal currentValue = months[0];

        for (int m = 2; m <= 12; m++)
        {
            // When the value changes at month m, the run from currentStartMonth to m−1 is closed.
            // For example, if the value changes at April (m=4), the closed range is 1–3.
            if (months[m - 1] != currentValue)
            {
                result.Add((FormatMonthRange(currentStartMonth, m - 1), currentValue));
                currentStartMonth = m;
                currentValue = months[m - 1];
            }
        }
        // The last run is always still open when the loop ends, so it is closed at December here.
        // This also means every result has at least one entry.
        result.Add((FormatMonthRange(currentStartMonth, 12), currentValue));

        return result;
    }

    /// <summary>
    /// Returns a short month label, or a "start – end" pair when the range spans several months.
    /// For example, (4, 4) gives "Кві" and (1, 3) gives "Січ – Бер". Arguments outside 1–12 throw
    /// an IndexOutOfRangeException.
    /// </summary>
    private static string FormatMonthRange(int start, int end)
    {
        // The empty first element lets month numbers index the array directly without subtracting
        // one.
        string[] monthNames = { "", "Січ", "Лют", "Бер", "Кві", "Тра", "Чер", "Лип", "Сер", "Вер", "Жов", "Лис", "Гру" };
        if (start == end)
        {
            return monthNames[start];
        }
        return $"{monthNames[start]} – {monthNames[end]}";
    }

    /// <summary>
    /// Rebuilds all twelve month items from the service for selectedYear. Because every slot gets a
    /// new MonthItem, any in-memory manual edit not yet saved is lost.
    /// </summary>
    private async Task LoadYearData()
    {
        var indexes = await InflationService.GetIndexesForYearAsync(selectedYear);
        for (int m = 1; m <= 12; m++)
        {
            // If the service returns more than one record for a month, the first one wins.
            var dbVal = indexes.FirstOrDefault(x => x.Month == m);
            if (dbVal != null)
            {
                monthValues[m - 1] = new MonthItem { Value = dbVal.Value, IsManual = dbVal.IsManual };
            }
            else
            {
                // A month with no stored record resets to zero and non-manual, so it shows the
                // pending badge and an empty input.
                monthValues[m - 1] = new MonthItem { Value = 0m, IsManual = false };
            }
        }
    }

    private void OnMonthValueChanged(int month, string? strVal)
    {
        // Commas are turned into dots before parsing with invariant culture, so "101,5" and
        // "101.5" both parse as 101.5. The month is then flagged manual, even for zero or negative
        // numbers, which the save step skips.
        if (decimal.TryParse(strVal?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val))
        {
            monthValues[month - 1].Value = val;
            monthValues[month - 1].IsManual = true;
        }
        else
        {
            // Empty or unparseable text clears the month to zero and removes the manual flag, so
            // the month is no longer part of the next save.
            monthValues[month - 1].Value = 0m;
            monthValues[month - 1].IsManual = false;
        }
    }

    /// <summary>
    /// Runs the sync for selectedYear, reports the outcome in a toast and reloads the grid.
    /// isSyncing is set first so the render after the first await shows the spinner.
    /// </summary>
    private async Task SyncInflation()
    {
        isSyncing = true;
        try
        {
            // The provider is initialized again and the config recomputed before syncing, so the
            // rate and minimum wage cards reflect whatever the provider holds after this call.
            await TaxProvider.InitializeAsync();
            UpdateConfigForYear();

            // The service reports a count and an error text. A non-empty error takes priority and
            // shows a warning; otherwise the count is reported as success.
            var (count, error) = await InflationService.SyncYearFromNbuAsync(selectedYear);

            if (!string.IsNullOrEmpty(error))
            {
                Toast.ShowWarning($"Помилка синхронізації: {error}", "Увага");
            }
            else
            {
                Toast.ShowSuccess($"Оновлено показників інфляції: {count}", "Успішно");
            }
            // The grid is reloaded after both success and error, so it shows exactly what is
            // stored and any unsaved manual edits are replaced.
            await LoadYearData();
        }
        finally
        {
            // Resetting in finally re-enables the button even if a service call throws. The
            // exception itself still propagates to the caller.
            isSyncing = false;
        }
    }

    /// <summary>
    /// Writes each manual month with a positive value one at a time, in month order. If a save
    /// throws, the remaining months are not written and the success toast does not appear.
    /// </summary>
    private async Task SaveAllManualChanges()
    {
        for (int m = 1; m <= 12; m++)
        {
            var item = monthValues[m - 1];
            // Months that are not manual, or whose value is zero or below, are skipped. Clearing a
            // manual month in the grid therefore does not delete a stored value; it is simply not
            // saved again.
            if (item.Value > 0 && item.IsManual)
            {
                await InflationService.SaveManualIndexAsync(selectedYear, m, item.Value);
            }
        }

        Toast.ShowSuccess("Показники інфляції успішно збережено в базі!", "Успішно");
        // Reloading after the save replaces the in-memory items with what the service now returns
        // for the year.
        await LoadYearData();
    }

    /// <summary>
    /// Full month name for the card header. Numbers outside 1–12 give an empty string.
    /// </summary>
    private static string GetMonthName(int m) => m switch
    {
        1 => "Січень",
        2 => "Лютий",
        3 => "Березень",
        4 => "Квітень",
        5 => "Травень",
        6 => "Червень",
        7 => "Липень",
        8 => "Серпень",
        9 => "Вересень",
        10 => "Жовтень",
        11 => "Листопад",
        12 => "Грудень",
        _ => ""
    };
}

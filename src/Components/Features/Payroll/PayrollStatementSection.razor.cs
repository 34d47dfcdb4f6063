/*
 * Shows a company's payroll tax summary for one month and year: gross pay, personal income tax
 * (ПДФО), military levy (ВЗ), net income and employer ЄСВ, per employee and in total.
 * LoadStatement fetches the month's payroll records from SalaryCalculationService into
 * activePayrolls, and the Total and rate properties derive every summary figure from that list.
 * Loads start on first init, on a month or year change, on the refresh button and on the
 * company-changed event, which is subscribed in OnInitializedAsync and removed in Dispose. A load
 * version counter lets only the newest load set the list and clear the loading flag, and the PDF
 * button prints the same list for the same period.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Components.Features.Payroll;

public class PayrollStatementSection : ComponentBase, IDisposable
{
    [Parameter]
    public List<Company> Companies { get; set; } = [];
    [Parameter]
    public EventCallback OnBack { get; set; }

    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject] 
    private CompanyContextService CompanyContext { get; set; } = null!;
    
    [Inject]
    private SalaryCalculationService SalaryService { get; set; } = null!;

    /// <summary>
    /// Both period fields take today's date once, when the component instance is created, and are
    /// then changed only by the month select and the year input.
    /// </summary>
    private int selectedMonth = DateTime.Today.Month;
    private int selectedYear = DateTime.Today.Year;

    /// <summary>
    /// LoadStatement replaces this list with the service result when a load finishes, ResetState
    /// clears it, and the Total properties, row loop and PDF export all read it.
    /// </summary>
    private List<MonthlyPayroll> activePayrolls = [];
    
    /// <summary>
    /// Set to true when a load starts and back to false only by ResetState. It separates "not
    /// loaded yet" from "loaded but empty", so the not-found panel appears only after a load has
    /// run.
    /// </summary>
    private bool isCalculated = false;
    private bool isLoading = false;
    /// <summary>
    /// Increased by each LoadStatement call. A load whose captured number no longer matches after
    /// its await was overtaken by a newer one, so it neither writes the list nor clears isLoading.
    /// </summary>
    private int loadVersion;
    /// <summary>
    /// The rate comes from the first record with a positive applied rate; with none it falls back
    /// to 18.0. It is printed with "0.##", so 18.0 shows as "18" and 1.5 as "1.5". The ВЗ rate
    /// below works the same way, with a default of 5.0.
    /// </summary>
    private decimal AppliedPdfoRate => activePayrolls.FirstOrDefault(p => p.AppliedPdfoRate > 0)?.AppliedPdfoRate ?? 18.0m;
    private decimal AppliedVzRate => activePayrolls.FirstOrDefault(p => p.AppliedVzRate > 0)?.AppliedVzRate ?? 5.0m;

    /// <summary>
    /// Every total is recomputed from activePayrolls on each read, so it always matches the current
    /// list without a cached value to refresh.
    /// </summary>
    private decimal TotalGross => activePayrolls.Sum(e => e.GrossSalary);
    private decimal TotalPit => activePayrolls.Sum(e => e.Pdfo);
    private decimal TotalMilitary => activePayrolls.Sum(e => e.Vz);
    private decimal TotalTaxes => TotalPit + TotalMilitary;
    /// <summary>
    /// Net income is gross minus ПДФО and ВЗ only. ЄСВ is not deducted because it is counted
    /// separately as an employer charge. For example, gross 10,000.00 with ПДФО 1,800.00 and ВЗ
    /// 500.00 gives taxes 2,300.00 and net 7,700.00.
    /// </summary>
    private decimal TotalNetIncome => TotalGross - TotalTaxes;
    /// <summary>
    /// ЄСВ includes EsvDiff, so the total matches the per-row ЄСВ column, which adds the same two
    /// fields.
    /// </summary>
    private decimal TotalEsv => activePayrolls.Sum(e => e.Esv + e.EsvDiff);

    /// <summary>
    /// The markup is built by hand: each OpenElement needs a matching CloseElement, and the
    /// sequence numbers are fixed per code position so the renderer can diff renders. Gaps in the
    /// numbering are allowed, but reusing or reordering numbers across branches changes how updates
    /// are matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render, this flag controls the print button, the employee count badge
        // and the summary cards with the table, so all three appear or disappear together.
        var hasPayrolls = isCalculated && activePayrolls.Any();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-content-body");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-toolbar-card border-0 border-bottom rounded-0 flex-shrink-0 px-3 py-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-top-bar w-100");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-title-group overflow-hidden");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-secondary d-flex align-items-center gap-2");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddAttribute(12, "title", "Повернутися до меню");
        builder.AddMarkupContent(13, "<i class=\"bi bi-arrow-left\"></i>\r\n");
        builder.AddMarkupContent(14, "<span class=\"d-none d-sm-inline\">До меню</span>");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>\r\n");
        builder.AddMarkupContent(16, "<div class=\"page-icon-box\"><i class=\"bi bi-file-earmark-spreadsheet fs-5\"></i></div>\r\n");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex flex-column justify-content-center text-truncate");
        builder.AddMarkupContent(19, "<h3 class=\"page-title text-truncate\" style=\"font-size: 1.15rem;\">Відомість нарахувань і утримань (Податкове зведення)</h3>\r\n");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "page-subtitle text-truncate");
        builder.AddMarkupContent(22, "Зведений розрахунок фонду оплати праці, ");
        // The tax titles come from TaxConstants, so the subtitle stays in line with the labels
        // used by other parts of the program.
        builder.AddContent(23, TaxConstants.PdfoTitle);
        builder.AddContent(24, ", ");
        builder.AddContent(25, TaxConstants.MilitaryTaxTitle);
        builder.AddMarkupContent(26, " та ");
        builder.AddContent(27, TaxConstants.EsvTitle);
        builder.AddContent(28, " / ");
        builder.AddContent(29, TaxConstants.EsvDisabledTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (hasPayrolls)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "d-flex align-items-center gap-2 flex-shrink-0");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-2");
            // The print button is rendered only when loaded records exist, but GeneratePdf still
            // checks for an empty list itself.
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GeneratePdf));
            builder.AddMarkupContent(36, "<i class=\"bi bi-printer\"></i>\r\n");
            builder.AddMarkupContent(37, "<span>Друк відомості (PDF)</span>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "p-3 d-flex flex-column gap-3 flex-grow-1 overflow-hidden");
        builder.AddAttribute(41, "style", "min-height: 0;");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "page-toolbar-card");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "d-flex align-items-center gap-2 flex-wrap");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "style", "min-width: 170px;");
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "class", "form-select");
        // The period controls are disabled while a load is running. loadVersion still guards
        // against out-of-order results if a change arrives anyway.
        builder.AddAttribute(50, "disabled", isLoading);
        // The month is formatted as a plain integer string, which must match one of the option
        // values "1" to "12" for the select to show the right month.
        builder.AddAttribute(51, "value", BindConverter.FormatValue(selectedMonth));
        // The binder parses the selected option back to an int, stores it and starts a reload
        // right away, so picking a month both applies the filter and refreshes the data with no
        // separate apply step.
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            selectedMonth = value;
            await LoadStatement();
        }, selectedMonth));
        // Marks "value" as the attribute this onchange handler updates, the same pairing @bind
        // produces, so the renderer keeps the DOM value and its tree in sync after the user edits
        // it.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(53, "option");
        builder.AddAttribute(54, "value", "1");
        builder.AddMarkupContent(55, "Січень");
        builder.CloseElement();
        builder.OpenElement(57, "option");
        builder.AddAttribute(58, "value", "2");
        builder.AddMarkupContent(59, "Лютий");
        builder.CloseElement();
        builder.OpenElement(61, "option");
        builder.AddAttribute(62, "value", "3");
        builder.AddMarkupContent(63, "Березень");
        builder.CloseElement();
        builder.OpenElement(65, "option");
        builder.AddAttribute(66, "value", "4");
        builder.AddMarkupContent(67, "Квітень");
        builder.CloseElement();
        builder.OpenElement(69, "option");
        builder.AddAttribute(70, "value", "5");
        builder.AddMarkupContent(71, "Травень");
        builder.CloseElement();
        builder.OpenElement(73, "option");
        builder.AddAttribute(74, "value", "6");
        builder.AddMarkupContent(75, "Червень");
        builder.CloseElement();
        builder.OpenElement(77, "option");
        builder.AddAttribute(78, "value", "7");
        builder.AddMarkupContent(79, "Липень");
        builder.CloseElement();
        builder.OpenElement(81, "option");
        builder.AddAttribute(82, "value", "8");
        builder.AddMarkupContent(83, "Серпень");
        builder.CloseElement();
        builder.OpenElement(85, "option");
        builder.AddAttribute(86, "value", "9");
        builder.AddMarkupContent(87, "Вересень");
        builder.CloseElement();
        builder.OpenElement(89, "option");
        builder.AddAttribute(90, "value", "10");
        builder.AddMarkupContent(91, "Жовтень");
        builder.CloseElement();
        builder.OpenElement(93, "option");
        builder.AddAttribute(94, "value", "11");
        builder.AddMarkupContent(95, "Листопад");
        builder.CloseElement();
        builder.OpenElement(97, "option");
        builder.AddAttribute(98, "value", "12");
        builder.AddMarkupContent(99, "Грудень");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(100, "\r\n");

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "style", "width: 110px;");
        builder.OpenElement(103, "input");
        builder.AddAttribute(104, "type", "number");
        builder.AddAttribute(105, "class", "form-control font-monospace text-center");
        builder.AddAttribute(106, "disabled", isLoading);
        // Formatting and parsing use the invariant culture, so the number input gets plain digits
        // with no group separators whatever the UI culture is.
        builder.AddAttribute(107, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
        builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            selectedYear = value;
            await LoadStatement();
        }, selectedYear, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\r\n<div class=\"vr mx-1 d-none d-md-block\" style=\"color: var(--card-border);\"></div>\r\n");

        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "type", "button");
        builder.AddAttribute(112, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadStatement));
        // Refresh is blocked without a company id and during a load. LoadStatement also returns
        // early for an id of 0, which this check lets through.
        builder.AddAttribute(114, "disabled", !CompanyContext.CurrentCompanyId.HasValue || isLoading);
        // While loading, the button shows a spinner and a "forming" label instead of the refresh
        // icon; the same isLoading flag also drives the loading panel below.
        if (isLoading)
        {
            builder.AddMarkupContent(115, "<span class=\"spinner-border spinner-border-sm\"></span>\r\n");
            builder.AddMarkupContent(116, "<span>Формування...</span>");
        }
        else
        {
            builder.AddMarkupContent(117, "<i class=\"bi bi-arrow-repeat\"></i>\r\n");
            builder.AddMarkupContent(118, "<span>Оновити зведення</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        if (hasPayrolls)
        {
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "badge-custom-pill badge-pill-primary");
            builder.AddMarkupContent(121, "Працівників: ");
            builder.AddContent(122, activePayrolls.Count);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The body panels are checked in order: no company, loading, loaded but empty, then data.
        // When a company is set but nothing has been loaded and no load is running, none of them
        // matches and the body area stays blank.
        if (CompanyContext.CurrentCompanyId is null or 0)
        {
            builder.AddMarkupContent(123, "<div class=\"page-table-card flex-grow-1\"><div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\r\n<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\r\n<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі для формування податкового зведення.</p></div></div>");
        }
        else if (isLoading)
        {
            builder.AddMarkupContent(124, "<div class=\"page-table-card flex-grow-1\"><div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.5rem; height: 2.5rem;\" role=\"status\"></div>\r\n<div class=\"text-muted fw-medium small\">Формування податкового зведення...</div></div></div>");
        }
        else if (isCalculated && !activePayrolls.Any())
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "page-table-card flex-grow-1");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "page-state-container");
            builder.AddMarkupContent(129, "<i class=\"bi bi-calculator empty-state-icon\"></i>\r\n");
            builder.OpenElement(130, "h5");
            builder.AddAttribute(131, "class", "mt-3 fw-semibold text-main fs-6");
            builder.AddMarkupContent(132, "Розрахунків за ");
            // The month name comes from GetMonthName, which returns an empty string for a number
            // outside 1 to 12.
            builder.AddContent(133, GetMonthName(selectedMonth));
            builder.AddContent(134, " ");
            builder.AddContent(135, selectedYear);
            builder.AddMarkupContent(136, " не знайдено");
            builder.CloseElement();
            builder.AddMarkupContent(137, "\r\n");
            builder.AddMarkupContent(138, "<p class=\"page-subtitle max-w-sm mx-auto\">Спочатку проведіть та збережіть розрахунок заробітної плати у розділі «Розрахунок зарплати».</p>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (hasPayrolls)
        {
            // Four cards for gross pay, ПДФО, ВЗ and ЄСВ, each read from the same Total properties
            // as the table footer, so cards and footer always agree.
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "row g-3 flex-shrink-0");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "col-12 col-sm-6 col-xl-3");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "card p-3 h-100 d-flex flex-column justify-content-between summary-stat-card");
            builder.AddMarkupContent(145, "<div class=\"d-flex justify-content-between align-items-center mb-2\"><span class=\"text-secondary fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\">Загальний фонд ЗП</span>\r\n<div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 38px; height: 38px; background-color: var(--primary-subtle); color: var(--primary-accent, #8ab4f8);\"><i class=\"bi bi-cash-stack fs-5\"></i></div></div>\r\n");
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "font-monospace fw-bold fs-4");
            builder.AddAttribute(148, "style", "color: var(--primary-accent, #8ab4f8);");
            builder.AddContent(149, TotalGross.ToString("N2"));
            builder.AddContent(150, " ");
            builder.AddMarkupContent(151, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(152, "\r\n");

            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "col-12 col-sm-6 col-xl-3");
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "card p-3 h-100 d-flex flex-column justify-content-between summary-stat-card");
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "d-flex justify-content-between align-items-center mb-2");
            builder.OpenElement(159, "span");
            builder.AddAttribute(160, "class", "text-secondary fw-semibold text-uppercase font-monospace");
            builder.AddAttribute(161, "style", "font-size: 0.74rem; letter-spacing: 0.4px;");
            builder.AddMarkupContent(162, "ПДФО до сплати (");
            // The rate in the heading is the one found in the loaded records, not a fixed
            // constant, so a month calculated at another rate shows that rate.
            builder.AddContent(163, AppliedPdfoRate.ToString("0.##"));
            builder.AddMarkupContent(164, "%)");
            builder.CloseElement();
            builder.AddMarkupContent(165, "\r\n");
            builder.AddMarkupContent(166, "<div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 38px; height: 38px; background-color: var(--danger-subtle); color: var(--danger, #f28b82);\"><i class=\"bi bi-bank fs-5\"></i></div>");
            builder.CloseElement();
            builder.AddMarkupContent(167, "\r\n");
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "font-monospace fw-bold fs-4");
            builder.AddAttribute(170, "style", "color: var(--danger, #f28b82);");
            builder.AddContent(171, TotalPit.ToString("N2"));
            builder.AddContent(172, " ");
            builder.AddMarkupContent(173, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(174, "\r\n");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "col-12 col-sm-6 col-xl-3");
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "card p-3 h-100 d-flex flex-column justify-content-between summary-stat-card");
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "d-flex justify-content-between align-items-center mb-2");
            builder.OpenElement(181, "span");
            builder.AddAttribute(182, "class", "text-secondary fw-semibold text-uppercase font-monospace");
            builder.AddAttribute(183, "style", "font-size: 0.74rem; letter-spacing: 0.4px;");
            builder.AddMarkupContent(184, "Військовий збір (");
            builder.AddContent(185, AppliedVzRate.ToString("0.##"));
            builder.AddMarkupContent(186, "%)");
            builder.CloseElement();
            builder.AddMarkupContent(187, "\r\n");
            builder.AddMarkupContent(188, "<div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 38px; height: 38px; background-color: var(--warning-subtle); color: var(--warning, #fdd663);\"><i class=\"bi bi-shield-shaded fs-5\"></i></div>");
            builder.CloseElement();
            builder.AddMarkupContent(189, "\r\n");
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "font-monospace fw-bold fs-4");
            builder.AddAttribute(192, "style", "color: var(--warning, #fdd663);");
            builder.AddContent(193, TotalMilitary.ToString("N2"));
            builder.AddContent(194, " ");
            builder.AddMarkupContent(195, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n");

            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "col-12 col-sm-6 col-xl-3");
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "card p-3 h-100 d-flex flex-column justify-content-between summary-stat-card");
            builder.AddMarkupContent(201, "<div class=\"d-flex justify-content-between align-items-center mb-2\"><span class=\"text-secondary fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.74rem; letter-spacing: 0.4px;\">ЄСВ роботодавця</span>\r\n<div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 38px; height: 38px; background-color: var(--success-subtle); color: var(--success, #81c995);\"><i class=\"bi bi-check2-square fs-5\"></i></div></div>\r\n");
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "font-monospace fw-bold fs-4");
            builder.AddAttribute(204, "style", "color: var(--success, #81c995);");
            builder.AddContent(205, TotalEsv.ToString("N2"));
            builder.AddContent(206, " ");
            builder.AddMarkupContent(207, "<span class=\"fs-6 fw-normal text-muted\">₴</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "page-table-card flex-grow-1 overflow-hidden");
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "table-scroll-area");
            builder.OpenElement(212, "table");
            builder.AddAttribute(213, "class", "custom-table");

            builder.OpenElement(214, "thead");
            builder.OpenElement(215, "tr");
            builder.AddMarkupContent(216, "<th style=\"width: 50px;\" class=\"text-center ps-3\">№</th>\r\n");
            builder.AddMarkupContent(217, "<th style=\"min-width: 220px;\">Працівник</th>\r\n");
            builder.AddMarkupContent(218, "<th style=\"width: 130px;\">РНОКПП</th>\r\n");
            builder.AddMarkupContent(219, "<th class=\"text-end\">Нараховано</th>\r\n");
            builder.OpenElement(220, "th");
            builder.AddAttribute(221, "class", "text-end");
            builder.AddAttribute(222, "style", "color: var(--danger, #f28b82);");
            builder.AddMarkupContent(223, "ПДФО (");
            builder.AddContent(224, AppliedPdfoRate.ToString("0.##"));
            builder.AddContent(225, "%)");
            builder.CloseElement();
            builder.AddMarkupContent(226, "\r\n");
            builder.OpenElement(227, "th");
            builder.AddAttribute(228, "class", "text-end");
            builder.AddAttribute(229, "style", "color: var(--warning, #fdd663);");
            builder.AddMarkupContent(230, "ВЗ (");
            builder.AddContent(231, AppliedVzRate.ToString("0.##"));
            builder.AddContent(232, "%)");
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n");
            builder.AddMarkupContent(234, "<th class=\"text-end\">Разом утримань</th>\r\n");
            builder.AddMarkupContent(235, "<th class=\"text-end\" style=\"color: var(--success, #81c995);\">Чистий дохід</th>\r\n");
            builder.AddMarkupContent(236, "<th class=\"text-end pe-3\" style=\"color: var(--primary-accent, #8ab4f8);\">ЄСВ нарахування</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(237, "\r\n");

            builder.OpenElement(238, "tbody");
            // Row numbers start at 1 and follow the order of activePayrolls as returned by the
            // service; the component does no sorting.
            var rowNumber = 1;
            foreach (var payroll in activePayrolls)
            {
                // Each row uses the same formulas as TotalTaxes, TotalNetIncome and TotalEsv, so
                // the footer equals the sum of the rows shown.
                var taxes = payroll.Pdfo + payroll.Vz;
                var netIncome = payroll.GrossSalary - taxes;
                var esvTotal = payroll.Esv + payroll.EsvDiff;
                // The name falls back from Employee.FullName to Employee.Person.FullName and then
                // to a dash. A name made only of whitespace counts as missing at both steps.
                var employeeName = !string.IsNullOrWhiteSpace(payroll.Employee?.FullName)
                    ? payroll.Employee.FullName
                    : !string.IsNullOrWhiteSpace(payroll.Employee?.Person?.FullName)
                        ? payroll.Employee.Person.FullName
                        : "—";
                var position = payroll.Employee?.Position ?? "";
                // Only a null tax id becomes a dash; an empty string is shown as it is.
                var taxId = payroll.Employee?.Person?.TaxId ?? "—";

                // Rows reuse the same sequence numbers on each loop pass and have no key, so the
                // renderer matches rows by their position in the list.
                builder.OpenElement(239, "tr");

                builder.OpenElement(240, "td");
                builder.AddAttribute(241, "class", "text-center text-muted font-monospace ps-3");
                builder.AddContent(242, rowNumber++);
                builder.CloseElement();
                builder.AddMarkupContent(243, "\r\n");

                builder.OpenElement(244, "td");
                builder.OpenElement(245, "div");
                builder.AddAttribute(246, "class", "fw-semibold text-main");
                builder.AddContent(247, employeeName);
                builder.CloseElement();
                // The position line is shown only when the employee has a non-empty position; a
                // missing Employee yields "" and skips it.
                if (!string.IsNullOrEmpty(position))
                {
                    builder.OpenElement(248, "div");
                    builder.AddAttribute(249, "class", "text-secondary small mt-0.5");
                    builder.AddAttribute(250, "style", "font-size: 0.74rem;");
                    builder.AddContent(251, position);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(252, "\r\n");

                builder.OpenElement(253, "td");
                builder.OpenElement(254, "span");
                builder.AddAttribute(255, "class", "tax-id-code");
                builder.AddContent(256, taxId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(257, "\r\n");

                builder.OpenElement(258, "td");
                builder.AddAttribute(259, "class", "text-end font-monospace fw-semibold text-main");
                builder.AddContent(260, payroll.GrossSalary.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(261, "\r\n");

                builder.OpenElement(262, "td");
                builder.AddAttribute(263, "class", "text-end font-monospace");
                builder.AddAttribute(264, "style", "color: var(--danger, #f28b82);");
                builder.AddContent(265, payroll.Pdfo.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(266, "\r\n");

                builder.OpenElement(267, "td");
                builder.AddAttribute(268, "class", "text-end font-monospace");
                builder.AddAttribute(269, "style", "color: var(--warning, #fdd663);");
                builder.AddContent(270, payroll.Vz.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(271, "\r\n");

                builder.OpenElement(272, "td");
                builder.AddAttribute(273, "class", "text-end font-monospace fw-semibold text-main");
                builder.AddContent(274, taxes.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(275, "\r\n");

                builder.OpenElement(276, "td");
                builder.AddAttribute(277, "class", "text-end font-monospace fw-bold");
                builder.AddAttribute(278, "style", "color: var(--success, #81c995); font-size: 0.9rem;");
                builder.AddContent(279, netIncome.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(280, "\r\n");

                builder.OpenElement(281, "td");
                builder.AddAttribute(282, "class", "text-end font-monospace pe-3");
                builder.AddAttribute(283, "style", "color: var(--primary-accent, #8ab4f8);");
                builder.OpenElement(284, "div");
                builder.AddContent(285, esvTotal.ToString("N2"));
                builder.CloseElement();
                // The extra badge appears only for a positive EsvDiff and shows that amount on its
                // own, while the value above it already includes it.
                if (payroll.EsvDiff > 0)
                {
                    builder.OpenElement(286, "span");
                    builder.AddAttribute(287, "class", "badge-custom-pill badge-pill-warning ms-auto mt-0.5");
                    builder.AddAttribute(288, "style", "font-size: 0.65rem; padding: 1px 5px !important;");
                    builder.AddMarkupContent(289, "+");
                    builder.AddContent(290, payroll.EsvDiff.ToString("N2"));
                    builder.AddMarkupContent(291, " дотяжка");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(292, "\r\n");

            // The footer label spans three columns to cover the number, employee and tax id
            // columns, so the five amount cells below line up with the amount columns in the
            // header.
            builder.OpenElement(293, "tfoot");
            builder.AddAttribute(294, "class", "border-top");
            builder.AddAttribute(295, "style", "background-color: var(--table-header-bg); font-weight: 700;");
            builder.OpenElement(296, "tr");
            builder.AddMarkupContent(297, "<td colspan=\"3\" class=\"text-end ps-3 text-secondary text-uppercase\" style=\"font-size: 0.76rem; letter-spacing: 0.5px;\">РАЗОМ ПО ПІДПРИЄМСТВУ:</td>\r\n");
            builder.OpenElement(298, "td");
            builder.AddAttribute(299, "class", "text-end font-monospace text-main");
            builder.AddContent(300, TotalGross.ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(301, "\r\n");
            builder.OpenElement(302, "td");
            builder.AddAttribute(303, "class", "text-end font-monospace");
            builder.AddAttribute(304, "style", "color: var(--danger, #f28b82);");
            builder.AddContent(305, TotalPit.ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(306, "\r\n");
            builder.OpenElement(307, "td");
            builder.AddAttribute(308, "class", "text-end font-monospace");
            builder.AddAttribute(309, "style", "color: var(--warning, #fdd663);");
            builder.AddContent(310, TotalMilitary.ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(311, "\r\n");
            builder.OpenElement(312, "td");
            builder.AddAttribute(313, "class", "text-end font-monospace text-main");
            builder.AddContent(314, TotalTaxes.ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(315, "\r\n");
            builder.OpenElement(316, "td");
            builder.AddAttribute(317, "class", "text-end font-monospace fw-bold");
            builder.AddAttribute(318, "style", "color: var(--success, #81c995); font-size: 0.95rem;");
            builder.AddContent(319, TotalNetIncome.ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(320, "\r\n");
            builder.OpenElement(321, "td");
            builder.AddAttribute(322, "class", "text-end font-monospace pe-3");
            builder.AddAttribute(323, "style", "color: var(--primary-accent, #8ab4f8);");
            builder.AddContent(324, TotalEsv.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(325, "\r\n\r\n");
        // The card hover style is emitted as an inline style block with the component's markup, so
        // it is present whenever this section renders.
        builder.AddMarkupContent(326, "<style>\r\n    .summary-stat-card {\r\n        background-color: var(--card-bg);\r\n        border: 1px solid var(--card-border) !important;\r\n        border-radius: 12px;\r\n        transition: transform 0.15s ease, border-color 0.15s ease;\r\n    }\r\n\r\n        .summary-stat-card:hover {\r\n            transform: translateY(-2px);\r\n            border-color: var(--control-border) !important;\r\n        }\r\n</style>");
    }

    /// <summary>
    /// The handler is subscribed before the first load, so a company change that arrives during
    /// that load still triggers a reset and reload. Nothing loads when no positive company id is
    /// set.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;

        if (CompanyContext.CurrentCompanyId is > 0)
        {
            await LoadStatement();
        }
    }

    /// <summary>
    /// Declared async void because it is attached to an event whose handlers return nothing.
    /// InvokeAsync runs the work on the renderer's dispatcher, so state changes and StateHasChanged
    /// stay on the component's synchronization context. LoadStatement catches its own exceptions,
    /// so a failed fetch doesn't escape this handler.
    /// </summary>
    private async void HandleGlobalCompanyChanged()
    {
        await InvokeAsync(async () =>
        {
            // Clearing first makes sure no rows from the previous company stay visible, even when
            // the new company id is empty and no load follows.
            ResetState();
            
            if (CompanyContext.CurrentCompanyId is > 0)
            {
                await LoadStatement();
            }
            
            // An explicit re-render is needed here because this path starts from a service event,
            // not a UI event, so Blazor does not re-render on its own when it finishes.
            StateHasChanged();
        });
    }

    /// <summary>
    /// Resets only the loaded data and the loaded flag. The chosen month and year are kept, so a
    /// company switch reloads the same period.
    /// </summary>
    private void ResetState()
    {
        activePayrolls.Clear();
        isCalculated = false;
    }

    /// <summary>
    /// Reads the current company and the chosen period, marks a load as running, asks the service
    /// for that month's payroll records and stores them only if no newer load has started. A toast
    /// reports success when records were found and reports any exception. When called from a UI
    /// event, Blazor re-renders at the await, which shows the spinner, and again when the task
    /// completes.
    /// </summary>
    private async Task LoadStatement()
    {
        var companyId = CompanyContext.CurrentCompanyId.GetValueOrDefault();
        // With no company the method exits before touching any flag, so isLoading and isCalculated
        // keep their previous values.
        if (companyId == 0) return;

        // isLoading drives the disabled inputs, the button spinner and the loading panel. The
        // finally block resets it for the latest load, even when the service throws.
        var version = ++loadVersion;
        isLoading = true;

        try
        {
            // Set before the await so that, once loading ends, an empty or failed result shows the
            // not-found panel and not a blank area.
            isCalculated = true;
            var payrolls = await SalaryService.GetPayrollsWithDetailsAsync(companyId, selectedYear, selectedMonth);
            // Stale results are dropped. If two loads overlap, for example July and then August,
            // and July returns last, its version is lower and August's data stays.
            if (version != loadVersion) return;
            activePayrolls = payrolls;

            if (activePayrolls.Any())
            {
                // The toast appears only when records came back; an empty month is reported by the
                // not-found panel instead.
                Toast.ShowSuccess($"Зведення сформовано ({activePayrolls.Count} працівників).", "Успішно");
            }
        }
        catch (Exception ex)
        {
            // On failure activePayrolls keeps whatever it held before this load. After a company
            // switch that is the empty list left by ResetState.
            Toast.ShowError("Помилка завантаження: " + ex.Message, "Помилка");
        }
        finally
        {
            // Only the newest load clears the flag, so an older load that finishes late can't stop
            // the spinner while a newer one is still running.
            if (version == loadVersion) isLoading = false;
        }
    }

    /// <summary>
    /// Gives the Ukrainian month name for 1 to 12 and an empty string for anything else. The names
    /// match the option labels of the month select.
    /// </summary>
    private string GetMonthName(int month) => month switch
    {
        1 => "Січень", 2 => "Лютий", 3 => "Березень", 4 => "Квітень",
        5 => "Травень", 6 => "Червень", 7 => "Липень", 8 => "Серпень",
        9 => "Вересень", 10 => "Жовтень", 11 => "Листопад", 12 => "Грудень",
        _ => ""
    };

    /// <summary>
    /// Prints the records currently shown, using the month and year currently selected, after
    /// checking that there are rows and that the company context has a company. An info toast is
    /// shown before the await, and any exception from the template becomes an error toast instead
    /// of escaping the click handler.
    /// </summary>
    private async Task GeneratePdf()
    {
        try
        {
            if (!activePayrolls.Any())
                return;
            
            var company = CompanyContext.CurrentCompany; 
            
            if (company == null)
            {
                Toast.ShowError("Дані компанії не знайдено. Перезавантажте сторінку.", "Помилка");
                return;
            }

            Toast.ShowInfo("Формування податкової відомості...", "Інформація");
            
            // The period fields are passed as they are now, so changing month or year without
            // reloading would label the PDF with a period different from the listed rows. The
            // disabled controls and the reload on change keep the two in line.
            await Services.PdfTemplates.StatementPdfTemplate.PrintAsync(company, activePayrolls, selectedMonth, selectedYear);
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка друку: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// Removing the handler stops the company context service from holding a delegate that would
    /// reset and reload this component after it has been removed.
    /// </summary>
    public void Dispose() => CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
}

/*
 * Builds a quarterly combined tax report page by writing its render tree by hand. It has a top bar
 * with a ZIP export button, a toolbar with quarter and year pickers and tab buttons, and a content
 * area that shows one of four views of the report. The report is a single UnifiedReportDto that
 * ReportDataService builds for the current company, year and quarter. Every render helper reads
 * that shared field together with isLoading, isExporting and activeTab. A load runs on first
 * initialization, on each quarter or year change, and whenever the company context raises its
 * change event. Export passes the loaded report to the XML service and opens the path it returns.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;
using ElbeDor.Domain;
using ElbeDor.Components.Common;
using ElbeDor.Services;
using ElbeDor.Services.XmlTemplates;

namespace ElbeDor.Components.Pages;

/// <summary>
/// Implements IDisposable so that Dispose can remove the company-change handler that
/// OnInitializedAsync subscribes.
/// </summary>
[Route("/unified-tax-report")]
public class UnifiedTaxReportPage : ComponentBase, IDisposable
{
    /// <summary>
    /// The four rates are used only to print percentage text in the main-tab row captions. Every
    /// amount comes already computed in report.MainForm, so changing a constant changes a label,
    /// not a total.
    /// </summary>
    private const decimal EsvRate = 22.0m;
    private const decimal EsvDisabledRate = 8.41m;
    private const decimal PitRate = 18.0m;
    private const decimal MilitaryTaxRate = 5.0m;

    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
    [Inject] private UnifiedReportXmlService ReportXmlService { get; set; } = default!;
    [Inject] private UnifiedReportDataService ReportDataService { get; set; } = default!;

    /// <summary>
    /// Quarter of today's date: month 1 gives (1-1)/3+1 = 1, month 5 gives 4/3+1 = 2, and month 12
    /// gives 11/3+1 = 4.
    /// </summary>
    private int selectedQuarter = (DateTime.Today.Month - 1) / 3 + 1;
    private int selectedYear = DateTime.Today.Year;
    /// <summary>
    /// Starts true, so any render made while the first load is still awaiting shows the spinner and
    /// keeps the filters and export button disabled.
    /// </summary>
    private bool isLoading = true;
    
    private ReportTab activeTab = ReportTab.Main;
    /// <summary>
    /// Stays null until a load succeeds, and is reset to null when no company is selected. A failed
    /// load leaves the previous value in place.
    /// </summary>
    private UnifiedReportDto? reportDto;
    /// <summary>
    /// Stays true for the whole of ExportXmlPackage. It disables the export button and swaps the
    /// button's label for a spinner.
    /// </summary>
    private bool isExporting = false;

    /// <summary>
    /// Each value picks which of the four tab render methods RenderContent calls.
    /// </summary>
    private enum ReportTab
    {
        Main,
        D1,
        D4F,
        D5
    }

    /// <summary>
    /// Sequence numbers are literals that stay distinct across this method and the helpers that
    /// write straight into the same frame: RenderTopBar, RenderToolbar, RenderContent and the tab
    /// bodies. Helpers that open a region may restart at 0. New literals must not repeat, or the
    /// renderer's diff can pair the wrong elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title fragment runs on its own builder, so its sequence 2 does not collide with the
        // outer numbering.
        RenderFragment titleContent = title => title.AddMarkupContent(2, "Об'єднаний звіт");
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", titleContent);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container d-flex flex-column h-100 min-h-0 overflow-hidden");
        builder.AddAttribute(6, "style", "gap: 12px;");

        RenderTopBar(builder);
        RenderToolbar(builder);
        RenderContent(builder);

        builder.CloseElement();
    }

    private void RenderTopBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-top-bar flex-shrink-0 m-0");
        builder.AddMarkupContent(9,
            "<div class=\"page-title-group overflow-hidden\"><div class=\"page-icon-box\"><i class=\"bi bi-file-earmark-spreadsheet-fill fs-5\"></i></div>" +
            "<div class=\"d-flex flex-column justify-content-center text-truncate\"><h3 class=\"page-title text-truncate\" style=\"font-size: 1.15rem;\">Податковий розрахунок (ПДФО + ЄСВ)</h3>" +
            "<p class=\"page-subtitle text-truncate\">Квартальна об'єднана звітність ДПС: Головна форма, Додаток 1 (ЄСВ), 4ДФ та Додаток 5 (Кадри)</p></div></div>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex align-items-center gap-2 flex-shrink-0");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
        // Goes through EventCallback, so the page re-renders when the handler first awaits and
        // again when it finishes. That is what makes the spinner branch below appear during an
        // export.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportXmlPackage));
        // Disabled with no company, during a load, or while an export runs. Together these keep a
        // second click from starting another export of the same report.
        builder.AddAttribute(15, "disabled", !CompanyContext.CurrentCompanyId.HasValue || isLoading || isExporting);
        if (isExporting)
        {
            builder.AddMarkupContent(16, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span> ");
            builder.AddMarkupContent(17, "<span>Формування XML...</span>");
        }
        else
        {
            builder.AddMarkupContent(18, "<i class=\"bi bi-file-earmark-zip-fill\"></i> ");
            builder.AddMarkupContent(19, "<span>Експорт пакета XML (ZIP)</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        // Quarter and year inputs are locked while a load runs, so no new load can begin mid-load.
        // Unlike the export button, they stay enabled during an export.
        bool filtersDisabled = !CompanyContext.CurrentCompanyId.HasValue || isLoading;
        // Roman-numeral option labels, indexed by quarter - 1.
        string[] quarterNames = { "I", "II", "III", "IV" };

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "page-toolbar-card flex-shrink-0 m-0 d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "d-flex align-items-center gap-2 flex-wrap");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "width: 140px;");
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "class", "form-select form-select-sm fw-semibold");
        builder.AddAttribute(29, "disabled", filtersDisabled);
        builder.AddAttribute(30, "value", BindConverter.FormatValue(selectedQuarter));
        // The binder parses the chosen option's value back to int and calls OnQuarterChanged,
        // which stores it and reloads. SetUpdatesAttributeName tells the renderer that this
        // handler updates value, so the DOM select stays in step with selectedQuarter.
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder<int>(this, OnQuarterChanged, selectedQuarter));
        builder.SetUpdatesAttributeName("value");
        // Every pass of the loop reuses sequences 32 to 34, which the renderer accepts for
        // repeated elements produced by a loop.
        for (int quarter = 1; quarter <= 4; quarter++)
        {
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", quarter.ToString(CultureInfo.InvariantCulture));
            builder.AddContent(34, quarterNames[quarter - 1] + " Квартал");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "style", "width: 95px;");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "number");
        builder.AddAttribute(52, "class", "form-control form-control-sm font-monospace text-center fw-bold");
        builder.AddAttribute(53, "disabled", filtersDisabled);
        builder.AddAttribute(54, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
        // Invariant culture on both formatting and parsing makes the year text independent of the
        // user's locale.
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder<int>(this, OnYearChanged, selectedYear, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(56, "<div class=\"vr mx-1 d-none d-md-block\" style=\"color: var(--card-border);\"></div>");
        // The month numbers appear only after a report has loaded. They are read from the report,
        // not computed from selectedQuarter.
        if (reportDto != null)
        {
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "text-secondary small");
            builder.AddMarkupContent(59, "Місяці: ");
            builder.OpenElement(60, "strong");
            builder.AddAttribute(61, "class", "text-main font-monospace");
            builder.AddContent(62, $"{reportDto.Month1Number}, {reportDto.Month2Number}, {reportDto.Month3Number}");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "segmented-control flex-shrink-0");
        // Main passes null, so it gets no count pill. The other tabs show their record count, or 0
        // while no report is loaded.
        RenderTabButton(builder, 70, ReportTab.Main, "bi-file-text", "Головна", null);
        RenderTabButton(builder, 77, ReportTab.D1, "bi-person-lines-fill", "Додаток 1 (ЄСВ)", reportDto?.Annex1Records.Count ?? 0);
        RenderTabButton(builder, 87, ReportTab.D4F, "bi-receipt-cutoff", "4ДФ (ПДФО/ВЗ)", reportDto?.Annex4DfRecords.Count ?? 0);
        RenderTabButton(builder, 97, ReportTab.D5, "bi-person-badge", "Додаток 5 (Кадри)", reportDto?.Annex5Records.Count ?? 0);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Opens a region so that each call can number its frames from 0. Only the caller's sequence
    /// argument (70, 77, 87, 97) has to differ between calls.
    /// </summary>
    private void RenderTabButton(RenderTreeBuilder builder, int sequence, ReportTab tab, string iconClass, string title, int? count)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "segment-btn " + (activeTab == tab ? "active" : ""));
        // The lambda captures this call's tab. A click only sets activeTab, and the automatic
        // re-render after the event switches the content area.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = tab));
        builder.AddMarkupContent(4, $"<i class=\"bi {iconClass} me-1\"></i> ");
        builder.AddMarkupContent(5, $"<span>{title}</span> ");
        if (count.HasValue)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "count-pill");
            builder.AddContent(8, count.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Checks run in priority order: the spinner while loading, then the no-company message, then
    /// the active tab. If a company is set but reportDto is still null, for example after a failed
    /// first load, nothing is rendered here.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        if (isLoading)
        {
            builder.AddMarkupContent(106,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>" +
                "<div class=\"text-muted fw-medium small\">Формування та звірка показників квартального розрахунку...</div></div></div>");
        }
        else if (CompanyContext.CurrentCompanyId.GetValueOrDefault() == 0)
        {
            builder.AddMarkupContent(107,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>" +
                "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>" +
                "<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі для формування об'єднаної податкової звітності.</p></div></div>");
        }
        else if (reportDto != null)
        {
            switch (activeTab)
            {
                case ReportTab.Main:
                    RenderMainTab(builder, reportDto);
                    break;
                case ReportTab.D1:
                    RenderAnnex1Tab(builder, reportDto);
                    break;
                case ReportTab.D4F:
                    RenderAnnex4DfTab(builder, reportDto);
                    break;
                case ReportTab.D5:
                    RenderAnnex5Tab(builder, reportDto);
                    break;
            }
        }
    }

    /// <summary>
    /// Lays out four summary cards above a table of report lines, all read from report.MainForm.
    /// The only sum computed here is the fourth card, which adds PIT and military tax.
    /// </summary>
    private void RenderMainTab(RenderTreeBuilder builder, UnifiedReportDto report)
    {
        var form = report.MainForm;

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "d-flex flex-column gap-3 flex-grow-1 overflow-y-auto min-h-0");

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "row g-3 m-0 flex-shrink-0");
        RenderSummaryCard(builder, 112, "col-md-3 p-0 pe-md-2", "Штатна чисельність",
            $"{form.TotalStaffCount} чол.", "text-main",
            $"Жінок: {form.FemaleCount} | Інвалідність: {form.DisabledCount}");
        RenderSummaryCard(builder, 130, "col-md-3 p-0 pe-md-2", "Загальний дохід (Gross)",
            form.TotalGrossIncome.ToString("N2") + " ₴", "text-primary",
            $"Фонд оплати праці за {selectedQuarter} кв.");
        RenderSummaryCard(builder, 147, "col-md-3 p-0 pe-md-2", "ЄСВ до сплати",
            form.TotalEsvToPay.ToString("N2") + " ₴", "text-success",
            $"Нараховано: {form.TotalEsvAccrued:N2} | Дотяжка: {form.TotalEsvDiff:N2}");
        // Adds the two totals here: PIT 1800 and military tax 500 show as 2300, formatted with N2
        // and followed by the currency sign.
        RenderSummaryCard(builder, 165, "col-md-3 p-0", "ПДФО + Військовий збір",
            (form.TotalPitAccrued + form.TotalMilitaryTaxAccrued).ToString("N2") + " ₴", "text-danger",
            $"ПДФО: {form.TotalPitAccrued:N2} | ВЗ: {form.TotalMilitaryTaxAccrued:N2}");
        builder.CloseElement();

        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "page-table-card flex-grow-1 m-0");
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "table-scroll-area");
        builder.OpenElement(187, "table");
        builder.AddAttribute(188, "class", "custom-table");
        builder.AddMarkupContent(189,
            "<thead><tr><th style=\"width: 50px;\" class=\"text-center ps-3\">Рядок</th>" +
            "<th>Показник розрахунку</th>" +
            "<th style=\"width: 180px;\" class=\"text-end pe-3\">Сума за квартал (грн)</th></tr></thead>");
        builder.OpenElement(190, "tbody");
        RenderReportRow(builder, 191, "1", "Сума нарахованої заробітної плати, винагород та виплат (Gross)",
            form.TotalGrossIncome, "text-end font-monospace fw-bold text-main pe-3", "fw-semibold text-main");
        RenderReportRow(builder, 198, "2", "Сума виплат, на яку нараховується єдиний внесок (База ЄСВ)",
            form.TotalEsvBase, "text-end font-monospace text-secondary pe-3");
        RenderReportRow(builder, 205, "3", $"Нараховано єдиного внеску на фактичну базу ({EsvRate:0.##}% та {EsvDisabledRate:0.##}%)",
            form.TotalEsvAccrued, "text-end font-monospace text-secondary pe-3");
        RenderReportRow(builder, 218, "3.1", "Додаткова база нарахування ЄСВ (дотяжка до мінімального страхового внеску)",
            form.TotalEsvDiff, "text-end font-monospace text-warning pe-3");
        // The caption describes row 3 plus row 3.1, but the amount shown is form.TotalEsvToPay as
        // delivered. It is not recomputed from the two rows above.
        RenderReportRow(builder, 225, "Σ", "ВСЬОГО ЄДИНОГО ВНЕСКУ ДО СПЛАТИ (р. 3 + р. 3.1)",
            form.TotalEsvToPay, "text-end font-monospace fw-bold text-success pe-3 fs-6", "fw-bold text-main", highlighted: true);
        RenderReportRow(builder, 233, "4", $"Сума утриманого податку на доходи фізичних осіб (ПДФО {PitRate:0.##}%)",
            form.TotalPitAccrued, "text-end font-monospace text-danger pe-3");
        RenderReportRow(builder, 244, "5", $"Сума утриманого військового збору (ВЗ {MilitaryTaxRate:0.##}%)",
            form.TotalMilitaryTaxAccrued, "text-end font-monospace text-warning pe-3");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Opens a region, so the card's internal sequences 0 to 14 can repeat across the four calls.
    /// The callers' sequence arguments must still be distinct.
    /// </summary>
    private static void RenderSummaryCard(RenderTreeBuilder builder, int sequence, string columnClass, string caption, string value, string valueClass, string subtitle)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card p-3 h-100");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "text-secondary small fw-semibold text-uppercase font-monospace");
        builder.AddAttribute(6, "style", "font-size: 0.74rem;");
        builder.AddContent(7, caption);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "fs-4 fw-bold font-monospace mt-1 " + valueClass);
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "text-muted small");
        builder.AddAttribute(13, "style", "font-size: 0.72rem;");
        builder.AddContent(14, subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// When highlighted is set, the row gets a background and its line number is bolded in the
    /// primary colour. A null captionClass leaves the caption cell without a class attribute.
    /// </summary>
    private static void RenderReportRow(RenderTreeBuilder builder, int sequence, string line, string caption, decimal amount, string amountClass, string? captionClass = null, bool highlighted = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        if (highlighted)
            builder.AddAttribute(1, "style", "background-color: var(--table-hover);");
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", highlighted
            ? "text-center font-monospace fw-bold text-primary ps-3"
            : "text-center font-monospace text-muted ps-3");
        builder.AddContent(4, line);
        builder.CloseElement();
        builder.OpenElement(5, "td");
        if (captionClass != null)
            builder.AddAttribute(6, "class", captionClass);
        builder.AddContent(7, caption);
        builder.CloseElement();
        builder.OpenElement(8, "td");
        builder.AddAttribute(9, "class", amountClass);
        // N2 uses the current thread culture, so the group and decimal separators follow it.
        builder.AddContent(10, amount.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds Syncfusion GridColumn definitions through RenderColumn and passes them as
    /// ChildContent to AppDataGrid over report.Annex1Records, with sorting enabled.
    /// </summary>
    private void RenderAnnex1Tab(RenderTreeBuilder builder, UnifiedReportDto report)
    {
        // Column templates receive the row as object. Each checks the runtime type and renders
        // nothing for anything else.
        RenderFragment<object> categoryTemplate = context => cell =>
        {
            if (context is not UnifiedAnnex1Record record) return;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "badge-custom-pill " + GetCategoryBadge(record.CategoryCode));
            cell.AddAttribute(2, "style", "font-size: 0.72rem;");
            cell.AddContent(3, GetCategoryTitle(record.CategoryCode));
            cell.CloseElement();
        };
        RenderFragment<object> accrualTypeTemplate = context => cell =>
        {
            if (context is not UnifiedAnnex1Record record) return;
            // A record with no accrual type code shows a dash.
            cell.AddContent(0, record.AccrualTypeCode.HasValue ? record.AccrualTypeCode.Value.ToString() : "—");
        };
        RenderFragment<object> employeeTemplate = context => cell =>
        {
            if (context is not UnifiedAnnex1Record record) return;
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "fw-semibold text-main text-truncate");
            cell.AddContent(2, record.FullName);
            cell.CloseElement();
            cell.OpenElement(3, "div");
            cell.AddAttribute(4, "class", "tax-id-code text-muted small");
            cell.AddAttribute(5, "style", "font-size: 0.7rem;");
            cell.AddContent(6, "РНОКПП: " + record.TaxId);
            cell.CloseElement();
        };

        // The Field strings must match UnifiedAnnex1Record property names, because the grid binds
        // and sorts by them. A template only changes how the cell is drawn.
        RenderFragment columns = grid =>
        {
            RenderColumn(grid, 261, "MonthInQuarter", "Міс. кв.", width: "75px", textAlign: TextAlign.Center);
            RenderColumn(grid, 267, "CategoryCode", "Кат. ЗО", width: "85px", textAlign: TextAlign.Center, template: categoryTemplate);
            RenderColumn(grid, 278, "AccrualTypeCode", "Тип нар.", width: "80px", textAlign: TextAlign.Center, template: accrualTypeTemplate);
            RenderColumn(grid, 286, "FullName", "Працівник (ПІБ)", minWidth: "180", template: employeeTemplate);
            RenderColumn(grid, 301, "CalendarDaysInEmployment", "Дні труд.", width: "85px", textAlign: TextAlign.Center);
            RenderColumn(grid, 307, "GrossIncome", "Нараховано", width: "120px", textAlign: TextAlign.Right,
                template: AmountTemplate<UnifiedAnnex1Record>(r => r.GrossIncome, "font-monospace fw-semibold text-main"));
            RenderColumn(grid, 317, "EsvBaseAmount", "База ЄСВ", width: "120px", textAlign: TextAlign.Right,
                template: AmountTemplate<UnifiedAnnex1Record>(r => r.EsvBaseAmount, "font-monospace text-secondary"));
            RenderColumn(grid, 327, "EsvAmount", "Сума ЄСВ", width: "120px", textAlign: TextAlign.Right,
                template: AmountTemplate<UnifiedAnnex1Record>(r => r.EsvAmount, "font-monospace fw-bold text-success", " ₴"));
        };

        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "page-table-card flex-grow-1 m-0 overflow-hidden");
        builder.AddAttribute(256, "style", "display: flex; flex-direction: column;");
        builder.OpenComponent<AppDataGrid<UnifiedAnnex1Record>>(257);
        builder.AddComponentParameter(258, "DataSource", report.Annex1Records);
        builder.AddComponentParameter(259, "AllowSorting", true);
        builder.AddComponentParameter(260, "ChildContent", columns);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Follows the same pattern as the Annex 1 tab, over Annex4DfRecords. Only the tax ID and the
    /// three amount columns use templates; the other columns show the grid's default text.
    /// </summary>
    private void RenderAnnex4DfTab(RenderTreeBuilder builder, UnifiedReportDto report)
    {
        RenderFragment<object> taxIdTemplate = context => cell =>
        {
            if (context is not UnifiedAnnex4DfRecord record) return;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "tax-id-code font-monospace");
            cell.AddContent(2, record.TaxId);
            cell.CloseElement();
        };

        RenderFragment columns = grid =>
        {
            RenderColumn(grid, 344, "MonthInQuarter", "Міс.", width: "65px", textAlign: TextAlign.Center);
            RenderColumn(grid, 350, "TaxId", "РНОКПП", width: "110px", template: taxIdTemplate);
            RenderColumn(grid, 359, "FullName", "ПІБ Працівника", minWidth: "180");
            RenderColumn(grid, 364, "IncomeCode", "Ознака", width: "75px", textAlign: TextAlign.Center);
            RenderColumn(grid, 370, "IncomeAccrued", "Дохід (нарах.)", width: "125px", textAlign: TextAlign.Right,
                template: AmountTemplate<UnifiedAnnex4DfRecord>(r => r.IncomeAccrued, "font-monospace fw-semibold text-main"));
            RenderColumn(grid, 380, "PitAccrued", "ПДФО (нарах.)", width: "120px", textAlign: TextAlign.Right,
                template: AmountTemplate<UnifiedAnnex4DfRecord>(r => r.PitAccrued, "font-monospace text-danger"));
            RenderColumn(grid, 390, "MilitaryTaxAccrued", "ВЗ (нарах.)", width: "110px", textAlign: TextAlign.Right,
                template: AmountTemplate<UnifiedAnnex4DfRecord>(r => r.MilitaryTaxAccrued, "font-monospace text-warning"));
        };

        builder.OpenElement(337, "div");
        builder.AddAttribute(338, "class", "page-table-card flex-grow-1 m-0 overflow-hidden");
        builder.AddAttribute(339, "style", "display: flex; flex-direction: column;");
        builder.OpenComponent<AppDataGrid<UnifiedAnnex4DfRecord>>(340);
        builder.AddComponentParameter(341, "DataSource", report.Annex4DfRecords);
        builder.AddComponentParameter(342, "AllowSorting", true);
        builder.AddComponentParameter(343, "ChildContent", columns);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderAnnex5Tab(RenderTreeBuilder builder, UnifiedReportDto report)
    {
        builder.OpenElement(399, "div");
        builder.AddAttribute(400, "class", "page-table-card flex-grow-1 m-0 overflow-hidden");
        builder.AddAttribute(401, "style", "display: flex; flex-direction: column;");

        // With no records, the empty-state message replaces the grid entirely inside the same card
        // wrapper.
        if (!report.Annex5Records.Any())
        {
            builder.AddMarkupContent(402,
                "<div class=\"page-state-container\"><i class=\"bi bi-person-check empty-state-icon\"></i>" +
                "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Кадрових подій у кварталі не було</h5>" +
                "<p class=\"page-subtitle max-w-sm mx-auto\">У звітному періоді не зафіксовано наказів про прийняття або звільнення працівників.</p></div>");
        }
        else
        {
            RenderFragment<object> employeeTemplate = context => cell =>
            {
                if (context is not UnifiedAnnex5Record record) return;
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "fw-semibold text-main");
                cell.AddContent(2, record.FullName);
                cell.CloseElement();
                cell.OpenElement(3, "div");
                cell.AddAttribute(4, "class", "tax-id-code text-muted small");
                cell.AddAttribute(5, "style", "font-size: 0.7rem;");
                cell.AddContent(6, "РНОКПП: " + record.TaxId);
                cell.CloseElement();
            };
            RenderFragment<object> hireDateTemplate = context => cell =>
            {
                if (context is not UnifiedAnnex5Record record) return;
                // A missing date shows a dash; a present date is shown as day.month.year.
                cell.AddContent(0, record.HireDate.HasValue ? record.HireDate.Value.ToString("dd.MM.yyyy") : "—");
            };
            RenderFragment<object> dismissalDateTemplate = context => cell =>
            {
                if (context is not UnifiedAnnex5Record record) return;
                cell.AddContent(0, record.DismissalDate.HasValue ? record.DismissalDate.Value.ToString("dd.MM.yyyy") : "—");
            };

            RenderFragment columns = grid =>
            {
                RenderColumn(grid, 407, "FullName", "Працівник (ПІБ)", minWidth: "180", template: employeeTemplate);
                RenderColumn(grid, 422, "HireDate", "Дата прийому", width: "90px", template: hireDateTemplate);
                RenderColumn(grid, 429, "DismissalDate", "Дата звільнення", width: "90px", template: dismissalDateTemplate);
                RenderColumn(grid, 436, "Position", "Посада", minWidth: "140");
                RenderColumn(grid, 441, "ProfessionCode", "Код КП", width: "90px", textAlign: TextAlign.Center);
                RenderColumn(grid, 447, "OrderNumber", "№ Наказу", width: "100px", textAlign: TextAlign.Center);
            };

            builder.OpenComponent<AppDataGrid<UnifiedAnnex5Record>>(403);
            builder.AddComponentParameter(404, "DataSource", report.Annex5Records);
            builder.AddComponentParameter(405, "AllowSorting", true);
            builder.AddComponentParameter(406, "ChildContent", columns);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each optional setting is added only when supplied, so anything left unset keeps the grid
    /// column's own default. The region lets every call number its frames 0 to 6.
    /// </summary>
    private static void RenderColumn(RenderTreeBuilder builder, int sequence, string field, string headerText,
        string? width = null, string? minWidth = null, TextAlign? textAlign = null, RenderFragment<object>? template = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Field", field);
        builder.AddComponentParameter(2, "HeaderText", headerText);
        if (width != null)
            builder.AddComponentParameter(3, "Width", width);
        if (minWidth != null)
            builder.AddComponentParameter(4, "MinWidth", minWidth);
        if (textAlign.HasValue)
            builder.AddComponentParameter(5, "TextAlign", textAlign.Value);
        if (template != null)
            builder.AddComponentParameter(6, "Template", template);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic so that one helper serves every record type. The selector picks the decimal, which
    /// is printed with N2 with the suffix appended. For example, 1234.5 with suffix " ₴" gives the
    /// N2 text of 1234.50 followed by " ₴". A row of another type renders nothing.
    /// </summary>
    private static RenderFragment<object> AmountTemplate<TRecord>(Func<TRecord, decimal> selector, string cssClass, string suffix = "")
    {
        return context => cell =>
        {
            if (context is not TRecord record) return;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", cssClass);
            cell.AddContent(2, selector(record).ToString("N2") + suffix);
            cell.CloseElement();
        };
    }

    /// <summary>
    /// Subscribes before the first load, so a company switch during that load still triggers a
    /// reload. Dispose removes the handler.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CompanyContext.OnCompanyChanged += HandleCompanyChanged;
        await LoadReportDataAsync();
    }

    /// <summary>
    /// The company event does not arrive through a UI event, so no automatic re-render follows it.
    /// InvokeAsync runs the reload on the renderer's context, and StateHasChanged then requests the
    /// render.
    /// </summary>
    private async void HandleCompanyChanged() => await InvokeAsync(async () =>
    {
        await LoadReportDataAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Called by the select's binder. The event pipeline renders once while the load awaits, which
    /// shows the spinner, and again after the load completes.
    /// </summary>
    private async Task OnQuarterChanged(int quarter)
    {
        selectedQuarter = quarter;
        await LoadReportDataAsync();
    }

    private async Task OnYearChanged(int year)
    {
        selectedYear = year;
        await LoadReportDataAsync();
    }

    /// <summary>
    /// Shared by initialization, filter changes and company changes. With no company, it clears the
    /// report and returns without calling the service. Otherwise it sets the loading flag, awaits
    /// the service, and clears the flag in finally even on error. A failure becomes an error toast,
    /// and reportDto keeps its prior value.
    /// </summary>
    private async Task LoadReportDataAsync()
    {
        int cid = CompanyContext.CurrentCompanyId ?? 0;
        if (cid == 0)
        {
            reportDto = null;
            isLoading = false;
            return;
        }

        isLoading = true;
        try
        {
            // Reads selectedYear and selectedQuarter when the call is made, so the change handlers
            // must assign the new value before calling this method.
            reportDto = await ReportDataService.BuildQuarterlyReportAsync(cid, selectedYear, selectedQuarter);
        }
        catch (Exception ex)
        {
            // The toast includes the exception's own message after the fixed prefix.
            Toast.ShowError("Помилка формування звіту: " + ex.Message, "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Needs a loaded report and returns silently without one. The service gets the user's
    /// Documents folder as its target and returns the path it produced. Only the file name of that
    /// path appears in the success toast before the file is opened. Any exception from generation
    /// or opening becomes an error toast, and finally always re-enables the button.
    /// </summary>
    private async Task ExportXmlPackage()
    {
        if (reportDto == null) return;

        isExporting = true;
        try
        {
            string exportFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Generating the full XML package
            string exportedPath = await ReportXmlService.ExportFullReportPackageZipAsync(reportDto, exportFolder);

            Toast.ShowSuccess($"Пакет XML успішно експортовано: {Path.GetFileName(exportedPath)}", "Успішно");

            // Runs only after the success toast, so if opening fails, the error toast follows the
            // success one.
            await Services.Export.FileLauncherService.OpenAsync(exportedPath, "Об'єднаний звіт ДПС (ZIP)");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка експорту XML: " + ex.Message, "Помилка");
        }
        finally
        {
            isExporting = false;
        }
    }

    /// <summary>
    /// Known category codes get a labelled title; any other code falls back to its plain number.
    /// </summary>
    private string GetCategoryTitle(int code) => code switch
    {
        1 => "1 - ЗП",
        2 => "2 - Інвалідність",
        10 => "10 - Відпускні",
        29 => "29 - Лікарняні",
        _ => code.ToString()
    };

    /// <summary>
    /// Covers the same codes as GetCategoryTitle. Unknown codes add no class, leaving only
    /// badge-custom-pill.
    /// </summary>
    private string GetCategoryBadge(int code) => code switch
    {
        1 => "badge-pill-primary",
        2 => "badge-pill-warning",
        10 => "badge-pill-info",
        29 => "badge-pill-danger",
        _ => ""
    };

    /// <summary>
    /// Removes the handler added in OnInitializedAsync, so the company context stops calling into
    /// this disposed page.
    /// </summary>
    public void Dispose()
    {
        CompanyContext.OnCompanyChanged -= HandleCompanyChanged;
    }
}

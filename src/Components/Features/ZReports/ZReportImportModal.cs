/*
 * Shows a Blazor modal, built directly with RenderTreeBuilder, that takes an Excel file of
 * Z-reports, parses it through ImportService against ExistingReports for CompanyId, and lets the
 * user choose which parsed rows to import. While IsOpen is true, the body shows the drop zone when
 * previewItems is null or empty and otherwise a toolbar, three totals cards and a grid. The rows'
 * IsSelected flags are the shared state: the checkboxes write them, and the totals, the footer
 * count and ConfirmImport read them on every render. Confirming hands the selected rows to
 * OnImportConfirmed and then raises OnClose. The isLoading and isSaving flags disable controls and
 * make the handlers return early, so a parse and a save cannot run at the same time.
 */
#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.Blazor.Grids;
using ElbeDor.Components.Common;

namespace ElbeDor.Components.Features.ZReports;

/// <summary>
/// The component has no markup file: all output comes from the BuildRenderTree override and its
/// helper methods. Sequence numbers are fixed literals at each call site, so any edit must keep
/// them constant across renders for the diff to match frames.
/// </summary>
public class ZReportImportModal : ComponentBase
{
    // --- Параметри компонента ---
    [Parameter] public bool IsOpen { get; set; }
    /// <summary>
    /// Used only as an argument to the parse call. The modal itself never filters or checks by
    /// company.
    /// </summary>
    [Parameter] public int CompanyId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives a new list that holds only the rows whose IsSelected was true at the moment of
    /// confirmation. The modal does no saving of its own and relies on this callback for it.
    /// </summary>
    [Parameter] public EventCallback<List<ZReportImportPreviewDto>> OnImportConfirmed { get; set; }
    /// <summary>
    /// Passed to the parse service together with the file. The service returns rows already marked
    /// IsDuplicate, which the preview shows as updates. The default empty list means the service
    /// gets an empty list rather than null unless the parent sets null.
    /// </summary>
    [Parameter] public List<ZReport> ExistingReports { get; set; } = new();

    // --- Сервіси ---
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ZReportImportService ImportService { get; set; } = null!;

    // --- Стан компонента ---
    private bool isLoading = false;
    /// <summary>
    /// True only while ConfirmImport awaits the parent callback. In that time it disables close,
    /// cancel, the "choose another file" button and the checkboxes, and Close and ResetFile return
    /// early.
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// Only changes the look of the drop box and its text. It does not affect how the file arrives.
    /// </summary>
    private bool isDragOver = false;
    /// <summary>
    /// Null means no file has been parsed yet. An empty list is treated the same way by the render
    /// code, so a file with no recognised rows leaves the user on the drop zone.
    /// </summary>
    private List<ZReportImportPreviewDto>? previewItems = null;

    // --- Розрахункові властивості (Обчислення тільки по обраних записах) ---
    private decimal SelectedCashTotal => previewItems?.Where(i => i.IsSelected).Sum(i => i.CashAmount) ?? 0;
    private decimal SelectedCardTotal => previewItems?.Where(i => i.IsSelected).Sum(i => i.CardAmount) ?? 0;
    private decimal SelectedGrandTotal => previewItems?.Where(i => i.IsSelected).Sum(i => i.TotalAmount) ?? 0;

    /// <summary>
    /// The Any() check matters because All() returns true on an empty list. Without it, the header
    /// checkbox would show as checked when there are no rows.
    /// </summary>
    private bool IsAllSelected => previewItems != null && previewItems.Any() && previewItems.All(i => i.IsSelected);

    // --- Розмітка ---
    private const string StatsStyles = @"<style>
    .zreport-stats-grid {
        display: grid;
        grid-template-columns: repeat(3, minmax(0, 1fr));
        gap: 12px;
        width: 100%;
        box-sizing: border-box;
    }

    @media (max-width: 768px) {
        .zreport-stats-grid {
            grid-template-columns: 1fr;
        }
    }

    .summary-stat-card {
        background-color: var(--control-bg, #202124);
        border: 1px solid var(--card-border, #2e3135) !important;
        border-radius: 10px;
    }
</style>";

    /// <summary>
    /// The returned string is appended to the style of each data cell. An unselected row stays
    /// visible but appears at half opacity.
    /// </summary>
    private static string DimIfUnselected(ZReportImportPreviewDto row) => !row.IsSelected ? "opacity: 0.5;" : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When closed, nothing of the dialog is emitted, but the style block below is still added,
        // because it sits outside this branch.
        if (IsOpen)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-modal-backdrop");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "app-modal-dialog");
            builder.AddAttribute(4, "style", "max-width: 1140px; width: 95vw; height: 85vh; max-height: 92vh;");

            RenderHeader(builder);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "app-modal-body p-3 flex-grow-1 d-flex flex-column min-h-0 overflow-hidden");
            builder.AddAttribute(7, "style", "background-color: var(--app-bg); gap: 12px;");
            // Both null and empty pick the drop zone, matching the footer's check for whether to
            // show the import button.
            if (previewItems == null || !previewItems.Any())
            {
                RenderDropZone(builder);
            }
            else
            {
                RenderPreview(builder);
            }
            builder.CloseElement();

            RenderFooter(builder);

            builder.CloseElement();
            builder.CloseElement();
        }

        // Emitted on every render, open or closed. This keeps the grid and card CSS in the DOM
        // independent of the modal state.
        builder.AddMarkupContent(8, StatsStyles);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-modal-header flex-shrink-0");
        builder.AddMarkupContent(2,
            "<div class=\"app-modal-title\">" +
            "<div class=\"page-icon-box\" style=\"width: 36px; height: 36px; border-radius: 10px; background-color: var(--success-subtle, rgba(52, 168, 83, 0.12)); color: var(--success, #81c995);\"><i class=\"bi bi-file-earmark-excel fs-5\"></i></div> " +
            "<span>Завантаження Z-звітів (ДПС / РРО)</span></div> ");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "app-modal-close");
        // Routes through Close, which returns while isSaving is set. The disabled attribute below
        // blocks the click in the browser as well.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(7, "disabled", isLoading || isSaving);
        builder.AddAttribute(8, "title", "Закрити (Esc)");
        builder.AddMarkupContent(9, "<i class=\"bi bi-x-lg\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDropZone(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column align-items-center justify-content-center h-100 min-h-0 p-3 py-md-4 text-center");
        builder.AddAttribute(2, "style", "gap: 12px; overflow-y: auto;");
        builder.AddMarkupContent(3,
            "<div class=\"page-icon-box mb-1\" style=\"width: 52px; height: 52px; border-radius: 14px; background-color: var(--success-subtle, rgba(52, 168, 83, 0.12)); color: var(--success, #81c995);\"><i class=\"bi bi-file-earmark-spreadsheet fs-3\"></i></div>");
        builder.AddMarkupContent(4, "<h4 class=\"page-title fs-5 fw-semibold mb-1\">Оберіть Excel-файл з вивантаженням Z-звітів</h4>");
        builder.AddMarkupContent(5,
            "<p class=\"page-subtitle mb-2\" style=\"max-width: 480px; font-size: 0.84rem;\">Підтримуються реєстри з Електронного кабінету ДПС, Checkbox, Вчасно.Каса, Poster та інших ПРРО</p>");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "p-4 text-start border rounded-3 w-100");
        builder.AddAttribute(8, "style", "max-width: 500px; background-color: var(--card-bg, #1e1f20); border-color: var(--card-border, #2e3135) !important; box-shadow: 0 4px 16px rgba(0, 0, 0, 0.2);");

        builder.OpenElement(9, "div");
        // The drag-active class is what gives the box its highlighted look while a file is dragged
        // over it.
        builder.AddAttribute(10, "class", "file-dropzone-box " + (isDragOver ? "drag-active" : ""));
        // These three handlers only flip isDragOver for the visual state. The dropped file reaches
        // the code through the InputFile's OnChange, not through ondrop.
        builder.AddAttribute(11, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => { isDragOver = true; }));
        builder.AddAttribute(12, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => { isDragOver = false; }));
        builder.AddAttribute(13, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => { isDragOver = false; }));
        // Cancelling the default dragover and dragenter behaviour is what lets the browser accept
        // a drop on this area instead of opening the dragged file itself.
        builder.AddEventPreventDefaultAttribute(14, "ondragover", true);
        builder.AddEventPreventDefaultAttribute(15, "ondragenter", true);

        builder.OpenComponent<InputFile>(16);
        // OnFileSelected is the single entry point for both a click-selected and a dropped file.
        builder.AddComponentParameter(17, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelected));
        builder.AddComponentParameter(18, "class", "file-dropzone-input");
        // The accept list only filters the file picker dialog. A dropped file of another type
        // still reaches OnFileSelected, and the parse service decides what to do with it.
        builder.AddComponentParameter(19, "accept", ".xlsx,.xls");
        builder.AddComponentParameter(20, "disabled", isLoading);
        builder.CloseComponent();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "d-flex flex-column align-items-center gap-1.5");
        // With pointer-events turned off, clicks and drops over the icon and text go past these
        // elements instead of being caught by them.
        builder.AddAttribute(23, "style", "pointer-events: none; user-select: none;");

        builder.OpenElement(24, "i");
        builder.AddAttribute(25, "class", "bi " + (isDragOver ? "bi-box-arrow-in-down" : "bi-file-earmark-arrow-up") + " fs-2");
        builder.AddAttribute(26, "style", "color: " + (isDragOver ? "var(--success, #34a853)" : "var(--success, #81c995)") + "; transition: all 0.15s ease;");
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "fw-medium text-main");
        builder.AddAttribute(29, "style", "font-size: 0.88rem;");
        builder.AddContent(30, isDragOver ? "Відпустіть файл тут" : "Натисніть для вибору файлу");
        builder.CloseElement();

        builder.AddMarkupContent(31, "<div class=\"text-secondary small\" style=\"font-size: 0.76rem;\">або перетягніть файл у цю область (.xlsx, .xls)</div>");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // OnFileSelected clears previewItems before loading, so the drop zone, and with it this
        // spinner, is what is shown while a parse runs.
        if (isLoading)
        {
            builder.AddMarkupContent(32,
                "<div class=\"mt-2 d-inline-flex align-items-center gap-2 px-3.5 py-2 rounded-pill border\" style=\"background-color: var(--control-bg, #282a2c); border-color: var(--card-border, #2e3135) !important;\">" +
                "<div class=\"spinner-border text-success\" style=\"width: 1.1rem; height: 1.1rem; border-width: 2px;\" role=\"status\"></div> " +
                "<span class=\"small fw-medium text-main\" style=\"font-size: 0.84rem;\">Аналіз структури файлу та пошук дублікатів...</span></div>");
        }

        builder.CloseElement();
    }

    private void RenderPreview(RenderTreeBuilder builder)
    {
        // The null-forgiving operator is valid here because BuildRenderTree calls this only after
        // checking that previewItems has items.
        var items = previewItems!;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column h-100 min-h-0 overflow-hidden");
        builder.AddAttribute(2, "style", "gap: 12px;");

        // Панель інструментів
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-toolbar-card flex-shrink-0 m-0 d-flex justify-content-between align-items-center flex-wrap gap-2");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex align-items-center gap-2 flex-wrap");
        builder.AddMarkupContent(7,
            "<div class=\"d-flex align-items-center gap-2\"><i class=\"bi bi-file-earmark-spreadsheet fs-5\" style=\"color: var(--success, #81c995);\"></i> " +
            "<span class=\"fw-semibold text-main\" style=\"font-size: 0.92rem;\">Попередній перегляд (Z-звіти)</span></div>" +
            "<div class=\"vr mx-1 d-none d-sm-block\" style=\"color: var(--card-border);\"></div>");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex align-items-center gap-1.5 flex-wrap");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "badge-custom-pill");
        builder.AddMarkupContent(12, "Усього: ");
        builder.OpenElement(13, "strong");
        builder.AddAttribute(14, "class", "ms-1 text-main font-monospace");
        builder.AddContent(15, items.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "badge-custom-pill badge-pill-success");
        builder.AddMarkupContent(18, "Нових: ");
        builder.OpenElement(19, "strong");
        builder.AddAttribute(20, "class", "ms-1 font-monospace");
        // "New" counts rows whose IsDuplicate is false. The "Updates" pill below counts the rest
        // and appears only when there is at least one such row, so the two pills add up to the
        // total.
        builder.AddContent(21, items.Count(i => !i.IsDuplicate));
        builder.CloseElement();
        builder.CloseElement();

        if (items.Any(i => i.IsDuplicate))
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "badge-custom-pill badge-pill-warning");
            builder.AddMarkupContent(24, "Оновлень: ");
            builder.OpenElement(25, "strong");
            builder.AddAttribute(26, "class", "ms-1 font-monospace");
            builder.AddContent(27, items.Count(i => i.IsDuplicate));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5 px-3");
        builder.AddAttribute(31, "style", "height: 32px;");
        builder.AddAttribute(32, "disabled", isSaving);
        // ResetFile drops the parsed rows and every selection, returning the body to the drop
        // zone. The button is disabled while saving, and ResetFile also ignores calls during a
        // save.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFile));
        builder.AddMarkupContent(34, "<i class=\"bi bi-arrow-repeat text-muted\"></i> <span>Обрати інший файл</span>");
        builder.CloseElement();

        builder.CloseElement();

        // Підсумки по обраних записах
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "zreport-stats-grid flex-shrink-0 m-0");
        // The cards read the Selected* totals, so ticking or unticking a row changes these figures
        // on the component's next render.
        RenderStatCard(builder, "var(--success-subtle, rgba(52, 168, 83, 0.12))", "var(--success, #81c995)", "bi-cash-stack", "Готівка (обрано):", SelectedCashTotal);
        RenderStatCard(builder, "var(--primary-subtle, rgba(66, 133, 244, 0.12))", "var(--primary-accent, #8ab4f8)", "bi-credit-card-2-front", "Термінал (обрано):", SelectedCardTotal);
        RenderStatCard(builder, "var(--warning-subtle, rgba(251, 188, 4, 0.12))", "var(--warning, #fdd663)", "bi-receipt", "Виручка (обрано):", SelectedGrandTotal);
        builder.CloseElement();

        // Таблиця
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "page-table-card flex-grow-1 min-h-0 m-0 border");
        builder.OpenComponent<AppDataGrid<ZReportImportPreviewDto>>(39);
        // The grid gets the same list instance that the selection code changes. The checkbox
        // binder therefore changes the very objects that the totals and ConfirmImport read.
        builder.AddComponentParameter(40, "DataSource", (IEnumerable<ZReportImportPreviewDto>)items);
        builder.AddComponentParameter(41, "AllowSorting", true);
        // The columns are supplied as a RenderFragment built by RenderGridColumns, so they are
        // rebuilt on each render of the grid's content.
        builder.AddAttribute(42, "ChildContent", (RenderFragment)RenderGridColumns);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The label and colour strings are inserted into raw markup without escaping. The callers here
    /// pass only constant strings.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, string subtleColor, string accentColor, string icon, string label, decimal amount)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "summary-stat-card p-2.5 px-3 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(2,
            "<div class=\"d-flex align-items-center gap-2\">" +
            $"<div class=\"d-flex align-items-center justify-content-center rounded-3\" style=\"width: 32px; height: 32px; background-color: {subtleColor}; color: {accentColor};\"><i class=\"bi {icon} fs-6\"></i></div> " +
            $"<span class=\"text-secondary fw-semibold text-uppercase font-monospace\" style=\"font-size: 0.72rem; letter-spacing: 0.4px;\">{label}</span></div>");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "font-monospace fw-bold fs-6");
        builder.AddAttribute(5, "style", $"color: {accentColor};");
        // N2 gives two decimals with group separators from the current culture. For example,
        // 1234.5 becomes "1,234.50" under the invariant culture.
        builder.AddContent(6, amount.ToString("N2"));
        builder.AddContent(7, " ");
        builder.AddMarkupContent(8, "<span class=\"small fw-normal text-muted\">₴</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderGridColumns(RenderTreeBuilder builder)
    {
        // Вибір запису
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Width", "48px");
        builder.AddComponentParameter(2, "TextAlign", TextAlign.Center);
        builder.AddComponentParameter(3, "AllowSorting", false);
        // The header checkbox shows IsAllSelected. Changing it sets every row to the new value
        // through ToggleSelectAll, and partial selections show as unchecked.
        builder.AddAttribute(4, "HeaderTemplate", (RenderFragment<object>)(_ => header =>
        {
            header.OpenElement(0, "input");
            header.AddAttribute(1, "type", "checkbox");
            header.AddAttribute(2, "class", "form-check-input m-0");
            header.AddAttribute(3, "checked", IsAllSelected);
            header.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
            header.AddAttribute(5, "disabled", isSaving);
            header.AddAttribute(6, "style", "cursor: pointer;");
            header.CloseElement();
        }));
        builder.AddAttribute(5, "Template", (RenderFragment<object>)(context => cell =>
        {
            // The grid passes each row as object. The cast relies on every row in DataSource being
            // a ZReportImportPreviewDto.
            var item = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "input");
            cell.AddAttribute(1, "type", "checkbox");
            cell.AddAttribute(2, "class", "form-check-input m-0");
            cell.AddAttribute(3, "disabled", isSaving);
            cell.AddAttribute(4, "style", "cursor: pointer;");
            cell.AddAttribute(5, "checked", BindConverter.FormatValue(item.IsSelected));
            // The binder writes the checkbox value straight into the row's IsSelected. Because the
            // callback belongs to this component, the component re-renders afterwards, which
            // refreshes the totals, the footer count and the header checkbox.
            cell.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>(value => item.IsSelected = value), item.IsSelected));
            // Tells the renderer that the browser changes "checked" on its own, so the DOM value
            // and the rendered value are kept in line after user clicks.
            cell.SetUpdatesAttributeName("checked");
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Дата
        builder.OpenComponent<GridColumn>(6);
        builder.AddComponentParameter(7, "Field", "ReportDate");
        builder.AddComponentParameter(8, "HeaderText", "Дата");
        builder.AddComponentParameter(9, "Width", "90px");
        builder.AddAttribute(10, "Template", (RenderFragment<object>)(context => cell =>
        {
            var row = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "font-monospace text-secondary");
            cell.AddAttribute(2, "style", "font-size: 0.8rem; " + DimIfUnselected(row));
            // Shown as day.month.four-digit-year, whatever the current culture's date pattern is.
            cell.AddContent(3, row.ReportDate.ToString("dd.MM.yyyy"));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Фіскальний номер
        builder.OpenComponent<GridColumn>(11);
        builder.AddComponentParameter(12, "Field", "FiscalNumber");
        builder.AddComponentParameter(13, "HeaderText", "Фіскальний номер РРО / ПРРО");
        builder.AddComponentParameter(14, "MinWidth", "170");
        builder.AddAttribute(15, "Template", (RenderFragment<object>)(context => cell =>
        {
            var row = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "tax-id-code");
            cell.AddAttribute(2, "style", DimIfUnselected(row));
            cell.AddMarkupContent(3, "<i class=\"bi bi-shop me-1 text-muted\"></i>");
            cell.AddContent(4, row.FiscalNumber);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Готівка
        builder.OpenComponent<GridColumn>(16);
        builder.AddComponentParameter(17, "Field", "CashAmount");
        builder.AddComponentParameter(18, "HeaderText", "Готівка");
        builder.AddComponentParameter(19, "Width", "120px");
        builder.AddComponentParameter(20, "TextAlign", TextAlign.Right);
        builder.AddAttribute(21, "Template", (RenderFragment<object>)(context => cell =>
        {
            var row = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "font-monospace fw-semibold");
            cell.AddAttribute(2, "style", "color: var(--success, #81c995); font-size: 0.84rem; " + DimIfUnselected(row));
            cell.AddContent(3, row.CashAmount.ToString("N2"));
            cell.AddMarkupContent(4, " ₴");
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Термінал
        builder.OpenComponent<GridColumn>(22);
        builder.AddComponentParameter(23, "Field", "CardAmount");
        builder.AddComponentParameter(24, "HeaderText", "Термінал");
        builder.AddComponentParameter(25, "Width", "120px");
        builder.AddComponentParameter(26, "TextAlign", TextAlign.Right);
        builder.AddAttribute(27, "Template", (RenderFragment<object>)(context => cell =>
        {
            var row = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "font-monospace fw-semibold");
            cell.AddAttribute(2, "style", "color: var(--primary-accent, #8ab4f8); font-size: 0.84rem; " + DimIfUnselected(row));
            cell.AddContent(3, row.CardAmount.ToString("N2"));
            cell.AddMarkupContent(4, " ₴");
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Повернення
        builder.OpenComponent<GridColumn>(28);
        builder.AddComponentParameter(29, "Field", "ReturnAmount");
        builder.AddComponentParameter(30, "HeaderText", "Повернення");
        builder.AddComponentParameter(31, "Width", "120px");
        builder.AddComponentParameter(32, "TextAlign", TextAlign.Right);
        builder.AddAttribute(33, "Template", (RenderFragment<object>)(context => cell =>
        {
            var row = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "font-monospace");
            cell.AddAttribute(2, "style", "color: var(--danger, #f28b82); font-size: 0.84rem; " + DimIfUnselected(row));
            // Positive returns are shown with a leading minus, so 150 becomes "-150.00 ₴" under
            // the invariant culture. Zero or negative values show the fixed literal "0.00 ₴",
            // which is not culture-formatted.
            cell.AddContent(3, row.ReturnAmount > 0 ? $"-{row.ReturnAmount:N2} ₴" : "0.00 ₴");
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Виручка
        builder.OpenComponent<GridColumn>(34);
        builder.AddComponentParameter(35, "Field", "TotalAmount");
        builder.AddComponentParameter(36, "HeaderText", "Виручка");
        builder.AddComponentParameter(37, "Width", "120px");
        builder.AddComponentParameter(38, "TextAlign", TextAlign.Right);
        builder.AddAttribute(39, "Template", (RenderFragment<object>)(context => cell =>
        {
            var row = (context as ZReportImportPreviewDto)!;
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "font-monospace fw-bold text-main");
            cell.AddAttribute(2, "style", "font-size: 0.86rem; " + DimIfUnselected(row));
            cell.AddContent(3, row.TotalAmount.ToString("N2"));
            cell.AddMarkupContent(4, " ₴");
            cell.CloseElement();
        }));
        builder.CloseComponent();

        // Статус
        builder.OpenComponent<GridColumn>(40);
        builder.AddComponentParameter(41, "Field", "IsDuplicate");
        builder.AddComponentParameter(42, "HeaderText", "Статус");
        builder.AddComponentParameter(43, "Width", "105px");
        builder.AddComponentParameter(44, "TextAlign", TextAlign.Center);
        builder.AddAttribute(45, "Template", (RenderFragment<object>)(context => cell =>
        {
            // Rows with IsDuplicate are labelled as updates, and all others as new. This matches
            // how the toolbar pills are counted.
            if ((context as ZReportImportPreviewDto)!.IsDuplicate)
            {
                cell.AddMarkupContent(0, "<span class=\"badge-custom-pill badge-pill-warning\" style=\"font-size: 0.68rem;\">Оновлення</span>");
            }
            else
            {
                cell.AddMarkupContent(1, "<span class=\"badge-custom-pill badge-pill-success\" style=\"font-size: 0.68rem;\">+Новий</span>");
            }
        }));
        builder.CloseComponent();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-modal-footer flex-shrink-0");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn btn-secondary px-4");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(6, "disabled", isLoading || isSaving);
        builder.AddMarkupContent(7, "Скасувати");
        builder.CloseElement();

        // The import button exists only once there are parsed rows. Before that, the footer holds
        // just the cancel button.
        if (previewItems != null && previewItems.Any())
        {
            // The count is taken once per render and drives both the disabled state and the number
            // shown on the button.
            int selectedCount = previewItems.Count(i => i.IsSelected);

            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
            // Zero selected rows disables the button. ConfirmImport repeats this check, so a click
            // that gets through still does nothing.
            builder.AddAttribute(11, "disabled", selectedCount == 0 || isLoading || isSaving);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmImport));

            if (isSaving)
            {
                builder.AddMarkupContent(13, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span> ");
                builder.OpenElement(14, "span");
                builder.AddMarkupContent(15, "Збереження ");
                builder.AddContent(16, selectedCount);
                builder.AddMarkupContent(17, " звітів...");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(18, "<i class=\"bi bi-check2-circle fs-6\"></i> <span>Імпортувати обрані</span> ");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "badge-custom-pill font-monospace fw-bold");
                builder.AddAttribute(21, "style", "background: rgba(255, 255, 255, 0.22); color: #ffffff; font-size: 0.74rem; padding: 2px 7px !important;");
                builder.AddContent(22, selectedCount);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // --- Обробники подій ---
    private void ToggleSelectAll(ChangeEventArgs e)
    {
        // A null value counts as unchecked. The new value is written to every row, and the
        // re-render after the event updates the totals and the per-row checkboxes.
        bool value = (bool)(e.Value ?? false);
        if (previewItems != null)
        {
            foreach (var item in previewItems)
            {
                item.IsSelected = value;
            }
        }
    }

    private async Task OnFileSelected(InputFileChangeEventArgs e)
    {
        // Ignores a second file while a parse or a save is in progress. The InputFile is also
        // disabled during loading.
        if (isLoading || isSaving) return;

        isDragOver = false;
        isLoading = true;
        // Clearing the rows and rendering before the await makes the drop zone show the loading
        // spinner instead of an outdated preview.
        previewItems = null;
        StateHasChanged();

        try
        {
            // 20971520 is 20 × 1024 × 1024 bytes. If the file is larger, reading the stream fails,
            // and that exception ends in the catch below as an error toast.
            const long maxFileSize = 20971520; // 20 MB
            // The using declaration disposes the stream when the try block ends, after the parse
            // has finished.
            using var stream = e.File.OpenReadStream(maxFileSize);

            // The result replaces previewItems directly. If it is null or empty, the warning toast
            // appears and the body stays on the drop zone.
            previewItems = await ImportService.ParseZReportsExcelAsync(stream, CompanyId, ExistingReports);

            if (previewItems == null || !previewItems.Any())
            {
                Toast.ShowWarning("Не вдалося розпізнати Z-звіти. Перевірте, чи файл містить коректні колонки.", "Увага");
            }
            else
            {
                Toast.ShowSuccess($"Розпізнано {previewItems.Count} Z-звітів із файлу!", "Успішно");
            }
        }
        catch (Exception ex)
        {
            // Any exception from opening, reading or parsing ends here. previewItems stays null
            // because it was cleared before the parse, so the user can pick another file.
            Toast.ShowError("Помилка обробки файлу: " + ex.Message, "Помилка");
        }
        finally
        {
            // Runs on success and failure alike, so the spinner and the disabled input never stay
            // stuck after a parse.
            isLoading = false;
            StateHasChanged();
        }
    }

    private void ResetFile()
    {
        // ForceCloseAsync clears isSaving before calling this method, so a close that follows a
        // save still resets the view.
        if (isSaving) return;
        previewItems = null;
        isLoading = false;
        isDragOver = false;
    }

    private async Task ConfirmImport()
    {
        // Blocks a second confirmation during a save. A null list means there is nothing to
        // import.
        if (isSaving || previewItems == null) return;

        // ToList takes a snapshot, so the parent gets a fixed list even if selections on the
        // shared rows change later.
        var selectedItems = previewItems.Where(i => i.IsSelected).ToList();
        if (!selectedItems.Any()) return;

        // Rendering before the await shows the saving spinner on the button and disables the other
        // controls while the parent works.
        isSaving = true;
        StateHasChanged();

        try
        {
            // If the parent callback throws, ForceCloseAsync is skipped. The finally block clears
            // isSaving, the modal stays open with its selections, and the exception goes back to
            // the event dispatcher.
            await OnImportConfirmed.InvokeAsync(selectedItems);
            await ForceCloseAsync();
        }
        finally
        {
            // On the success path ForceCloseAsync has already cleared the flag, so this repeat has
            // no effect there. The render that follows reflects the reset state.
            isSaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Shared by the header's close button and the footer's cancel button. Both are also disabled
    /// while loading or saving.
    /// </summary>
    private async Task Close()
    {
        if (isSaving) return;
        await ForceCloseAsync();
    }

    private async Task ForceCloseAsync()
    {
        // ResetFile runs before OnClose so the next open starts at the drop zone. It is a no-op
        // while isSaving is set, so the flag is cleared first when called from ConfirmImport.
        isSaving = false;
        ResetFile();
        // IsOpen is a parameter that the component never writes. Actually hiding the dialog
        // depends on the parent handling OnClose and passing IsOpen back as false.
        await OnClose.InvokeAsync();
    }
}

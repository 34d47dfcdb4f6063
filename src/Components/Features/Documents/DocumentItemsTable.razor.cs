/*
 * Renders an editable table of primary-document line items, with name autocomplete against a
 * nomenclature list, per-row and document-level discounts, and a totals panel, by building the
 * render tree by hand. Every edit changes the row objects or the shared Items list in place, then
 * calls RecalculateAll. RecalculateAll has DocService recompute the row and document amounts on
 * CurrentDoc and raises OnTotalsChanged for the parent. The displayed totals are computed
 * properties read at render time from those amounts. The only UI state the component keeps itself
 * is the loaded unit list and the index of the row whose suggestion menu is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.Documents;
using Nomenclature = ElbeDor.Domain.Nomenclature;

/// <summary>
/// Renders the items editor; the parent owns Items and AvailableNomenclature, and this component
/// adds, removes and changes their entries directly.
/// </summary>
public class DocumentItemsTable : ComponentBase
{
    /// <summary>
    /// The parent's list, edited in place: AddNewRow, RemoveRow and every field handler change it
    /// without copying.
    /// </summary>
    [Parameter] public List<PrimaryDocumentItem> Items { get; set; } = new();
    /// <summary>
    /// Source for autocomplete suggestions; CreateAndSelectNewNomenclature appends newly saved
    /// entries to this same list, so they can be found later.
    /// </summary>
    [Parameter] public List<Nomenclature> AvailableNomenclature { get; set; } = new();
    /// <summary>
    /// Compared against fixed document-type strings to pick the suggestion filter, the default unit
    /// for new rows, and the type of newly created nomenclature.
    /// </summary>
    [Parameter] public string DocType { get; set; } = "Рахунок-фактура";
    /// <summary>
    /// When null, CurrentDoc stands in for it with a document built around Items.
    /// </summary>
    [Parameter] public PrimaryDocument? Doc { get; set; }
    [Parameter] public bool HasVat { get; set; }
    /// <summary>
    /// Raised after every recalculation so the parent can refresh its own view of the totals.
    /// </summary>
    [Parameter] public EventCallback OnTotalsChanged { get; set; }

    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
    [Inject] private UnitOfMeasureService UnitService { get; set; } = default!;
    [Inject] private NomenclatureService NomenclatureService { get; set; } = default!;
    /// <summary>
    /// Performs the actual row and document amount calculation in RecalculateAll; this component
    /// only displays the results.
    /// </summary>
    [Inject] private PrimaryDocumentService DocService { get; set; } = default!;

    /// <summary>
    /// Loaded once in OnInitializedAsync; its symbols are the only options in each row's unit
    /// select.
    /// </summary>
    private List<UnitOfMeasure> activeUnits = new();

    /// <summary>
    /// Index of the row whose suggestion menu is open, or null when none is open; set on focus and
    /// typing, cleared after a selection or a delayed blur.
    /// </summary>
    private int? activeRowIndex = null;

    /// <summary>
    /// When Doc is null, each read creates a new PrimaryDocument that wraps the same Items list and
    /// the HasVat flag.
    /// </summary>
    private PrimaryDocument CurrentDoc => Doc ?? new PrimaryDocument { Items = Items, HasVat = HasVat };

    /// <summary>
    /// Price-list sum before any discount, rounded per row. For example, 3 × 0.335 = 1.005 rounds
    /// away from zero to 1.01 before it is summed.
    /// </summary>
    private decimal GrossSubTotal => Items.Sum(i => Math.Round(i.Quantity * i.Price, 2, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Sum of the per-row discount amounts as filled in by DocService, not recalculated here.
    /// </summary>
    private decimal TotalRowDiscounts => Items.Sum(i => i.DiscountAmount);
    /// <summary>
    /// Sum of the LineTotal values that DocService writes to each row, so it is current only after
    /// RecalculateAll.
    /// </summary>
    private decimal SubTotal => Items.Sum(i => i.LineTotal);
    /// <summary>
    /// Never negative: with a subtotal of 100 and a document discount of 120, the base is 0 rather
    /// than -20.
    /// </summary>
    private decimal TaxableBase => Math.Max(0m, SubTotal - CurrentDoc.DiscountAmount);
    /// <summary>
    /// VAT is a flat 20% of the base, rounded to two places away from zero; for example, a base of
    /// 10.025 gives 2.005, which rounds to 2.01, and it is 0 when HasVat is false.
    /// </summary>
    private decimal VatAmount => HasVat ? Math.Round(TaxableBase * 0.2m, 2, MidpointRounding.AwayFromZero) : 0.00m;
    private decimal TotalAmount => TaxableBase + VatAmount;
    /// <summary>
    /// Controls whether the totals panel shows the gross sum and the row-discount lines.
    /// </summary>
    private bool HasAnyDiscount => TotalRowDiscounts > 0 || CurrentDoc.DiscountAmount > 0;

    /// <summary>
    /// Narrows the suggestion source by document type: services only for acts of completed work,
    /// products only for the two waybill types and inventory acts. If the narrowed list is empty,
    /// it falls back to the full list so the dropdown is never empty because of the filter.
    /// </summary>
    private IEnumerable<Nomenclature> FilteredAvailableNomenclature
    {
        get
        {
            if (DocType == "Акт виконаних робіт")
            {
                var servicesOnly = AvailableNomenclature.Where(n => n.Type == NomenclatureType.Service).ToList();
                return servicesOnly.Any() ? servicesOnly : AvailableNomenclature;
            }
            if (DocType == "Видаткова накладна" || DocType == "Прибуткова накладна" || DocType == "Акт інвентаризації")
            {
                var productsOnly = AvailableNomenclature.Where(n => n.Type == NomenclatureType.Product).ToList();
                return productsOnly.Any() ? productsOnly : AvailableNomenclature;
            }
            return AvailableNomenclature;
        }
    }

    /// <summary>
    /// Loads only active units once, before the first render that can show rows; units added later
    /// don't appear until the component is recreated.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        activeUnits = await UnitService.GetAllAsync(activeOnly: true);
    }

    /// <summary>
    /// Each section is wrapped in its own region so the helper methods can number their frames from
    /// 0 without colliding with each other's sequence numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");

        builder.OpenRegion(1);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(2);
        // An empty list shows a placeholder panel instead of the table, while the header and
        // totals render either way.
        if (Items.Any())
            RenderItemsTable(builder);
        else
            RenderEmptyState(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderTotals(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// Title row with an item-count badge, shown only when rows exist, and the button that appends
    /// a row through AddNewRow.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center mb-3 pb-2 border-bottom flex-wrap gap-2");
        builder.AddAttribute(2, "style", "border-color: var(--card-border) !important;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-items-center gap-2");
        builder.AddMarkupContent(5, "<i class=\"bi bi-cart-check fs-5\" style=\"color: var(--primary-accent, #4285f4);\"></i>");
        builder.AddMarkupContent(6, "<h6 class=\"m-0 fw-semibold\" style=\"color: var(--text-main);\">Перелік позицій документа</h6>");
        if (Items.Any())
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "badge-custom-pill badge-pill-primary");
            builder.AddContent(9, Items.Count);
            builder.AddContent(10, " поз.");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn btn-primary btn-sm d-inline-flex align-items-center gap-1.5 px-3");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewRow));
        builder.AddMarkupContent(15, "<i class=\"bi bi-plus-lg\"></i> <span>Додати рядок</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Static markup with no bindings, so it is emitted as one markup frame.
    /// </summary>
    private static void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"page-state-container p-4 rounded-3 border mb-3 text-center\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\">" +
            "<i class=\"bi bi-cart-x empty-state-icon\"></i>" +
            "<h5 class=\"mt-3 fw-semibold text-main fs-6\">У документі ще немає жодної позиції</h5>" +
            "<p class=\"page-subtitle max-w-sm mx-auto\">Натисніть кнопку «Додати рядок», щоб додати товар чи послугу.</p>" +
            "</div>");
    }

    /// <summary>
    /// Scrollable table of rows. While a suggestion menu is open, the container gets 260px of
    /// bottom padding so the absolutely positioned menu, which is up to 250px high and offset 4px,
    /// fits inside the scroll area on the last rows.
    /// </summary>
    private void RenderItemsTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-scroll-area rounded-3 border mb-3");
        builder.AddAttribute(2, "style",
            "min-height: 220px; max-height: 480px; border-color: var(--card-border) !important; overflow-y: auto; overflow-x: auto; padding-bottom: "
            + (activeRowIndex.HasValue ? "260px" : "0") + "; transition: padding-bottom 0.2s ease;");

        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "custom-table");
        builder.AddMarkupContent(5,
            "<thead><tr>" +
            "<th style=\"width: 44px;\" class=\"text-center ps-3\">№</th>" +
            "<th style=\"min-width: 280px;\">Найменування товару / послуги</th>" +
            "<th style=\"width: 130px;\">Код УКТЗЕД / ДКПП</th>" +
            "<th style=\"width: 95px;\">Од. вим.</th>" +
            "<th style=\"width: 85px;\" class=\"text-center\">К-сть</th>" +
            "<th style=\"width: 115px;\" class=\"text-end\">Ціна (грн)</th>" +
            "<th style=\"width: 120px;\" class=\"text-center\">Знижка</th>" +
            "<th style=\"width: 125px;\" class=\"text-end\">Сума</th>" +
            "<th style=\"width: 44px;\" class=\"text-center pe-3\"></th>" +
            "</tr></thead>");

        builder.OpenElement(6, "tbody");
        // Each row sits in its own region, so RenderItemRow can reuse the same sequence numbers
        // for every row.
        for (var index = 0; index < Items.Count; index++)
        {
            builder.OpenRegion(7);
            RenderItemRow(builder, Items[index], index);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one row. Edits go straight into the row object: name, quantity, price and discount on
    /// every input event, classifier code and unit only on change. Name, quantity, price, discount,
    /// toggle and delete also trigger recalculation; the code and unit binders don't.
    /// </summary>
    private void RenderItemRow(RenderTreeBuilder builder, PrimaryDocumentItem row, int index)
    {
        var isDropdownOpen = activeRowIndex == index;
        // Suggestions are computed on every render of the row, even while its menu is closed.
        var suggestions = GetFilteredSuggestions(row.Name).ToList();

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "style", "position: relative;");

        // Номер рядка
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", "text-center text-muted font-monospace small ps-3");
        builder.AddContent(4, index + 1);
        builder.CloseElement();

        // Найменування з автодоповненням
        builder.OpenElement(5, "td");
        // Raises the name cell above the rows below it while its menu is open, so the menu is not
        // hidden under the later cells.
        builder.AddAttribute(6, "style", "position: relative; z-index: " + (isDropdownOpen ? "1050" : "1") + ";");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "position-relative w-100");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "text");
        // The blue border marks a row linked to a nomenclature entry, i.e. one that has a
        // NomenclatureId.
        builder.AddAttribute(11, "class", "form-control fw-medium " + (row.NomenclatureId.HasValue ? "border-primary" : ""));
        builder.AddAttribute(12, "style", "padding: 6px 10px; font-size: 0.86rem;");
        builder.AddAttribute(13, "value", row.Name);
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnNameInput(row, index, e)));
        builder.AddAttribute(15, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => OpenDropdown(index)));
        // Closing waits in CloseDropdownDelayed, so a suggestion click can still reach its
        // handler.
        builder.AddAttribute(16, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseDropdownDelayed));
        builder.AddAttribute(17, "placeholder", "Введіть назву або оберіть з довідника...");
        builder.CloseElement();
        if (isDropdownOpen)
        {
            builder.OpenRegion(18);
            RenderSuggestions(builder, row, suggestions);
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Код класифікатора
        builder.OpenElement(19, "td");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "class", "form-control font-monospace text-muted");
        builder.AddAttribute(22, "style", "padding: 6px 8px; font-size: 0.82rem;");
        builder.AddAttribute(23, "placeholder", "—");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(row.ClassifierCode));
        // Binder on onchange commits the code when the field loses focus or is changed, and it
        // doesn't trigger recalculation.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, value => row.ClassifierCode = value, row.ClassifierCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Одиниця виміру
        builder.OpenElement(26, "td");
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "class", "form-select");
        builder.AddAttribute(29, "style", "padding: 6px 8px; font-size: 0.82rem;");
        builder.AddAttribute(30, "value", BindConverter.FormatValue(row.Unit));
        // Writes the selected unit symbol into the row without recalculating; the options come
        // only from activeUnits.
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => row.Unit = value, row.Unit));
        builder.SetUpdatesAttributeName("value");
        foreach (var unit in activeUnits)
        {
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", unit.Symbol);
            builder.AddContent(34, unit.Symbol);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Кількість
        builder.OpenElement(35, "td");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "type", "number");
        builder.AddAttribute(38, "step", "0.001");
        builder.AddAttribute(39, "min", "0.001");
        builder.AddAttribute(40, "class", "form-control text-center font-monospace");
        builder.AddAttribute(41, "style", "padding: 6px 6px; font-size: 0.86rem;");
        // Formatted with the invariant culture so the number input always gets a dot decimal
        // separator, whatever the server culture is.
        builder.AddAttribute(42, "value", row.Quantity.ToString(CultureInfo.InvariantCulture));
        // Parses on every keystroke; text that fails to parse leaves the stored quantity
        // unchanged.
        builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnQuantityChanged(row, e)));
        builder.CloseElement();
        builder.CloseElement();

        // Ціна
        builder.OpenElement(44, "td");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "type", "number");
        builder.AddAttribute(47, "step", "0.01");
        builder.AddAttribute(48, "min", "0.00");
        builder.AddAttribute(49, "class", "form-control text-end font-monospace");
        builder.AddAttribute(50, "style", "padding: 6px 8px; font-size: 0.86rem;");
        builder.AddAttribute(51, "value", row.Price.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnPriceChanged(row, e)));
        builder.CloseElement();
        builder.CloseElement();

        // Знижка на рядок
        var isRowFixed = row.DiscountType == DiscountType.FixedAmount;
        builder.OpenElement(53, "td");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "input-group input-group-sm");
        builder.OpenElement(56, "input");
        builder.AddAttribute(57, "type", "number");
        builder.AddAttribute(58, "step", isRowFixed ? "0.01" : "0.5");
        builder.AddAttribute(59, "min", "0");
        // Percent input is capped at 100 in the browser; fixed amounts get no upper limit here.
        builder.AddAttribute(60, "max", isRowFixed ? "" : "100");
        builder.AddAttribute(61, "class", "form-control text-center font-monospace fw-semibold");
        builder.AddAttribute(62, "style", "padding: 4px 2px; font-size: 0.82rem;");
        builder.AddAttribute(63, "placeholder", "0");
        // Shows an empty field, so the placeholder appears, when the active discount value is
        // zero.
        builder.AddAttribute(64, "value", GetRowDiscountDisplayValue(row));
        builder.AddAttribute(65, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnRowDiscountInput(row, e)));
        builder.CloseElement();
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "class", "btn btn-secondary px-1.5 font-monospace fw-bold");
        builder.AddAttribute(69, "style", "font-size: 0.72rem; min-width: 26px;");
        builder.AddAttribute(70, "title", GetDiscountToggleTitle(row.DiscountType));
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRowDiscountType(row)));
        builder.AddContent(72, isRowFixed ? "₴" : "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Сума рядка
        builder.OpenElement(73, "td");
        builder.AddAttribute(74, "class", "text-end font-monospace fw-semibold");
        builder.AddAttribute(75, "style", "color: var(--text-main); font-size: 0.86rem; white-space: nowrap;");
        builder.OpenElement(76, "div");
        // LineTotal and DiscountAmount come from DocService, so they show the state after the last
        // RecalculateAll.
        builder.AddContent(77, row.LineTotal.ToString("N2") + " ₴");
        builder.CloseElement();
        if (row.DiscountAmount > 0)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "text-success small font-monospace mt-0.5");
            builder.AddAttribute(80, "style", "font-size: 0.68rem;");
            builder.AddAttribute(81, "title", "Сума знижки на цю позицію");
            builder.AddContent(82, "-" + row.DiscountAmount.ToString("N2") + " ₴");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Видалення рядка
        builder.OpenElement(83, "td");
        builder.AddAttribute(84, "class", "text-center pe-3");
        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "type", "button");
        builder.AddAttribute(87, "class", "btn-action delete");
        // Removes by object reference, so the handler stays correct after earlier rows are deleted
        // and the indexes shift.
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(row)));
        builder.AddAttribute(89, "title", "Видалити рядок");
        builder.AddMarkupContent(90, "<i class=\"bi bi-trash\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the suggestion menu for one row: a header with the match count and a button per
    /// match, a no-match note when the row has text but nothing matched, and an option to save the
    /// typed name as a new entry.
    /// </summary>
    private void RenderSuggestions(RenderTreeBuilder builder, PrimaryDocumentItem row, List<Nomenclature> suggestions)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "autocomplete-menu shadow-lg p-1");
        builder.AddAttribute(2, "style", "position: absolute; top: calc(100% + 4px); left: 0; width: 100%; min-width: 360px; max-height: 250px; z-index: 1060; border-radius: 8px; background-color: var(--card-bg); border: 1px solid var(--card-border);");

        if (suggestions.Any())
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "px-2.5 py-1 border-bottom mb-1 text-start d-flex justify-content-between align-items-center");
            builder.AddAttribute(5, "style", "border-color: var(--card-border) !important;");
            builder.AddMarkupContent(6, "<span class=\"text-uppercase fw-bold text-secondary font-monospace\" style=\"font-size: 0.68rem; letter-spacing: 0.4px;\">Знайдено в довіднику:</span>");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "badge-custom-pill");
            builder.AddAttribute(9, "style", "font-size: 0.65rem;");
            builder.AddContent(10, suggestions.Count);
            builder.CloseElement();
            builder.CloseElement();

            foreach (var nom in suggestions)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "autocomplete-item align-items-center justify-content-between py-2 px-2.5 text-start w-100 rounded-2");
                // Stopping the default mousedown keeps focus in the name input, so the click lands
                // before any blur closes the menu.
                builder.AddEventPreventDefaultAttribute(14, "onmousedown", true);
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectNomenclature(row, nom)));

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "d-flex flex-column overflow-hidden me-2");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "fw-semibold text-main text-truncate");
                builder.AddAttribute(20, "style", "font-size: 0.86rem; line-height: 1.25;");
                builder.AddContent(21, nom.Name);
                builder.CloseElement();
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "text-secondary small mt-0.5 d-flex align-items-center gap-1.5 flex-wrap");
                builder.AddAttribute(24, "style", "font-size: 0.72rem;");
                if (!string.IsNullOrEmpty(nom.ClassifierCode))
                {
                    builder.OpenElement(25, "span");
                    builder.AddAttribute(26, "class", "font-monospace text-muted");
                    builder.AddContent(27, "Код: " + nom.ClassifierCode);
                    builder.CloseElement();
                }
                // Category is optional, so the category label is shown only when one is loaded.
                if (nom.Category != null)
                {
                    builder.OpenElement(28, "span");
                    builder.AddContent(29, "• 📁 " + nom.Category.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "d-flex align-items-center gap-1.5 flex-shrink-0");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "badge-custom-pill font-monospace");
                builder.AddAttribute(34, "style", "font-size: 0.7rem;");
                builder.AddContent(35, nom.Unit);
                builder.CloseElement();
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "font-monospace fw-bold");
                builder.AddAttribute(38, "style", "color: var(--success, #81c995); font-size: 0.84rem;");
                builder.AddContent(39, nom.BasePrice.ToString("N2") + " ₴");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        else if (!string.IsNullOrWhiteSpace(row.Name))
        {
            builder.AddMarkupContent(40, "<div class=\"p-2 text-center text-muted small\" style=\"font-size: 0.78rem;\">У довіднику немає збігів</div>");
        }

        // The create option is hidden when one of the shown suggestions has exactly the typed
        // name, after trimming and ignoring case, so the same name isn't offered twice.
        if (!string.IsNullOrWhiteSpace(row.Name) &&
            !suggestions.Any(s => s.Name.Equals(row.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "border-top mt-1 pt-1");
            builder.AddAttribute(43, "style", "border-color: var(--card-border) !important;");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "autocomplete-item align-items-center py-1.5 px-2.5 text-start w-100 rounded-2 text-primary");
            builder.AddEventPreventDefaultAttribute(47, "onmousedown", true);
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateAndSelectNewNomenclature(row, row.Name)));
            builder.AddMarkupContent(49, "<i class=\"bi bi-plus-circle me-1.5\"></i> ");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "fw-semibold small");
            builder.AddAttribute(52, "style", "font-size: 0.82rem;");
            builder.AddContent(53, "Додати «" + row.Name + "» до номенклатури");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Totals panel. The document discount input and its toggle work on CurrentDoc the same way the
    /// row discount controls work on a row. Every amount shown is read from the computed properties
    /// at render time.
    /// </summary>
    private void RenderTotals(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row justify-content-end m-0");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-md-7 col-lg-5 p-0");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "p-3 rounded-3 border");
        builder.AddAttribute(6, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

        // Gross and row-discount lines appear only when some discount is in effect; without one
        // they would just repeat the base.
        if (HasAnyDiscount)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "d-flex justify-content-between align-items-center mb-1.5 small text-secondary");
            builder.AddMarkupContent(9, "<span>Сума за прайсом (без знижки):</span>");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "font-monospace fw-medium text-main");
            builder.AddContent(12, GrossSubTotal.ToString("N2") + " ₴");
            builder.CloseElement();
            builder.CloseElement();

            if (TotalRowDiscounts > 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "d-flex justify-content-between align-items-center mb-1.5 small");
                builder.AddAttribute(15, "style", "color: var(--success, #81c995);");
                builder.AddMarkupContent(16, "<span>Знижка по товарах:</span>");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "font-monospace fw-semibold");
                builder.AddContent(19, "-" + TotalRowDiscounts.ToString("N2") + " ₴");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Знижка на документ
        var isDocFixed = CurrentDoc.DiscountType == DiscountType.FixedAmount;
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "py-2 border-top border-bottom my-2 d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddAttribute(22, "style", "border-color: var(--card-border) !important;");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "d-flex align-items-center gap-1.5");
        builder.AddMarkupContent(25, "<span class=\"text-secondary small fw-medium\">Знижка на документ:</span>");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "input-group input-group-sm");
        builder.AddAttribute(28, "style", "width: 125px;");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "number");
        builder.AddAttribute(31, "step", isDocFixed ? "0.01" : "0.5");
        builder.AddAttribute(32, "min", "0");
        builder.AddAttribute(33, "max", isDocFixed ? "" : "100");
        builder.AddAttribute(34, "class", "form-control text-center font-monospace fw-bold");
        builder.AddAttribute(35, "style", "padding: 2px 4px; font-size: 0.82rem;");
        builder.AddAttribute(36, "placeholder", "0");
        builder.AddAttribute(37, "value", GetDocDiscountDisplayValue());
        builder.AddAttribute(38, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDocumentDiscountInput));
        builder.CloseElement();
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "btn btn-secondary px-2 font-monospace fw-bold");
        builder.AddAttribute(42, "style", "font-size: 0.74rem; min-width: 28px;");
        builder.AddAttribute(43, "title", GetDiscountToggleTitle(CurrentDoc.DiscountType));
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDocDiscountType));
        builder.AddContent(45, isDocFixed ? "₴" : "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The displayed document discount is the amount DocService computed, which for percent
        // discounts is derived from the percent.
        var hasDocDiscount = CurrentDoc.DiscountAmount > 0;
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "font-monospace small fw-bold " + (hasDocDiscount ? "text-success" : "text-muted"));
        builder.AddContent(48, hasDocDiscount ? "-" + CurrentDoc.DiscountAmount.ToString("N2") + " ₴" : "0.00 ₴");
        builder.CloseElement();
        builder.CloseElement();

        // База оподаткування
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "d-flex justify-content-between align-items-center mb-1.5 small text-secondary");
        builder.AddMarkupContent(51, "<span>База без ПДВ (зі знижкою):</span>");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "font-monospace fw-medium text-main");
        builder.AddContent(54, TaxableBase.ToString("N2") + " ₴");
        builder.CloseElement();
        builder.CloseElement();

        // The VAT line is omitted when the document is without VAT, and VatAmount is then 0, so
        // the total equals the base.
        if (HasVat)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "d-flex justify-content-between align-items-center mb-1.5 small text-secondary");
            builder.OpenElement(57, "span");
            builder.AddContent(58, TaxConstants.VatBadgeText + ":");
            builder.CloseElement();
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "font-monospace fw-medium");
            builder.AddAttribute(61, "style", "color: var(--primary-accent, #4285f4);");
            builder.AddContent(62, VatAmount.ToString("N2") + " ₴");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Разом до сплати
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "border-top my-2 pt-2 d-flex justify-content-between align-items-center");
        builder.AddAttribute(65, "style", "border-color: var(--card-border) !important;");
        builder.AddMarkupContent(66, "<span class=\"fw-semibold text-main\">Разом до сплати:</span>");
        builder.OpenElement(67, "span");
        builder.AddAttribute(68, "class", "font-monospace fw-bold fs-5");
        builder.AddAttribute(69, "style", "color: var(--success, #81c995);");
        builder.AddContent(70, TotalAmount.ToString("N2") + " ₴");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Tooltip describes the current mode and says a click switches to the other one.
    /// </summary>
    private static string GetDiscountToggleTitle(DiscountType discountType) =>
        discountType == DiscountType.FixedAmount
            ? "Знижка у гривнях (₴). Натисніть для зміни на %"
            : "Знижка у відсотках (%). Натисніть для зміни на ₴";

    /// <summary>
    /// Appends a row with quantity 1, zero price and a zero percent discount. The default unit is
    /// the service unit for acts of completed work and the piece unit otherwise. It then
    /// recalculates so the totals include the new row.
    /// </summary>
    private void AddNewRow()
    {
        var defaultUnit = DocType == "Акт виконаних робіт" ? "послуга" : "шт";
        Items.Add(new PrimaryDocumentItem
        {
            Quantity = 1m,
            Price = 0.00m,
            DiscountType = DiscountType.Percentage,
            DiscountPercent = 0m,
            DiscountAmount = 0m,
            LineTotal = 0.00m,
            Unit = defaultUnit
        });
        RecalculateAll();
    }

    /// <summary>
    /// List.Remove drops the first item equal to the given row and returns false without error if
    /// none is found; totals are recalculated either way.
    /// </summary>
    private void RemoveRow(PrimaryDocumentItem item)
    {
        Items.Remove(item);
        RecalculateAll();
    }

    private void OpenDropdown(int index) => activeRowIndex = index;

    /// <summary>
    /// The existing delay pairs with the mousedown prevent-default on menu items. When the awaited
    /// task finishes, Blazor re-renders and the menu disappears.
    /// </summary>
    private async Task CloseDropdownDelayed()
    {
        // Невелика затримка, щоб обробник кліку по елементу dropdown-у встиг спрацювати
        await Task.Delay(200);
        activeRowIndex = null;
    }

    /// <summary>
    /// Only the name changes here, with null becoming an empty string; the index is set again so
    /// typing keeps this row's menu open.
    /// </summary>
    private void OnNameInput(PrimaryDocumentItem row, int index, ChangeEventArgs e)
    {
        row.Name = e.Value?.ToString() ?? "";
        activeRowIndex = index;
    }

    /// <summary>
    /// Returns at most 8 matches. A blank query gives the first 8 of the filtered list. Otherwise
    /// the trimmed, lower-cased query is matched as a substring of the lower-cased name or article,
    /// or of the classifier code as stored; for example, " Болт " becomes "болт".
    /// </summary>
    private IEnumerable<Nomenclature> GetFilteredSuggestions(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return FilteredAvailableNomenclature.Take(8); // Показуємо перші 8 позицій, якщо поле пусте

        var q = query.Trim().ToLowerInvariant();
        return FilteredAvailableNomenclature
            .Where(n =>
                n.Name.ToLowerInvariant().Contains(q) ||
                (!string.IsNullOrEmpty(n.Article) && n.Article.ToLowerInvariant().Contains(q)) ||
                (!string.IsNullOrEmpty(n.ClassifierCode) && n.ClassifierCode.Contains(q)))
            .Take(8);
    }

    /// <summary>
    /// Copies name, unit and classifier code from the entry; a blank unit becomes the piece unit
    /// and a null code becomes an empty string. Then it recalculates and closes the menu.
    /// </summary>
    private void SelectNomenclature(PrimaryDocumentItem row, Nomenclature nom)
    {
        row.NomenclatureId = nom.Id;
        row.Name = nom.Name;
        row.Unit = string.IsNullOrWhiteSpace(nom.Unit) ? "шт" : nom.Unit;
        row.ClassifierCode = nom.ClassifierCode ?? "";

        // Розрахунок ціни з/без ПДВ
        if (nom.HasVat && !HasVat)
        {
            row.Price = Math.Round(nom.BasePrice / TaxConstants.VatFactor, 2, MidpointRounding.AwayFromZero);
        }
        else
        {
            row.Price = nom.BasePrice;
        }

        RecalculateAll();
        activeRowIndex = null;
    }

    /// <summary>
    /// Builds a nomenclature entry from the row's current values, saves it, adds it to the local
    /// list and links the row to it. If saving throws, an error toast shows the message and the row
    /// stays unlinked.
    /// </summary>
    private async Task CreateAndSelectNewNomenclature(PrimaryDocumentItem row, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;

        // A missing or non-positive current company id leaves CompanyId null.
        var companyId = CompanyContext.CurrentCompanyId ?? 0;
        var newNom = new Nomenclature
        {
            CompanyId = companyId > 0 ? companyId : null,
            Name = name.Trim(),
            Type = DocType == "Акт виконаних робіт" ? NomenclatureType.Service : NomenclatureType.Product,
            Unit = row.Unit ?? (DocType == "Акт виконаних робіт" ? "послуга" : "шт"),
            BasePrice = row.Price,
            ClassifierCode = row.ClassifierCode,
            HasVat = HasVat,
            CreatedAt = DateTime.UtcNow
        };

        try
        {
            await NomenclatureService.SaveAsync(newNom);
            
            // Додаємо в локальний список доступної номенклатури, щоб наступного разу знайшовся
            if (!AvailableNomenclature.Any(n => n.Id == newNom.Id))
            {
                AvailableNomenclature.Add(newNom);
            }

            // The new entry's HasVat matches the document, so SelectNomenclature keeps the row's
            // price unchanged.
            SelectNomenclature(row, newNom);
            Toast.ShowSuccess($"Позицію «{newNom.Name}» збережено в довідник номенклатури!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження номенклатури: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// A comma is replaced by a dot before the invariant parse, so "1,5" becomes 1.5. An empty or
    /// partial value that fails to parse leaves the old quantity in place and skips recalculation.
    /// </summary>
    private void OnQuantityChanged(PrimaryDocumentItem row, ChangeEventArgs e)
    {
        if (decimal.TryParse(e.Value?.ToString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
        {
            row.Quantity = val;
            RecalculateAll();
        }
    }

    /// <summary>
    /// Same parsing as quantity: text that fails to parse is ignored and the stored price is kept.
    /// </summary>
    private void OnPriceChanged(PrimaryDocumentItem row, ChangeEventArgs e)
    {
        if (decimal.TryParse(e.Value?.ToString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
        {
            row.Price = val;
            RecalculateAll();
        }
    }

    /// <summary>
    /// Shows the amount or the percent, depending on the row's mode, in invariant format; zero
    /// shows as empty.
    /// </summary>
    private string GetRowDiscountDisplayValue(PrimaryDocumentItem row)
    {
        if (row.DiscountType == DiscountType.FixedAmount)
            return row.DiscountAmount > 0 ? row.DiscountAmount.ToString(CultureInfo.InvariantCulture) : "";
        return row.DiscountPercent > 0 ? row.DiscountPercent.ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// Only the mode flips; the stored amount and percent stay, and recalculation decides which one
    /// applies.
    /// </summary>
    private void ToggleRowDiscountType(PrimaryDocumentItem row)
    {
        row.DiscountType = row.DiscountType == DiscountType.FixedAmount ? DiscountType.Percentage : DiscountType.FixedAmount;
        RecalculateAll();
    }

    /// <summary>
    /// The TryParse result is ignored: text that fails to parse gives 0, so clearing the field
    /// removes the discount. Fixed amounts below 0 become 0, and percents are clamped to 0–100, so
    /// "150" becomes 100 and "-5" becomes 0.
    /// </summary>
    private void OnRowDiscountInput(PrimaryDocumentItem row, ChangeEventArgs e)
    {
        var cleaned = e.Value?.ToString()?.Replace(',', '.');
        decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val);

        if (row.DiscountType == DiscountType.FixedAmount)
            row.DiscountAmount = Math.Max(0m, val);
        else
            row.DiscountPercent = Math.Clamp(val, 0m, 100m);
            
        RecalculateAll();
    }

    /// <summary>
    /// Document-level counterpart of GetRowDiscountDisplayValue, reading from CurrentDoc.
    /// </summary>
    private string GetDocDiscountDisplayValue()
    {
        if (CurrentDoc.DiscountType == DiscountType.FixedAmount)
            return CurrentDoc.DiscountAmount > 0 ? CurrentDoc.DiscountAmount.ToString(CultureInfo.InvariantCulture) : "";
        return CurrentDoc.DiscountPercent > 0 ? CurrentDoc.DiscountPercent.ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// Flips the document discount mode on CurrentDoc and recalculates; the values stored for both
    /// modes stay as they are.
    /// </summary>
    private void ToggleDocDiscountType()
    {
        CurrentDoc.DiscountType = CurrentDoc.DiscountType == DiscountType.FixedAmount ? DiscountType.Percentage : DiscountType.FixedAmount;
        RecalculateAll();
    }

    /// <summary>
    /// Same rules as the row discount: text that fails to parse gives 0, fixed amounts are floored
    /// at 0 and percents are clamped to 0–100.
    /// </summary>
    private void OnDocumentDiscountInput(ChangeEventArgs e)
    {
        var cleaned = e.Value?.ToString()?.Replace(',', '.');
        decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val);

        if (CurrentDoc.DiscountType == DiscountType.FixedAmount)
            CurrentDoc.DiscountAmount = Math.Max(0m, val);
        else
            CurrentDoc.DiscountPercent = Math.Clamp(val, 0m, 100m);
            
        RecalculateAll();
    }

    /// <summary>
    /// Single recalculation path used by every edit. DocService updates the amounts on CurrentDoc
    /// and its rows in place. The parent callback is started but not awaited, so this method
    /// returns before the parent's handler finishes.
    /// </summary>
    private void RecalculateAll()
    {
        DocService.CalculateTotals(CurrentDoc);
        OnTotalsChanged.InvokeAsync();
    }
}

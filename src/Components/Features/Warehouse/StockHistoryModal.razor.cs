/*
 * Shows a modal with the stock movement history of one nomenclature item within one company. When
 * parameters arrive while the modal is open and both ids are positive, the history is fetched from
 * StockService into a list that the render methods read. The isLoading and loadError fields decide
 * which body state is drawn. The body totals incoming and outgoing quantities and the resulting
 * balance, then lists each movement with its date, type badge, source document or comment,
 * quantity and costs. The modal's own close action and the footer button both go through
 * CloseModal, which empties the list and notifies the parent.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Warehouse;

/// <summary>
/// Модальне вікно перегляду історії окремого товару (картка руху / карточка матеріалу).
/// </summary>
public class StockHistoryModal : ComponentBase
{
    [Inject] private StockService StockService { get; set; } = null!;

    /// <summary>
    /// This component never writes IsOpen; the parent must set it to false in response to OnClose
    /// for the modal to actually close.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }

    [Parameter] public int CompanyId { get; set; }
    [Parameter] public int NomenclatureId { get; set; }
    
    [Parameter] public string NomenclatureName { get; set; } = string.Empty;

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Rows are kept in the order the service returns them, since the table does not re-sort. The
    /// summary cards are recomputed from this list on every render.
    /// </summary>
    private List<StockMovement> movements = new();
    private bool isLoading = false;
    private string loadError = string.Empty;

    /// <summary>
    /// Runs every time the parent supplies parameters, not only on the first open, so each parent
    /// re-render while open triggers a new fetch. A zero or negative CompanyId or NomenclatureId
    /// skips loading and leaves the previous list and error untouched.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (IsOpen && CompanyId > 0 && NomenclatureId > 0)
        {
            await LoadHistoryAsync();
        }
    }

    private async Task LoadHistoryAsync()
    {
        // Set before the await so that, when the service call yields, the framework's intermediate
        // render shows the spinner.
        isLoading = true;
        loadError = string.Empty;
        try
        {
            var result = await StockService.GetStockHistoryAsync(CompanyId, NomenclatureId);
            // A null result is treated as an empty history, so RenderBody shows the empty state
            // instead of failing on a null list.
            movements = result ?? new List<StockMovement>();
        }
        catch (Exception)
        {
            // В разі помилки список не змінюється
            loadError = "Не вдалося завантажити історію руху товару.";
        }
        finally
        {
            // Always reset, even after an exception, so the spinner cannot stay on screen. After a
            // failure an error message is shown instead of the previously loaded rows.
            isLoading = false;
        }
    }

    /// <summary>
    /// Maps a movement type to its Ukrainian label. Any value not listed falls back to a generic
    /// warehouse-operation label.
    /// </summary>
    private string GetOperationTitle(StockMovementType type)
    {
        return type switch
        {
            StockMovementType.InitialBalance => "Початковий залишок",
            StockMovementType.GoodsReceipt => "Прихід (Накладна)",
            StockMovementType.GoodsIssue => "Видаток (Продаж)",
            StockMovementType.Surplus => "Надлишок (+)",
            StockMovementType.WriteOff => "Списання (-)",
            StockMovementType.TransferIn => "Переміщення (прихід)",
            StockMovementType.TransferOut => "Переміщення (розхід)",
            _ => "Складська операція"
        };
    }

    /// <summary>
    /// Only five types get a colour modifier. TransferIn, TransferOut and any unlisted value return
    /// an empty string, leaving the pill with just its base class from RenderBody.
    /// </summary>
    private string GetBadgeClass(StockMovementType type)
    {
        return type switch
        {
            StockMovementType.InitialBalance => "badge-pill-info",
            StockMovementType.GoodsReceipt => "badge-pill-success",
            StockMovementType.GoodsIssue => "badge-pill-danger",
            StockMovementType.Surplus => "badge-pill-primary",
            StockMovementType.WriteOff => "badge-pill-warning",
            _ => ""
        };
    }

    /// <summary>
    /// Clears the list in place before notifying the parent. isLoading and loadError are left as
    /// they are; the next open refetches through OnParametersSetAsync anyway.
    /// </summary>
    private async Task CloseModal()
    {
        movements.Clear();
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Everything is wrapped in AppModal, with the body and footer passed as render fragments. The
    /// sequence numbers given to the builder identify each call site for the renderer's diff, so
    /// when editing they must stay fixed per call and not be reused for different content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty or whitespace-only name falls back to a generic product word. For example, a
        // name of "" gives "Картка руху: Товар".
        var title = "Картка руху: " + (string.IsNullOrWhiteSpace(NomenclatureName) ? "Товар" : NomenclatureName);

        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Icon", "bi-clock-history");
        builder.AddComponentParameter(4, "IconColorClass", "text-primary");
        builder.AddComponentParameter(5, "MaxWidth", "980px");
        // The callback is created with this component as receiver, so the component re-renders
        // after CloseModal completes.
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, CloseModal));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(113, "FooterContent", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        // The states are checked in priority order: loading, then error, then empty, then data.
        // Each early return means only one of them is drawn.
        if (isLoading)
        {
            builder.AddMarkupContent(8,
                "<div class=\"page-state-container py-5\">" +
                "<div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>" +
                "<div class=\"text-muted fw-medium small\">Завантаження історії руху товару...</div></div>");
            return;
        }

        if (!string.IsNullOrEmpty(loadError))
        {
            // The error text goes in through AddContent, so it is HTML-encoded, unlike the fixed
            // markup strings.
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "alert alert-danger");
            builder.AddContent(121, loadError);
            builder.CloseElement();
            return;
        }

        if (!movements.Any())
        {
            builder.AddMarkupContent(9,
                "<div class=\"page-state-container border rounded-3\" style=\"background-color: var(--card-bg); border-color: var(--card-border) !important; padding: 40px 16px;\">" +
                "<i class=\"bi bi-journal-x empty-state-icon\"></i>" +
                "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Історія руху порожня</h5>" +
                "<p class=\"page-subtitle max-w-sm mx-auto\">По цьому товару ще немає проведених операцій приходу, реалізації чи коригування.</p></div>");
            return;
        }

        // Worked example: quantities +10, -3, +2 and 0 give incomingTotal 12 from 2 operations,
        // outgoingTotal -3 from 1 operation, and balance 9. A zero quantity counts in neither card
        // but still appears as a table row.
        var incomingTotal = movements.Where(m => m.Quantity > 0).Sum(m => m.Quantity);
        var incomingCount = movements.Count(m => m.Quantity > 0);
        var outgoingTotal = movements.Where(m => m.Quantity < 0).Sum(m => m.Quantity);
        var outgoingCount = movements.Count(m => m.Quantity < 0);
        var balance = movements.Sum(m => m.Quantity);

        // Підсумкові картки
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "row g-3 mb-3");

        // Надходження
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-md-4");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "p-3 rounded-3 border h-100");
        builder.AddAttribute(16, "style", "background-color: var(--success-subtle); border-color: rgba(52, 168, 83, 0.3) !important;");
        builder.AddMarkupContent(17,
            "<div class=\"small fw-semibold text-uppercase font-monospace mb-1\" style=\"color: var(--success, #34a853); font-size: 0.74rem; letter-spacing: 0.4px;\">" +
            "<i class=\"bi bi-arrow-down-left-circle-fill me-1\"></i>Всього надійшло (+)</div>");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "font-monospace fw-bold fs-5 mt-1");
        builder.AddAttribute(20, "style", "color: var(--success, #34a853);");
        // Incoming totals get an explicit literal plus sign in front of the number.
        builder.AddMarkupContent(21, "+");
        // N3 formats with group separators and three decimals according to the current culture.
        // For example, 1234.5 under en-US gives 1,234.500.
        builder.AddContent(22, incomingTotal.ToString("N3"));
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "text-secondary small mt-0.5");
        builder.AddAttribute(26, "style", "font-size: 0.76rem;");
        builder.AddContent(27, incomingCount);
        builder.AddMarkupContent(28, " операцій оприбуткування");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Вибуття
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "col-md-4");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "p-3 rounded-3 border h-100");
        builder.AddAttribute(34, "style", "background-color: var(--danger-subtle); border-color: rgba(234, 67, 53, 0.3) !important;");
        builder.AddMarkupContent(35,
            "<div class=\"small fw-semibold text-uppercase font-monospace mb-1\" style=\"color: var(--danger, #ea4335); font-size: 0.74rem; letter-spacing: 0.4px;\">" +
            "<i class=\"bi bi-arrow-up-right-circle-fill me-1\"></i>Всього вибуло (-)</div>");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "font-monospace fw-bold fs-5 mt-1");
        builder.AddAttribute(38, "style", "color: var(--danger, #ea4335);");
        // outgoingTotal is zero or negative, so its minus sign comes from number formatting rather
        // than from a literal.
        builder.AddContent(39, outgoingTotal.ToString("N3"));
        builder.CloseElement();
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "text-secondary small mt-0.5");
        builder.AddAttribute(43, "style", "font-size: 0.76rem;");
        builder.AddContent(44, outgoingCount);
        builder.AddMarkupContent(45, " операцій списання / реалізації");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Поточний залишок
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "col-md-4");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "p-3 rounded-3 border h-100");
        builder.AddAttribute(51, "style", "background-color: var(--primary-subtle); border-color: rgba(66, 133, 244, 0.3) !important;");
        builder.AddMarkupContent(52,
            "<div class=\"small fw-semibold text-uppercase font-monospace mb-1\" style=\"color: var(--primary-accent, #4285f4); font-size: 0.74rem; letter-spacing: 0.4px;\">" +
            "<i class=\"bi bi-box-seam-fill me-1\"></i>Поточний залишок</div>");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "font-monospace fw-bold fs-5 mt-1");
        builder.AddAttribute(55, "style", "color: var(--primary-accent, #4285f4);");
        // The balance is derived only from the loaded movements, not read from a separately stored
        // stock figure.
        builder.AddContent(56, balance.ToString("N3"));
        builder.CloseElement();
        builder.AddMarkupContent(58,
            "<div class=\"text-secondary small mt-0.5\" style=\"font-size: 0.76rem;\">Актуальна наявність на складі</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Таблиця руху
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "page-table-card border");
        // Height is capped so that a long history scrolls inside the table area instead of
        // stretching the modal.
        builder.AddAttribute(61, "style", "max-height: 420px; min-height: 220px;");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "table-scroll-area");
        builder.OpenElement(64, "table");
        builder.AddAttribute(65, "class", "custom-table");
        builder.AddMarkupContent(66,
            "<thead><tr>" +
            "<th style=\"width: 110px;\" class=\"ps-3\">Дата</th>" +
            "<th style=\"width: 170px;\">Тип операції</th>" +
            "<th style=\"min-width: 220px;\">Підстава / Документ</th>" +
            "<th style=\"width: 120px;\" class=\"text-end\">Кількість</th>" +
            "<th style=\"width: 120px;\" class=\"text-end\">Собівартість</th>" +
            "<th style=\"width: 130px;\" class=\"text-end pe-3\">Сума</th>" +
            "</tr></thead>");
        builder.OpenElement(67, "tbody");

        foreach (var movement in movements)
        {
            // A zero quantity is not counted as incoming, so its row is drawn red with no sign.
            var isIncoming = movement.Quantity > 0;

            builder.OpenElement(68, "tr");

            builder.OpenElement(69, "td");
            builder.AddAttribute(70, "class", "font-monospace text-secondary ps-3");
            builder.AddAttribute(71, "style", "font-size: 0.82rem;");
            builder.AddContent(72, movement.MovementDate.ToString("dd.MM.yyyy"));
            builder.CloseElement();

            builder.OpenElement(74, "td");
            builder.OpenElement(75, "span");
            // The space keeps the base class separate from the modifier. With an empty modifier,
            // the attribute simply ends in a trailing space.
            builder.AddAttribute(76, "class", "badge-custom-pill " + GetBadgeClass(movement.MovementType));
            builder.AddContent(77, GetOperationTitle(movement.MovementType));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(79, "td");
            // A row linked to a document shows its type and number. The full text is also put in
            // the title attribute because the block is truncated at 280px. Otherwise the movement
            // comment is shown, or a manual-adjustment label when the comment is null or empty.
            if (movement.PrimaryDocument != null)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "fw-medium text-main text-truncate");
                builder.AddAttribute(82, "style", "max-width: 280px;");
                builder.AddAttribute(83, "title", movement.PrimaryDocument.DocType + " №" + movement.PrimaryDocument.DocNumber);
                builder.AddMarkupContent(84, "<i class=\"bi bi-file-earmark-text text-secondary me-1\"></i>");
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "doc-number");
                builder.AddContent(87, movement.PrimaryDocument.DocType);
                builder.AddMarkupContent(88, " №");
                builder.AddContent(89, movement.PrimaryDocument.DocNumber);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "text-secondary small");
                builder.AddContent(92, string.IsNullOrEmpty(movement.Comment) ? "Ручне коригування залишку" : movement.Comment);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(94, "td");
            builder.AddAttribute(95, "class", "text-end font-monospace fw-bold");
            builder.AddAttribute(96, "style", "font-size: 0.85rem;");
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "style", "color: " + (isIncoming ? "var(--success, #34a853)" : "var(--danger, #ea4335)") + ";");
            builder.AddContent(99, isIncoming ? "+" : "");
            builder.AddContent(100, movement.Quantity.ToString("N3"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "class", "text-end font-monospace text-secondary");
            builder.AddAttribute(104, "style", "font-size: 0.82rem;");
            // N2 gives two decimals for money, and the hryvnia sign is appended as markup after
            // the number.
            builder.AddContent(105, movement.UnitCost.ToString("N2"));
            builder.AddMarkupContent(106, " ₴");
            builder.CloseElement();

            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "class", "text-end font-monospace fw-semibold pe-3 text-main");
            builder.AddAttribute(110, "style", "font-size: 0.85rem;");
            // TotalCost is shown as stored on the movement; it is not recomputed here from
            // quantity times unit cost.
            builder.AddContent(111, movement.TotalCost.ToString("N2"));
            builder.AddMarkupContent(112, " ₴");
            builder.CloseElement();

            builder.CloseElement();
        }

        // These four closes end tbody, the table, the scroll area and the table card, in that
        // order. A mismatched count here would break the render tree.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "type", "button");
        builder.AddAttribute(116, "class", "btn btn-secondary px-4");
        // This button uses the same CloseModal as the AppModal OnClose parameter, so closing from
        // the footer and from the modal itself behave identically.
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddMarkupContent(118, "Закрити");
        builder.CloseElement();
    }
}

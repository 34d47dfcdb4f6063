/*
 * Renders a list of bank transactions as a sortable, paged grid written directly into the render
 * tree, or as an empty-state panel when the list is empty. Selection, category changes and row
 * actions are not applied here. Each is sent to the parent through an event callback. The checkbox
 * handlers first change the SelectedIds set that the parent supplied, then send that same set
 * back. ShowDeleted switches the whole table between the normal view and the trash view. The
 * normal view has an editable category dropdown and a move-to-trash button. The trash view shows
 * the category as read-only text and offers restore and permanent-delete buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Components.Common;
using ElbeDor.Helpers;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.BankStatements;

public class BankTransactionTable : ComponentBase
{
    [Parameter] public List<BankTransaction> Transactions { get; set; } = new();
    [Parameter] public List<CashFlowCategory> Categories { get; set; } = new();
    [Parameter] public string SearchQuery { get; set; } = "";
    [Parameter] public bool ShowDeleted { get; set; } = false;
    [Parameter] public EventCallback<HashSet<int>> OnSelectionChanged { get; set; }
    /// <summary>
    /// The handlers below change this set in place with Add, Remove and Clear. Because it is a
    /// reference type, these changes apply to the same object the parent passed in, before
    /// OnSelectionChanged is raised.
    /// </summary>
    [Parameter] public HashSet<int> SelectedIds { get; set; } = new();
    /// <summary>
    /// Carries the transaction id and the chosen category id. Choosing the placeholder option sends
    /// a category id of 0, because its option value "0" parses to 0.
    /// </summary>
    [Parameter] public EventCallback<(int txId, int catId)> OnCategoryUpdated { get; set; }
    
    [Parameter] public EventCallback<int> OnDelete { get; set; }
    [Parameter] public EventCallback<int> OnRestore { get; set; }
    [Parameter] public EventCallback<int> OnHardDelete { get; set; }

    /// <summary>
    /// Drives the header checkbox. The Any() guard is needed because All() returns true on an empty
    /// sequence, which would show the box as checked with no rows. Extra ids in SelectedIds that
    /// match no current row do not affect the result.
    /// </summary>
    private bool IsAllSelected => Transactions.Any() && Transactions.All(t => SelectedIds.Contains(t.Id));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The grid is only built when there is at least one row; otherwise the empty-state panel
        // is rendered in its place.
        if (!Transactions.Any())
        {
            RenderEmptyState(builder);
            return;
        }

        // Sequence numbers are fixed literals per call site, and Blazor's diffing relies on that.
        // The empty-state path uses 0–14 and the grid path continues from 15 up through the column
        // lambdas. Do not compute these numbers, and do not reuse one for a different call site.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "page-table-card flex-grow-1 overflow-hidden");
        builder.AddAttribute(17, "style", "display: flex; flex-direction: column;");
        builder.OpenComponent<AppDataGrid<BankTransaction>>(18);
        builder.AddComponentParameter(19, "DataSource", (IEnumerable<BankTransaction>)Transactions);
        builder.AddComponentParameter(20, "AllowSorting", true);
        builder.AddComponentParameter(21, "AllowPaging", true);
        builder.AddComponentParameter(22, "PageSize", 25);
        // Columns appear in the grid in the order these helpers are called.
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(columns =>
        {
            RenderSelectColumn(columns);
            RenderDateColumn(columns);
            RenderDirectionColumn(columns);
            RenderAmountColumn(columns);
            RenderCounterpartyColumn(columns);
            RenderPurposeColumn(columns);
            RenderCategoryColumn(columns);
            RenderActionsColumn(columns);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        // The trash view has its own wording and ignores the search query. In the normal view, a
        // blank query means there are no transactions at all; a non-blank one means the query
        // matched nothing.
        bool noSearch = string.IsNullOrWhiteSpace(SearchQuery);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-table-card d-flex align-items-center justify-content-center flex-grow-1 p-5");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-state-container p-0 text-center");

        builder.OpenElement(4, "i");
        // Shows a trash icon in the trash view and a receipt icon otherwise.
        builder.AddAttribute(5, "class", "bi " + (ShowDeleted ? "bi-trash3" : "bi-receipt-cutoff") + " empty-state-icon");
        builder.AddAttribute(6, "style", "font-size: 2.5rem; color: var(--text-muted);");
        builder.CloseElement();

        builder.OpenElement(8, "h5");
        builder.AddAttribute(9, "class", "mt-3 fw-semibold text-main fs-6");
        builder.AddContent(10, ShowDeleted
            ? "Корзина виписок порожня"
            : noSearch ? "Банківських операцій не знайдено" : "Нічого не знайдено");
        builder.CloseElement();

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "page-subtitle max-w-sm mx-auto");
        builder.AddContent(14, ShowDeleted
            ? "Тут зберігатимуться видалені виписки. Їх можна буде відновити або видалити назавжди."
            : noSearch
                ? "Завантажте файл виписки з банку або виконайте онлайн-синхронізацію через API."
                : $"За запитом «{SearchQuery}» операцій не знайдено.");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSelectColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(24);
        builder.AddComponentParameter(25, "Width", "44px");
        builder.AddComponentParameter(26, "MinWidth", "44px");
        builder.AddComponentParameter(27, "TextAlign", TextAlign.Center);
        builder.AddComponentParameter(28, "AllowSorting", false);
        // The header checkbox reflects IsAllSelected. Toggling it selects or clears every row
        // through ToggleSelectAll.
        builder.AddAttribute(29, "HeaderTemplate", (RenderFragment<object>)(context => header =>
        {
            header.OpenElement(30, "input");
            header.AddAttribute(31, "type", "checkbox");
            header.AddAttribute(32, "class", "form-check-input m-0");
            header.AddAttribute(33, "style", "cursor: pointer;");
            header.AddAttribute(34, "checked", IsAllSelected);
            header.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
            header.CloseElement();
        }));
        builder.AddAttribute(36, "Template", (RenderFragment<object>)(context => cell =>
        {
            // The grid passes each row item as object, so it is cast back to BankTransaction.
            // Every cell template below does the same.
            var tx = context as BankTransaction;
            bool isSelected = SelectedIds.Contains(tx.Id);
            cell.OpenElement(37, "input");
            cell.AddAttribute(38, "type", "checkbox");
            cell.AddAttribute(39, "class", "form-check-input m-0");
            cell.AddAttribute(40, "style", "cursor: pointer;");
            cell.AddAttribute(41, "checked", isSelected);
            // The lambda captures this row's id, so each checkbox toggles only its own
            // transaction.
            cell.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSelectItem(tx.Id, e)));
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderDateColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(44);
        // Field gives the grid a property to sort on, while the Template controls what is
        // displayed.
        builder.AddComponentParameter(45, "Field", nameof(BankTransaction.TransactionDate));
        builder.AddComponentParameter(46, "HeaderText", "Дата / Рахунок");
        builder.AddComponentParameter(47, "Width", "130px");
        builder.AddComponentParameter(48, "MinWidth", "120");
        builder.AddComponentParameter(49, "TextAlign", TextAlign.Left);
        builder.AddAttribute(50, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            cell.OpenElement(51, "div");
            cell.AddAttribute(52, "class", "font-monospace text-secondary");
            cell.AddAttribute(53, "style", "font-size: 0.84rem;");
            // The date is printed as day.month.year, for example 05.03.2024, whatever the current
            // culture.
            cell.AddContent(54, tx.TransactionDate.ToString("dd.MM.yyyy"));
            cell.CloseElement();

            // The account badge appears only when the transaction has a BankAccount; otherwise the
            // cell shows just the date.
            if (tx.BankAccount != null)
            {
                cell.OpenElement(55, "div");
                cell.AddAttribute(56, "class", "mt-0.5");
                // The tooltip shows the full bank name and IBAN, while the badge shows only the
                // shortened title from GetAccountShortTitle.
                cell.AddAttribute(57, "title", $"{tx.BankAccount.BankName} ({tx.BankAccount.Iban})");
                cell.OpenElement(58, "span");
                cell.AddAttribute(59, "class", "badge-custom-pill font-monospace");
                cell.AddAttribute(60, "style", "font-size: 0.66rem; padding: 1px 5px !important; background-color: var(--control-bg);");
                cell.OpenElement(61, "i");
                cell.AddAttribute(62, "class", "bi " + GetBankIconClass(tx.BankAccount) + " me-1");
                cell.CloseElement();
                cell.AddContent(63, GetAccountShortTitle(tx.BankAccount));
                cell.CloseElement();
                cell.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderDirectionColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(65);
        builder.AddComponentParameter(66, "Field", nameof(BankTransaction.Direction));
        builder.AddComponentParameter(67, "HeaderText", "Тип");
        builder.AddComponentParameter(68, "Width", "105px");
        builder.AddComponentParameter(69, "MinWidth", "95");
        builder.AddComponentParameter(70, "TextAlign", TextAlign.Center);
        builder.AddAttribute(71, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            // Only Income counts as incoming; any other direction gets the red badge and the
            // outgoing arrow.
            bool isIncome = tx.Direction == TransactionDirection.Income;
            cell.OpenElement(72, "span");
            cell.AddAttribute(73, "class", "badge-custom-pill " + (isIncome ? "badge-pill-success" : "badge-pill-danger"));
            cell.AddAttribute(74, "style", "font-size: 0.68rem;");
            cell.OpenElement(75, "i");
            cell.AddAttribute(76, "class", "bi " + (isIncome ? "bi-arrow-down-left" : "bi-arrow-up-right") + " me-1");
            cell.CloseElement();
            cell.AddContent(77, tx.Direction.ToDisplayName());
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderAmountColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(79);
        builder.AddComponentParameter(80, "Field", nameof(BankTransaction.Amount));
        builder.AddComponentParameter(81, "HeaderText", "Сума");
        builder.AddComponentParameter(82, "Width", "145px");
        builder.AddComponentParameter(83, "MinWidth", "135");
        builder.AddComponentParameter(84, "TextAlign", TextAlign.Right);
        builder.AddAttribute(85, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            bool isIncome = tx.Direction == TransactionDirection.Income;
            cell.OpenElement(86, "div");
            cell.AddAttribute(87, "class", "font-monospace fw-bold user-select-text");
            // The CSS variables carry fallback colours, so the text is still green or red when the
            // theme variables are not defined.
            cell.AddAttribute(88, "style", "color: " + (isIncome ? "var(--success, #81c995)" : "var(--danger, #f28b82)") + "; font-size: 0.88rem; white-space: nowrap;");
            // The sign comes from Direction, not from the sign of Amount. For example, an outgoing
            // Amount of 1500 renders as "-", then 1500 formatted as N2 (culture-dependent grouping
            // and decimals), then " ₴".
            cell.AddContent(89, isIncome ? "+" : "-");
            cell.AddContent(90, tx.Amount.ToString("N2"));
            cell.AddMarkupContent(91, " ₴");
            cell.CloseElement();

            // The fee line appears only for a positive FeeAmount. It shows the fee and GrossAmount
            // as stored, with a tooltip saying the full gross sum goes into the book income.
            if (tx.FeeAmount > 0)
            {
                cell.OpenElement(92, "div");
                cell.AddAttribute(93, "class", "font-monospace small mt-0.5");
                cell.AddAttribute(94, "style", "font-size: 0.68rem; color: var(--warning, #fbbc04);");
                cell.AddAttribute(95, "title", "Утримана комісія банку/еквайрингу. У дохід Книги ФОП іде повна сума.");
                cell.AddMarkupContent(96, "+");
                cell.AddContent(97, tx.FeeAmount.ToString("N2"));
                cell.AddMarkupContent(98, " ком. (Дохід: ");
                cell.AddContent(99, tx.GrossAmount.ToString("N2"));
                cell.AddMarkupContent(100, " ₴)");
                cell.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderCounterpartyColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(102);
        // The field is a string literal for the raw CounterpartyName property. Sorting therefore
        // uses the imported name, even when the cell displays the linked Counterparty's name
        // instead.
        builder.AddComponentParameter(103, "Field", "CounterpartyName");
        builder.AddComponentParameter(104, "HeaderText", "Контрагент");
        builder.AddComponentParameter(105, "MinWidth", "190");
        builder.AddComponentParameter(106, "TextAlign", TextAlign.Left);
        builder.AddAttribute(107, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            // Uses the linked Counterparty's name when it is non-blank, otherwise the raw imported
            // name. If both are blank, the next line shows a dash.
            string name = string.IsNullOrWhiteSpace(tx.Counterparty?.Name) ? tx.CounterpartyName : tx.Counterparty.Name;
            string shownName = string.IsNullOrWhiteSpace(name) ? "—" : name;
            cell.OpenElement(108, "div");
            cell.AddAttribute(109, "class", "fw-semibold text-main text-truncate");
            cell.AddAttribute(110, "style", "line-height: 1.35;");
            cell.AddAttribute(111, "title", shownName);
            cell.AddContent(112, shownName);
            cell.CloseElement();

            if (!string.IsNullOrEmpty(tx.CounterpartyTaxId))
            {
                cell.OpenElement(113, "div");
                cell.AddAttribute(114, "class", "tax-id-code text-muted mt-0.5");
                cell.AddAttribute(115, "style", "font-size: 0.74rem;");
                // A tax id exactly 8 characters long gets the first label; any other length gets
                // the second.
                cell.AddContent(116, tx.CounterpartyTaxId.Length == 8 ? "ЄДРПОУ" : "РНОКПП");
                cell.AddContent(117, ": ");
                cell.AddContent(118, tx.CounterpartyTaxId);
                cell.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderPurposeColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(120);
        builder.AddComponentParameter(121, "Field", nameof(BankTransaction.Purpose));
        builder.AddComponentParameter(122, "HeaderText", "Призначення платежу");
        builder.AddComponentParameter(123, "MinWidth", "220");
        builder.AddComponentParameter(124, "TextAlign", TextAlign.Left);
        builder.AddAttribute(125, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            cell.OpenElement(126, "div");
            cell.AddAttribute(127, "class", "text-secondary small text-truncate user-select-text");
            cell.AddAttribute(128, "style", "line-height: 1.35; font-size: 0.82rem;");
            cell.AddAttribute(129, "title", tx.Purpose);
            // The purpose text is truncated by CSS; the title attribute keeps the full text
            // available on hover.
            cell.AddContent(130, tx.Purpose);
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderCategoryColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(132);
        // This column has no Field, so it is not bound to a property. Sorting is also switched off
        // explicitly.
        builder.AddComponentParameter(133, "HeaderText", "Стаття руху коштів");
        builder.AddComponentParameter(134, "Width", "230px");
        builder.AddComponentParameter(135, "MinWidth", "200");
        builder.AddComponentParameter(136, "TextAlign", TextAlign.Left);
        builder.AddComponentParameter(137, "AllowSorting", false);
        builder.AddAttribute(138, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            // Computed before the ShowDeleted check but used only by the dropdown; the trash view
            // ignores it.
            var categories = GetFilteredCategories(tx.Direction, tx.CashFlowCategoryId);

            // In the trash view the category cannot be edited, so only its name is shown, or a
            // dash when none is linked.
            if (ShowDeleted)
            {
                cell.OpenElement(139, "span");
                cell.AddAttribute(140, "class", "text-muted small");
                cell.AddContent(141, tx.CashFlowCategory?.Name ?? "—");
                cell.CloseElement();
                return;
            }

            cell.OpenElement(142, "select");
            // An unset or zero category id fails the > 0 test and gets the warning border, which
            // marks rows still needing a category.
            cell.AddAttribute(143, "class", "form-select form-select-sm fw-medium " + (tx.CashFlowCategoryId > 0 ? "" : "border-warning"));
            cell.AddAttribute(144, "style", "font-size: 0.82rem; padding: 4px 8px; height: 32px;");
            // The select's value is set to the current category id, so the matching option appears
            // selected. When the id is 0, the placeholder option matches.
            cell.AddAttribute(145, "value", tx.CashFlowCategoryId);
            cell.AddAttribute(146, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnCategoryChange(tx.Id, e)));

            // The placeholder option always comes first, so a transaction with no category still
            // has a visible choice in the list.
            cell.OpenElement(147, "option");
            cell.AddAttribute(148, "value", "0");
            cell.AddMarkupContent(149, "⚠\uFE0F -- Оберіть статтю --");
            cell.CloseElement();

            // The same sequence numbers repeat on each loop pass, which Blazor allows for elements
            // emitted inside a loop.
            foreach (var category in categories)
            {
                cell.OpenElement(150, "option");
                cell.AddAttribute(151, "value", category.Id);
                cell.AddContent(152, category.Name);
                cell.CloseElement();
            }

            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderActionsColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(154);
        builder.AddComponentParameter(155, "HeaderText", "Дії");
        builder.AddComponentParameter(156, "Width", "85px");
        builder.AddComponentParameter(157, "MinWidth", "80px");
        builder.AddComponentParameter(158, "TextAlign", TextAlign.Right);
        builder.AddComponentParameter(159, "AllowSorting", false);
        builder.AddAttribute(160, "Template", (RenderFragment<object>)(context => cell =>
        {
            var tx = context as BankTransaction;
            cell.OpenElement(161, "div");
            cell.AddAttribute(162, "class", "actions-group justify-content-end");

            // The normal view offers only soft delete. The trash view offers restore and hard
            // delete. Every button just raises its callback with the row id.
            if (!ShowDeleted)
            {
                cell.OpenElement(163, "button");
                cell.AddAttribute(164, "type", "button");
                cell.AddAttribute(165, "class", "btn-action delete");
                cell.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(tx.Id)));
                cell.AddAttribute(167, "title", "Перемістити в корзину");
                cell.AddMarkupContent(168, "<i class=\"bi bi-trash\"></i>");
                cell.CloseElement();
            }
            else
            {
                cell.OpenElement(169, "button");
                cell.AddAttribute(170, "type", "button");
                cell.AddAttribute(171, "class", "btn-action restore");
                cell.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRestore.InvokeAsync(tx.Id)));
                cell.AddAttribute(173, "title", "Відновити з корзини");
                cell.AddMarkupContent(174, "<i class=\"bi bi-arrow-counterclockwise\"></i>");
                cell.CloseElement();
                cell.AddMarkupContent(175, " ");
                cell.OpenElement(176, "button");
                cell.AddAttribute(177, "type", "button");
                cell.AddAttribute(178, "class", "btn-action delete-hard");
                cell.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnHardDelete.InvokeAsync(tx.Id)));
                cell.AddAttribute(180, "title", "Видалити остаточно");
                cell.AddMarkupContent(181, "<i class=\"bi bi-x-circle\"></i>");
                cell.CloseElement();
            }

            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    private async Task ToggleSelectAll(ChangeEventArgs e)
    {
        // Non-boolean values are treated as unchecked, so an unexpected payload clears the
        // selection instead of selecting everything.
        bool isChecked = e.Value is bool b ? b : false;
        if (isChecked)
        {
            // Adds only the ids of the rows currently in Transactions; the HashSet ignores ids
            // that are already present.
            foreach (var t in Transactions) SelectedIds.Add(t.Id);
        }
        else
        {
            // Clear removes every id, including ids that were selected but are not in the current
            // Transactions list.
            SelectedIds.Clear();
        }
        // Sends the same set instance the component just changed, not a copy.
        await OnSelectionChanged.InvokeAsync(SelectedIds);
    }

    private async Task ToggleSelectItem(int id, ChangeEventArgs e)
    {
        bool isChecked = e.Value is bool b ? b : false;
        if (isChecked)
        {
            SelectedIds.Add(id);
        }
        else
        {
            // Removing an id that is not in the set does nothing.
            SelectedIds.Remove(id);
        }
        await OnSelectionChanged.InvokeAsync(SelectedIds);
    }

    private string GetBankIconClass(BankAccount acc)
    {
        // Synced account types get their own icon and colour; every other sync type falls back to
        // the generic card icon.
        return acc.BankSyncType switch
        {
            BankSyncType.Monobank => "bi-lightning-charge-fill text-warning",
            BankSyncType.PrivatBank => "bi-bank text-success",
            _ => "bi-credit-card-2-front text-primary"
        };
    }

    private string GetAccountShortTitle(BankAccount acc)
    {
        // A blank bank name becomes "IBAN". The checks below then replace known name fragments
        // with short labels, and the first match wins. For example, a name containing "mono" with
        // an IBAN ending in 5678 gives "Mono ••5678".
        string name = !string.IsNullOrWhiteSpace(acc.BankName) ? acc.BankName : "IBAN";
        if (name.Contains("Приват", StringComparison.OrdinalIgnoreCase)) name = "Приват";
        else if (name.Contains("Універсал", StringComparison.OrdinalIgnoreCase) || name.Contains("mono", StringComparison.OrdinalIgnoreCase)) name = "Mono";
        else if (name.Contains("Сенс", StringComparison.OrdinalIgnoreCase) || name.Contains("Sense", StringComparison.OrdinalIgnoreCase)) name = "Sense";
        
        // An IBAN shorter than 4 characters gives an empty suffix, so the title ends with just
        // "••".
        string last4 = acc.Iban.Length >= 4 ? acc.Iban[^4..] : "";
        return $"{name} ••{last4}";
    }

    private IEnumerable<CashFlowCategory> GetFilteredCategories(TransactionDirection direction, int? currentCategoryId)
    {
        // Keeps categories whose Type matches the transaction's direction, plus the currently
        // assigned category even if its type differs. For example, an outgoing transaction already
        // linked to income category 7 still lists category 7, so the select can show its current
        // value.
        return Categories.Where(c => c.Type == direction || (currentCategoryId.HasValue && c.Id == currentCategoryId.Value));
    }

    private async Task OnCategoryChange(int txId, ChangeEventArgs e)
    {
        // If the selected value does not parse as an integer, nothing is sent. A parsed 0, from
        // the placeholder option, is still sent upward.
        if (int.TryParse(e.Value?.ToString(), out int newCatId))
        {
            await OnCategoryUpdated.InvokeAsync((txId, newCatId));
        }
    }
}

/*
 * Shows counterparties in a sortable grid where each column draws its cells with its own template.
 * BuildRenderTree passes Counterparties to AppDataGrid and gives it BuildColumns as child content.
 * BuildColumns declares six GridColumns, and each template method gets the row as an untyped
 * context that it casts to Counterparty. The row buttons change no data themselves: they raise
 * OnEdit, OnDelete or OnRestore with that row's counterparty. ShowArchived is read at render time
 * to choose which pair of buttons the actions column shows.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.Counterparties;

public class CounterpartyTable : ComponentBase
{
    /// <summary>
    /// When true, ActionsTemplate renders restore and hard-delete buttons instead of edit and
    /// delete.
    /// </summary>
    [Parameter] public bool ShowArchived { get; set; }

    [Parameter] public EventCallback<Counterparty> OnEdit { get; set; }
    /// <summary>
    /// Raised both by the delete button on active rows and by the hard-delete button on archived
    /// rows, so a handler has to tell the two cases apart itself, for example by ShowArchived.
    /// </summary>
    [Parameter] public EventCallback<Counterparty> OnDelete { get; set; }
    [Parameter] public EventCallback<Counterparty> OnRestore { get; set; }

    /// <summary>
    /// Defaults to an empty sequence, so the grid still gets a non-null source when the parent
    /// binds nothing.
    /// </summary>
    [Parameter] public IEnumerable<Counterparty> Counterparties { get; set; } = Enumerable.Empty<Counterparty>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor's diff matches frames by these sequence numbers, so each call site keeps a fixed
        // literal that stays the same from one render to the next.
        builder.OpenComponent<AppDataGrid<Counterparty>>(0);
        builder.AddComponentParameter(1, "DataSource", Counterparties);
        builder.AddComponentParameter(2, "AllowSorting", true);
        // The grid renders this fragment to collect its column definitions, so the columns exist
        // only as children of AppDataGrid.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Field links sorting to the Name property, while Template decides what each cell shows.
        // Width 100% lets this column take the leftover space but never go below 200.
        builder.OpenComponent<GridColumn>(4);
        builder.AddComponentParameter(5, "Field", "Name");
        builder.AddComponentParameter(6, "HeaderText", "Тип / Назва");
        builder.AddComponentParameter(7, "Width", "100%");
        builder.AddComponentParameter(8, "MinWidth", "200");
        builder.AddAttribute(9, "Template", (RenderFragment<object>)NameTemplate);
        builder.CloseComponent();

        // The columns' numbers start at 4, 20, 29, 39, 50 and 61, leaving gaps that the matching
        // template methods use, such as 10–18 for NameTemplate.
        builder.OpenComponent<GridColumn>(20);
        builder.AddComponentParameter(21, "Field", "TaxId");
        builder.AddComponentParameter(22, "HeaderText", "ЄДРПОУ / ІПН");
        builder.AddComponentParameter(23, "Width", "110px");
        builder.AddAttribute(24, "Template", (RenderFragment<object>)TaxIdTemplate);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(29);
        builder.AddComponentParameter(30, "Field", "Role");
        builder.AddComponentParameter(31, "HeaderText", "Роль");
        builder.AddComponentParameter(32, "Width", "105px");
        builder.AddComponentParameter(33, "TextAlign", TextAlign.Justify);
        builder.AddAttribute(34, "Template", (RenderFragment<object>)RoleTemplate);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(39);
        builder.AddComponentParameter(40, "Field", "TaxSystem");
        builder.AddComponentParameter(41, "HeaderText", "Система оподаткування");
        builder.AddComponentParameter(42, "Width", "200px");
        builder.AddAttribute(43, "Template", (RenderFragment<object>)TaxSystemTemplate);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(50);
        builder.AddComponentParameter(51, "Field", "HasVat");
        builder.AddComponentParameter(52, "HeaderText", "ПДВ");
        builder.AddComponentParameter(53, "Width", "100px");
        builder.AddComponentParameter(54, "TextAlign", TextAlign.Justify);
        builder.AddAttribute(55, "Template", (RenderFragment<object>)VatTemplate);
        builder.CloseComponent();

        // This column has no Field, so it is bound to no property, and AllowSorting false keeps
        // its header from sorting.
        builder.OpenComponent<GridColumn>(61);
        builder.AddComponentParameter(62, "HeaderText", "Дії");
        builder.AddComponentParameter(63, "Width", "105px");
        builder.AddComponentParameter(64, "MinWidth", "105px");
        builder.AddComponentParameter(65, "TextAlign", TextAlign.Center);
        builder.AddComponentParameter(66, "AllowSorting", false);
        builder.AddAttribute(67, "Template", (RenderFragment<object>)ActionsTemplate);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a closure that the grid runs for each row. The context is the row object, and the
    /// cast with as turns it into a Counterparty.
    /// </summary>
    private RenderFragment NameTemplate(object context) => builder =>
    {
        var counterparty = context as Counterparty;
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "fw-semibold text-main");
        builder.AddAttribute(12, "style", "line-height: 1.35;");
        builder.AddAttribute(13, "title", counterparty.Name);
        builder.AddContent(14, counterparty.Name);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "table-title-sub mt-1");
        // Type is turned into its display text with ToDisplayName and shown under the name as a
        // subtitle.
        builder.AddContent(18, counterparty.Type.ToDisplayName());
        builder.CloseElement();
    };

    private RenderFragment TaxIdTemplate(object context) => builder =>
    {
        var counterparty = context as Counterparty;
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "tax-id-code");
        // A null or empty TaxId shows a dash, so the cell is never blank.
        builder.AddContent(27, string.IsNullOrEmpty(counterparty.TaxId) ? "—" : counterparty.TaxId);
        builder.CloseElement();
    };

    private RenderFragment RoleTemplate(object context) => builder =>
    {
        var counterparty = context as Counterparty;
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "badge-custom-pill");
        builder.AddContent(37, counterparty.Role.ToDisplayName());
        builder.CloseElement();
    };

    private RenderFragment TaxSystemTemplate(object context) => builder =>
    {
        var counterparty = context as Counterparty;
        // TaxSystem is nullable. A value goes through TaxSystemHelper.GetDisplayName, while null
        // shows a fixed label in place of the lookup.
        string taxSystem = counterparty.TaxSystem.HasValue
            ? TaxSystemHelper.GetDisplayName(counterparty.TaxSystem.Value)
            : "Неплатник (Фізособа)";
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "badge-custom-pill");
        // Lets long tax system names wrap inside the pill, and the title shows the same text on
        // hover.
        builder.AddAttribute(46, "style", "white-space: normal; line-height: 1.25; text-align: left;");
        builder.AddAttribute(47, "title", taxSystem);
        builder.AddContent(48, taxSystem);
        builder.CloseElement();
    };

    private RenderFragment VatTemplate(object context) => builder =>
    {
        // Exactly one span comes out: HasVat true builds the badge with TaxConstants.VatBadgeText,
        // and the return skips the fixed-markup badge below.
        if ((context as Counterparty).HasVat)
        {
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "badge-custom-vat vat-yes");
            builder.AddContent(58, TaxConstants.VatBadgeText);
            builder.CloseElement();
            return;
        }
        // Raw markup built from a constant string; the vat-no class marks it apart from the
        // vat-yes badge above.
        builder.AddMarkupContent(59, "<span class=\"badge-custom-vat vat-no\">Без ПДВ</span>");
    };

    private RenderFragment ActionsTemplate(object context) => builder =>
    {
        var counterparty = context as Counterparty;
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "actions-group justify-content-end pe-1");
        // With ShowArchived false a row gets edit and delete buttons. With true it gets restore
        // and hard delete, and hard delete still raises OnDelete.
        if (!ShowArchived)
        {
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "btn-action edit");
            builder.AddAttribute(73, "title", "Редагувати контрагента");
            // Create with this as receiver makes Blazor rerender this component after the handler
            // finishes. The lambda captures the counterparty of this row, so every row's button
            // reports its own record.
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(counterparty)));
            builder.AddMarkupContent(75, "<i class=\"bi bi-pencil-square\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n                    ");
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "type", "button");
            builder.AddAttribute(79, "class", "btn-action delete");
            builder.AddAttribute(80, "title", "Видалити або перенести в архів");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(counterparty)));
            builder.AddMarkupContent(82, "<i class=\"bi bi-trash\"></i>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "class", "btn-action restore");
            builder.AddAttribute(86, "title", "Відновити з архіву");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRestore.InvokeAsync(counterparty)));
            builder.AddMarkupContent(88, "<i class=\"bi bi-arrow-counterclockwise\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n                    ");
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            builder.AddAttribute(92, "class", "btn-action delete-hard");
            builder.AddAttribute(93, "title", "Видалити остаточно");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(counterparty)));
            builder.AddMarkupContent(95, "<i class=\"bi bi-x-circle\"></i>");
            builder.CloseElement();
        }
        // Closes the div opened at the start of the template, in both branches.
        builder.CloseElement();
    };
}

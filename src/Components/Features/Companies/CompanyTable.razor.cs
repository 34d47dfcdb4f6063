/*
 * Shows a list of companies in a sortable data grid with five data columns and one action column.
 * The parent supplies the rows through Companies and decides, through ShowArchived, whether the
 * action column offers edit and delete or restore and permanent delete. Button clicks are
 * forwarded to the parent's OnEdit, OnDelete and OnRestore callbacks. The component keeps no state
 * of its own. All markup is built by hand in BuildRenderTree, with one GridColumn component per
 * column inside the grid's ChildContent.
 */
namespace ElbeDor.Components.Features.Companies;

using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;
using System.Collections.Generic;
using System.Linq;

public class CompanyTable : ComponentBase
{
    /// <summary>
    /// Whitespace-only markup emitted after each column except the last, so the text between the
    /// column components in the render tree stays the same on every render.
    /// </summary>
    private const string ColumnSpacing = "\r\n\r\n    \r\n    ";

    [Parameter]
    public bool ShowArchived { get; set; }

    [Parameter]
    public EventCallback<int> OnEdit { get; set; }

    [Parameter]
    public EventCallback<Company> OnDelete { get; set; }

    [Parameter]
    public EventCallback<Company> OnRestore { get; set; }

    /// <summary>
    /// Defaults to an empty sequence, so the grid's DataSource receives an empty sequence rather
    /// than null when the parent never sets this parameter.
    /// </summary>
    [Parameter]
    public IEnumerable<Company> Companies { get; set; } = Enumerable.Empty<Company>();

    /// <summary>
    /// Sequence numbers are fixed literals tied to each position in the code. Blazor's diff uses
    /// them to match old and new frames between renders, so reordering or reusing a number would
    /// make it patch the wrong elements. The two ShowArchived branches use separate ranges, 75–87
    /// and 88–100, so switching modes replaces the buttons instead of patching them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppDataGrid<Company>>(0);
        builder.AddComponentParameter(1, "DataSource", Companies);
        builder.AddComponentParameter(2, "AllowSorting", true);
        // ChildContent holds only column definitions. The grid reads the GridColumn components
        // declared here to build its header and rows, in the order they are opened.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(columns =>
        {
            // Company type
            columns.OpenComponent<GridColumn>(4);
            // Field names the bound Company property by string. The grid uses it for sorting, and
            // a rename of the property needs the same change here.
            columns.AddComponentParameter(5, "Field", "CompanyType");
            columns.AddComponentParameter(6, "HeaderText", "Тип");
            columns.AddComponentParameter(7, "Width", "100px");
            columns.AddComponentParameter(8, "MinWidth", "90");
            columns.AddComponentParameter(9, "TextAlign", TextAlign.Justify);
            columns.AddAttribute(10, "Template", (RenderFragment<object>)(context => cell =>
            {
                var company = context as Company;
                // Only the Fop value gets the primary pill style. Every other CompanyType value,
                // including any added later, falls to the info style.
                bool isFop = company.CompanyType == CompanyType.Fop;
                cell.OpenElement(11, "span");
                cell.AddAttribute(12, "class", "badge-custom-pill " + (isFop ? "badge-pill-primary" : "badge-pill-info"));
                cell.AddAttribute(13, "style", "font-size: 0.72rem; padding: 2px 8px !important;");
                cell.AddContent(14, company.CompanyType.ToDisplayName());
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(15, ColumnSpacing);

            // Name
            columns.OpenComponent<GridColumn>(16);
            columns.AddComponentParameter(17, "Field", "Name");
            columns.AddComponentParameter(18, "HeaderText", "Назва / ПІБ");
            columns.AddComponentParameter(19, "MinWidth", "240");
            columns.AddAttribute(20, "Template", (RenderFragment<object>)(context => cell =>
            {
                var company = context as Company;
                cell.OpenElement(21, "div");
                cell.AddAttribute(22, "class", "fw-semibold text-main text-truncate");
                cell.AddAttribute(23, "style", "line-height: 1.35;");
                // The same DisplayTitle goes into the tooltip and the text. The text-truncate
                // class may cut the visible text short, and the title attribute still shows it in
                // full on hover.
                cell.AddAttribute(24, "title", company.DisplayTitle);
                cell.AddContent(25, company.DisplayTitle);
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(26, ColumnSpacing);

            // Tax id
            columns.OpenComponent<GridColumn>(27);
            columns.AddComponentParameter(28, "Field", "TaxId");
            columns.AddComponentParameter(29, "HeaderText", "Код (ЄДРПОУ)");
            columns.AddComponentParameter(30, "Width", "110px");
            columns.AddComponentParameter(31, "MinWidth", "120");
            columns.AddAttribute(32, "Template", (RenderFragment<object>)(context => cell =>
            {
                var company = context as Company;
                cell.OpenElement(33, "span");
                cell.AddAttribute(34, "class", "tax-id-code font-monospace");
                // Null and empty strings both show a dash. A whitespace-only TaxId is not empty,
                // so it is shown as is.
                cell.AddContent(35, string.IsNullOrEmpty(company.TaxId) ? "—" : company.TaxId);
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(36, ColumnSpacing);

            // Employees
            columns.OpenComponent<GridColumn>(37);
            columns.AddComponentParameter(38, "Field", "ActiveEmployeesCount");
            columns.AddComponentParameter(39, "HeaderText", "Працівники");
            columns.AddComponentParameter(40, "Width", "135px");
            columns.AddComponentParameter(41, "MinWidth", "120");
            columns.AddComponentParameter(42, "TextAlign", TextAlign.Justify);
            columns.AddAttribute(43, "Template", (RenderFragment<object>)(context => cell =>
            {
                var company = context as Company;
                // A count of 3 takes this branch and renders the people icon followed by "Є (3)".
                // Zero or any negative value skips it and gets the static badge below.
                if (company.ActiveEmployeesCount > 0)
                {
                    cell.OpenElement(44, "span");
                    cell.AddAttribute(45, "class", "badge-custom-pill badge-pill-success d-inline-flex align-items-center gap-1");
                    cell.AddAttribute(46, "title", "Працює найманих працівників: " + company.ActiveEmployeesCount.ToString());
                    cell.AddMarkupContent(47, "<i class=\"bi bi-people-fill\"></i>\r\n                    ");
                    cell.OpenElement(48, "span");
                    cell.AddMarkupContent(49, "Є (");
                    cell.AddContent(50, company.ActiveEmployeesCount);
                    cell.AddContent(51, ")");
                    cell.CloseElement();
                    cell.CloseElement();
                    // Ends the fragment here so the static zero-count badge below is not emitted
                    // as well.
                    return;
                }

                // A single static markup block, because this badge has no per-row data apart from
                // the branch condition.
                cell.AddMarkupContent(52, "<span class=\"badge-custom-pill d-inline-flex align-items-center gap-1 text-secondary\" style=\"background-color: var(--control-bg); font-size: 0.72rem;\" title=\"Без найманих працівників\"><i class=\"bi bi-person-x opacity-75\"></i>\r\n                    <span>Немає</span></span>");
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(53, ColumnSpacing);

            // Tax system
            columns.OpenComponent<GridColumn>(54);
            columns.AddComponentParameter(55, "Field", "TaxSystem");
            columns.AddComponentParameter(56, "HeaderText", "Система оподаткування");
            columns.AddComponentParameter(57, "Width", "240px");
            columns.AddComponentParameter(58, "MinWidth", "190");
            columns.AddAttribute(59, "Template", (RenderFragment<object>)(context => cell =>
            {
                var company = context as Company;
                cell.OpenElement(60, "span");
                cell.AddAttribute(61, "class", "badge-custom-pill");
                cell.AddAttribute(62, "style", "white-space: normal; line-height: 1.25; text-align: left;");
                // The helper is called twice per cell, once for the tooltip and once for the
                // visible text, so both show the same name for the row's TaxSystem.
                cell.AddAttribute(63, "title", TaxSystemHelper.GetDisplayName(company.TaxSystem));
                cell.AddContent(64, TaxSystemHelper.GetDisplayName(company.TaxSystem));
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(65, ColumnSpacing);

            // Actions
            columns.OpenComponent<GridColumn>(66);
            // This column has no Field, so it binds no property. Sorting is switched off here even
            // though the grid itself allows sorting.
            columns.AddComponentParameter(67, "HeaderText", "Дії");
            columns.AddComponentParameter(68, "Width", "85px");
            columns.AddComponentParameter(69, "MinWidth", "80");
            columns.AddComponentParameter(70, "TextAlign", TextAlign.Center);
            columns.AddComponentParameter(71, "AllowSorting", false);
            columns.AddAttribute(72, "Template", (RenderFragment<object>)(context => cell =>
            {
                // Each row's company is captured by the click lambdas below, so every button
                // raises its callback with that row's data.
                var comp = context as Company;
                cell.OpenElement(73, "div");
                cell.AddAttribute(74, "class", "actions-group justify-content-end");
                // ShowArchived is read while the cells render, so changing the parameter changes
                // the buttons on the next render without changing any rows.
                if (!ShowArchived)
                {
                    cell.OpenElement(75, "button");
                    cell.AddAttribute(76, "type", "button");
                    cell.AddAttribute(77, "class", "btn-action edit");
                    cell.AddAttribute(78, "title", "Редагувати підприємство");
                    // Edit passes only the company's Id, while delete and restore pass the whole
                    // Company object. A handler for OnEdit therefore has to look the company up
                    // again. The receiver is this component, so Blazor re-renders it after the
                    // callback finishes.
                    cell.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(comp.Id)));
                    cell.AddMarkupContent(80, "<i class=\"bi bi-pencil-square\"></i>");
                    cell.CloseElement();
                    cell.AddMarkupContent(81, "\r\n                    ");
                    cell.OpenElement(82, "button");
                    cell.AddAttribute(83, "type", "button");
                    cell.AddAttribute(84, "class", "btn-action delete");
                    cell.AddAttribute(85, "title", "Видалити або перенести в архів");
                    // Both the archive-mode and normal-mode delete buttons raise the same OnDelete
                    // with the same company. The call carries no flag for which button was
                    // pressed, so the handler has to tell the two cases apart by other means.
                    cell.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(comp)));
                    cell.AddMarkupContent(87, "<i class=\"bi bi-trash\"></i>");
                    cell.CloseElement();
                }
                else
                {
                    cell.OpenElement(88, "button");
                    cell.AddAttribute(89, "type", "button");
                    cell.AddAttribute(90, "class", "btn-action restore");
                    cell.AddAttribute(91, "title", "Відновити з архіву");
                    cell.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRestore.InvokeAsync(comp)));
                    cell.AddMarkupContent(93, "<i class=\"bi bi-arrow-counterclockwise\"></i>");
                    cell.CloseElement();
                    cell.AddMarkupContent(94, "\r\n                    ");
                    cell.OpenElement(95, "button");
                    cell.AddAttribute(96, "type", "button");
                    cell.AddAttribute(97, "class", "btn-action delete-hard");
                    cell.AddAttribute(98, "title", "Видалити остаточно");
                    // This button only appears when ShowArchived is true. It has its own class and
                    // icon, but it invokes the same callback as the delete button above.
                    cell.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(comp)));
                    cell.AddMarkupContent(100, "<i class=\"bi bi-x-circle\"></i>");
                    cell.CloseElement();
                }
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        // Closes the grid component opened at sequence 0. All column frames above are nested
        // inside its ChildContent fragment.
        builder.CloseComponent();
    }
}

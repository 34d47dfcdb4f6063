/*
 * Renders an employee table where rows can be selected, or a fixed empty-state card when the
 * Employees list has no items. The selection is held in the SelectedEmployeeIds set supplied by
 * the parent. Each row checkbox changes that same set in place through ToggleSelect, the header
 * checkbox does so through ToggleSelectAll, and both then pass the set back through
 * OnSelectionChanged. Row highlighting and checkbox states are read from the set on each render,
 * so the table shows whatever the parent holds after it re-renders. Missing values show as a dash.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Components.Features.HrReports;

public class HrEmployeeSelectTable : ComponentBase
{
    /// <summary>
    /// The integer passed with each builder call is a sequence number tied to its place in this
    /// method, not to the data. Blazor's diffing matches frames by it, so the loop body reuses the
    /// same numbers on every iteration, and the numbers must stay stable when this method is
    /// edited.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // With no employees, the whole table, including the header checkbox, is skipped and only
        // the static notice is emitted. Its text says no employees were found and suggests adding
        // them on the company card or choosing another company.
        if (!Employees.Any())
        {
            __builder.AddMarkupContent(0, "<div class=\"page-table-card\"><div class=\"page-state-container\"><i class=\"bi bi-people empty-state-icon\"></i>\r\n            <h5 class=\"mt-3 fw-semibold text-main fs-6\">Працівників не знайдено</h5>\r\n            <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                Додайте працівників у картку підприємства або оберіть іншу компанію для відображення списку.\r\n            </p></div></div>");
            return;
        }

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "page-table-card");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "table-scroll-area");
        __builder.OpenElement(5, "table");
        __builder.AddAttribute(6, "class", "custom-table");
        __builder.OpenElement(7, "thead");
        __builder.OpenElement(8, "tr");
            __builder.OpenElement(9, "th");
            __builder.AddAttribute(10, "style", "width: 44px;");
            __builder.AddAttribute(11, "class", "text-center ps-3 col-fixed");
            __builder.OpenElement(12, "input");
            __builder.AddAttribute(13, "type", "checkbox");
            __builder.AddAttribute(14, "class", "form-check-input");
            __builder.AddAttribute(15, "style", "cursor: pointer;");
            // The header box is ticked only when every listed employee's id is in the set. For
            // example, employees 1, 2, 3 with selection {1, 2} leave it clear. Ids in the set that
            // belong to no listed employee do not affect it.
            __builder.AddAttribute(16, "checked", Employees.Any() && Employees.All(e => SelectedEmployeeIds.Contains(e.Id)));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(17, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>(ToggleSelectAll)));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\r\n                        ");
            __builder.AddMarkupContent(19, "<th class=\"ps-2\">Працівник (ПІБ)</th>\r\n                        ");
            __builder.AddMarkupContent(20, "<th>РНОКПП</th>\r\n                        ");
            __builder.AddMarkupContent(21, "<th>Посада</th>\r\n                        ");
            __builder.AddMarkupContent(22, "<th class=\"text-end pe-3\">Дата прийняття</th>");
            __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\r\n                ");
        __builder.OpenElement(24, "tbody");
        // Rows follow the order of the Employees list as given; nothing here sorts or filters it.
        foreach (var emp in Employees)
        {
            var isSelected = SelectedEmployeeIds.Contains(emp.Id);

            __builder.OpenElement(25, "tr");
            // Selected rows get a tinted background from a CSS variable; unselected rows get an
            // empty style value.
            __builder.AddAttribute(26, "style", isSelected ? "background-color: var(--primary-subtle);" : "");
                __builder.OpenElement(27, "td");
                __builder.AddAttribute(28, "class", "text-center ps-3 col-fixed");
                __builder.OpenElement(29, "input");
                __builder.AddAttribute(30, "type", "checkbox");
                __builder.AddAttribute(31, "class", "form-check-input");
                __builder.AddAttribute(32, "style", "cursor: pointer;");
                __builder.AddAttribute(33, "checked", isSelected);
                // Each foreach iteration has its own emp variable, so every row's handler captures
                // and toggles that row's id rather than the last one in the list.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(34, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>)((e) => ToggleSelect(emp.Id, e))));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(35, "\r\n\r\n                            \r\n                            ");
                __builder.OpenElement(36, "td");
                __builder.AddAttribute(37, "class", "ps-2");
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "class", "fw-semibold text-main");
                __builder.AddAttribute(40, "style", "line-height: 1.3;");
                // The linked Person record takes precedence for the name; when Person is null, the
                // employee's own FullName is shown.
                __builder.AddContent(41, emp.Person?.FullName ?? emp.FullName);
                __builder.CloseElement();
                // The phone appears as a second line only when Person exists and the phone is
                // non-empty. This null-conditional check also guards the direct Person.Phone
                // access below.
                if (!string.IsNullOrEmpty(emp.Person?.Phone))
                {
                    __builder.OpenElement(42, "div");
                    __builder.AddAttribute(43, "class", "font-monospace text-muted small mt-0.5");
                    __builder.AddAttribute(44, "style", "font-size: 0.76rem;");
                    __builder.AddContent(45, emp.Person.Phone);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(46, "\r\n\r\n                            \r\n                            ");
                __builder.OpenElement(47, "td");
                __builder.OpenElement(48, "span");
                __builder.AddAttribute(49, "class", "tax-id-code");
                __builder.AddAttribute(50, "style", "font-size: 0.8rem;");
                // A missing Person or a null tax id shows a dash, but an empty string is printed
                // as it is.
                __builder.AddContent(51, emp.Person?.TaxId ?? "—");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(52, "\r\n\r\n                            \r\n                            ");
                __builder.OpenElement(53, "td");
                __builder.OpenElement(54, "div");
                __builder.AddAttribute(55, "class", "text-main");
                __builder.AddAttribute(56, "style", "line-height: 1.25;");
                // Whitespace-only positions count as missing and show a dash. The profession code
                // below is different: it is hidden only when null or empty.
                __builder.AddContent(57, string.IsNullOrWhiteSpace(emp.Position) ? "—" : emp.Position);
                __builder.CloseElement();
                if (!string.IsNullOrEmpty(emp.ProfessionCode))
                {
                    __builder.OpenElement(58, "span");
                    __builder.AddAttribute(59, "class", "text-muted font-monospace small");
                    __builder.AddAttribute(60, "style", "font-size: 0.72rem;");
                    __builder.AddMarkupContent(61, "\r\n                                        КП: ");
                    __builder.AddContent(62, emp.ProfessionCode);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(63, "\r\n\r\n                            \r\n                            ");
                __builder.OpenElement(64, "td");
                __builder.AddAttribute(65, "class", "text-end pe-3 font-monospace");
                // Dates print as day, month and four-digit year separated by dots; without a hire
                // date, the cell shows a muted dash.
                if (emp.HireDate.HasValue)
                {
                    __builder.OpenElement(66, "span");
                    __builder.AddAttribute(67, "class", "fw-medium");
                    __builder.AddAttribute(68, "style", "color: var(--primary-accent, var(--primary)); font-size: 0.84rem;");
                    __builder.AddContent(69, emp.HireDate.Value.ToString("dd.MM.yyyy"));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.AddMarkupContent(70, "<span class=\"text-muted\">—</span>");
                }
                __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// With the default empty list, the component renders the empty state when the parent passes no
    /// value.
    /// </summary>
    [Parameter]
    public List<Employee> Employees { get; set; } = new();

    /// <summary>
    /// The toggle handlers change the parent's set instance directly, so the parent sees the
    /// changes even before the callback runs.
    /// </summary>
    [Parameter]
    public HashSet<int> SelectedEmployeeIds { get; set; } = new();

    /// <summary>
    /// Receives the same set instance that was just changed, not a copy.
    /// </summary>
    [Parameter]
    public EventCallback<HashSet<int>> OnSelectionChanged { get; set; }

    /// <summary>
    /// A checked box adds the id and an unchecked one removes it; a null event value counts as
    /// unchecked. Adding an id already present, or removing one that is absent, leaves the HashSet
    /// unchanged.
    /// </summary>
    private async Task ToggleSelect(int id, ChangeEventArgs e)
    {
        if ((bool)(e.Value ?? false))
        {
            SelectedEmployeeIds.Add(id);
        }
        else
        {
            SelectedEmployeeIds.Remove(id);
        }

        await OnSelectionChanged.InvokeAsync(SelectedEmployeeIds);
    }

    /// <summary>
    /// Checking adds the id of every listed employee and keeps those already selected. Unchecking
    /// empties the whole set, including ids that are not in the current Employees list. For
    /// example, selection {1, 7} with employees 1 and 2 becomes {1, 2, 7} on check and {} on
    /// uncheck.
    /// </summary>
    private async Task ToggleSelectAll(ChangeEventArgs e)
    {
        if ((bool)(e.Value ?? false))
        {
            foreach (var emp in Employees)
            {
                SelectedEmployeeIds.Add(emp.Id);
            }
        }
        else
        {
            SelectedEmployeeIds.Clear();
        }

        await OnSelectionChanged.InvokeAsync(SelectedEmployeeIds);
    }
}

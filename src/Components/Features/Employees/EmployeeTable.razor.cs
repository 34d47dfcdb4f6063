/*
 * Renders a sortable employee grid by building the render tree in code instead of markup.
 * BuildRenderTree passes the Employees sequence to AppDataGrid, and RenderColumns supplies its
 * child content, which declares six Syncfusion GridColumn columns. Each column's template casts
 * the row object to Employee and hands it to a cell renderer. The five data renderers are static.
 * The actions renderer is an instance method because its buttons raise OnEdit, OnDelete or
 * OnPrintP2 on the parent. The component keeps no state of its own.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.Employees
{
    public class EmployeeTable : ComponentBase
    {
        #region Parameters

        /// <summary>
        /// Defaults to an empty collection, so the grid still gets a non-null data source when the
        /// parent never sets this parameter.
        /// </summary>
        [Parameter]
        public IEnumerable<Employee> Employees { get; set; } = [];

        [Parameter]
        public bool ShowDismissed { get; set; }

        [Parameter]
        public EventCallback<Employee> OnEdit { get; set; }

        [Parameter]
        public EventCallback<Employee> OnDelete { get; set; }

        /// <summary>
        /// The two print buttons share this callback. The DOCX button sends ExportToPdf = false and
        /// the PDF button sends true.
        /// </summary>
        [Parameter]
        public EventCallback<(Employee Employee, bool ExportToPdf)> OnPrintP2 { get; set; }

        #endregion

        #region Rendering

        /// <summary>
        /// Inline style shared by the small badges in the position and salary cells. The !important
        /// lets this padding override padding set by stylesheet rules for the pill classes.
        /// </summary>
        private const string SmallPillStyle = "font-size: 0.66rem; padding: 2px 5px !important;";

        /// <summary>
        /// The sequence numbers passed to the builder let Blazor's diff match frames between
        /// renders. Each call site needs its own fixed number, so change a number only together
        /// with its call site.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppDataGrid<Employee>>(0);
            builder.AddComponentParameter(1, "DataSource", Employees);
            builder.AddComponentParameter(2, "AllowSorting", true);
            // The cast turns the method group into a RenderFragment, and the grid renders it as
            // its column definitions.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each Field value is a property path that the grid uses for sorting. The Template
        /// attribute replaces the default cell text with custom markup.
        /// </summary>
        private void RenderColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<GridColumn>(4);
            builder.AddComponentParameter(5, "Field", "Person.FullName");
            builder.AddComponentParameter(6, "HeaderText", "ПІБ Працівника");
            builder.AddComponentParameter(7, "Width", "40%");
            builder.AddComponentParameter(8, "MinWidth", "180");
            // The null-forgiving cast assumes every row item is an Employee, and each of the six
            // templates makes the same assumption.
            builder.AddAttribute(9, "Template", (RenderFragment<object>)(context => cell => RenderNameCell(cell, (context as Employee)!)));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(20);
            builder.AddComponentParameter(21, "Field", "Person.TaxId");
            builder.AddComponentParameter(22, "HeaderText", "РНОКПП");
            builder.AddComponentParameter(23, "Width", "110px");
            builder.AddAttribute(24, "Template", (RenderFragment<object>)(context => cell => RenderTaxIdCell(cell, (context as Employee)!)));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(30);
            builder.AddComponentParameter(31, "Field", "Position");
            builder.AddComponentParameter(32, "HeaderText", "Посада");
            builder.AddComponentParameter(33, "Width", "60%");
            builder.AddComponentParameter(34, "MinWidth", "160");
            builder.AddAttribute(35, "Template", (RenderFragment<object>)(context => cell => RenderPositionCell(cell, (context as Employee)!)));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(51);
            builder.AddComponentParameter(52, "Field", "BaseSalary");
            builder.AddComponentParameter(53, "HeaderText", "Оклад");
            builder.AddComponentParameter(54, "Width", "120px");
            builder.AddComponentParameter(55, "TextAlign", TextAlign.Right);
            builder.AddAttribute(56, "Template", (RenderFragment<object>)(context => cell => RenderSalaryCell(cell, (context as Employee)!)));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(74);
            // Sorting on StatusText groups rows by the same text that RenderStatusCell compares.
            builder.AddComponentParameter(75, "Field", "StatusText");
            builder.AddComponentParameter(76, "HeaderText", "Стан");
            builder.AddComponentParameter(77, "Width", "105px");
            builder.AddComponentParameter(78, "TextAlign", TextAlign.Center);
            builder.AddAttribute(79, "Template", (RenderFragment<object>)(context => cell => RenderStatusCell(cell, (context as Employee)!)));
            builder.CloseComponent();

            // This column has no Field, so there is nothing to sort on, and sorting is switched
            // off explicitly.
            builder.OpenComponent<GridColumn>(83);
            builder.AddComponentParameter(84, "HeaderText", "Дії");
            builder.AddComponentParameter(85, "Width", "165px");
            builder.AddComponentParameter(86, "MinWidth", "165px");
            builder.AddComponentParameter(87, "TextAlign", TextAlign.Right);
            builder.AddComponentParameter(88, "AllowSorting", false);
            builder.AddAttribute(89, "Template", (RenderFragment<object>)(context => cell => RenderActionsCell(cell, (context as Employee)!)));
            builder.CloseComponent();
        }

        private static void RenderNameCell(RenderTreeBuilder builder, Employee employee)
        {
            // Uses the linked Person's name when a Person is present, and otherwise falls back to
            // the employee's own FullName.
            var fullName = employee.Person?.FullName ?? employee.FullName;

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "fw-semibold text-main");
            builder.AddAttribute(12, "style", "line-height: 1.3;");
            // The title attribute gives a hover tooltip with the full name, which helps when the
            // column is narrow.
            builder.AddAttribute(13, "title", fullName);
            builder.AddContent(14, fullName);
            builder.CloseElement();

            // Outputs the second line only for a non-empty phone. A null Person also fails this
            // check, so Person is non-null inside the block.
            if (!string.IsNullOrEmpty(employee.Person?.Phone))
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "font-monospace text-secondary small mt-0.5");
                builder.AddAttribute(17, "style", "font-size: 0.76rem;");
                builder.AddContent(18, employee.Person.Phone);
                builder.CloseElement();
            }
        }

        private static void RenderTaxIdCell(RenderTreeBuilder builder, Employee employee)
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "tax-id-code");
            builder.AddAttribute(27, "style", "font-size: 0.8rem;");
            // The dash covers both a null Person and a null TaxId. An empty-string TaxId is not
            // null, so it renders as an empty span.
            builder.AddContent(28, employee.Person?.TaxId ?? "—");
            builder.CloseElement();
        }

        private static void RenderPositionCell(RenderTreeBuilder builder, Employee employee)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "fw-medium text-main");
            builder.AddAttribute(38, "style", "line-height: 1.25;");
            builder.AddAttribute(39, "title", employee.Position);
            builder.AddContent(40, employee.Position);
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "d-flex align-items-center gap-1 flex-wrap mt-0.5");
            // The classifier code line is left out when ProfessionCode is null or empty. The
            // wrapper div is still emitted, so it may be empty.
            if (!string.IsNullOrEmpty(employee.ProfessionCode))
            {
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "text-secondary small font-monospace");
                builder.AddAttribute(46, "style", "font-size: 0.72rem;");
                builder.AddMarkupContent(47, "КП: ");
                builder.AddContent(48, employee.ProfessionCode);
                builder.CloseElement();
            }
            // Adds the secondary-job badge for any employee whose IsMainJob is false.
            if (!employee.IsMainJob)
            {
                builder.AddMarkupContent(49, $"<span class=\"badge-custom-pill badge-pill-info\" style=\"{SmallPillStyle}\">Сумісник</span>");
            }
            builder.CloseElement();
        }

        private static void RenderSalaryCell(RenderTreeBuilder builder, Employee employee)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "font-monospace fw-semibold");
            builder.AddAttribute(59, "style", "color: var(--success, #81c995); font-size: 0.84rem; white-space: nowrap;");
            // The "N2" format uses the current culture, so the group and decimal separators depend
            // on it. It always shows two decimals, for example 12500 gives "12,500.00" under an
            // English culture.
            builder.AddContent(60, employee.BaseSalary.ToString("N2"));
            builder.AddMarkupContent(61, " ₴");
            builder.CloseElement();

            // Any rate below a full rate gets a badge, for example 0.5 gives "0.5 ст.", while 1.0
            // or above gets none. The wrapper div is emitted only when at least one badge will
            // appear.
            bool isPartRate = employee.WorkRate < 1.0m;
            if (isPartRate || employee.IsDisabled)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "d-flex justify-content-end gap-1 flex-wrap mt-0.5");
                if (isPartRate)
                {
                    builder.OpenElement(64, "span");
                    builder.AddAttribute(65, "class", "badge-custom-pill");
                    builder.AddAttribute(66, "style", SmallPillStyle);
                    // The object cast selects the AddContent(object) overload, which renders the
                    // decimal through its ToString, so any trailing zeros it stores are shown.
                    builder.AddContent(67, (object)employee.WorkRate);
                    builder.AddMarkupContent(68, " ст.");
                    builder.CloseElement();
                }
                if (employee.IsDisabled)
                {
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "badge-custom-pill badge-pill-warning");
                    builder.AddAttribute(71, "style", SmallPillStyle);
                    builder.AddContent(72, TaxConstants.EsvDisabledBadge);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        private static void RenderStatusCell(RenderTreeBuilder builder, Employee employee)
        {
            // The check is an exact, case-sensitive comparison. Any other value, including null,
            // gets the red dismissed badge.
            if (employee.StatusText == "Працює")
            {
                builder.AddMarkupContent(80, "<span class=\"badge-custom-pill badge-pill-success\" style=\"font-size: 0.7rem;\">Працює</span>");
                return;
            }
            builder.AddMarkupContent(81, "<span class=\"badge-custom-pill badge-pill-danger\" style=\"font-size: 0.7rem;\">Звільнений</span>");
        }

        /// <summary>
        /// This renderer is not static because its closures reach this component's callback
        /// parameters.
        /// </summary>
        private void RenderActionsCell(RenderTreeBuilder builder, Employee employee)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "actions-group justify-content-end pe-1");

            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "class", "btn-action btn-doc");
            // Each lambda captures the employee of its own row, so a click reports that row's
            // employee. Passing this as the receiver makes the component re-render after the
            // handler finishes.
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintP2.InvokeAsync((employee, false))));
            builder.AddAttribute(95, "title", "Особова картка П-2 (DOCX)");
            builder.AddMarkupContent(96, "<i class=\"bi bi-file-earmark-word\"></i>");
            builder.CloseElement();

            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "class", "btn-action btn-pdf");
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintP2.InvokeAsync((employee, true))));
            builder.AddAttribute(101, "title", "Особова картка П-2 (PDF)");
            builder.AddMarkupContent(102, "<i class=\"bi bi-file-earmark-pdf\"></i>");
            builder.CloseElement();

            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "btn-action edit");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit.InvokeAsync(employee)));
            builder.AddAttribute(107, "title", "Редагувати");
            builder.AddMarkupContent(108, "<i class=\"bi bi-pencil-square\"></i>");
            builder.CloseElement();

            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn-action delete");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete.InvokeAsync(employee)));
            builder.AddAttribute(113, "title", "Видалити");
            builder.AddMarkupContent(114, "<i class=\"bi bi-trash\"></i>");
            builder.CloseElement();

            builder.CloseElement();
        }

        #endregion
    }
}

/*
 * Renders the income book as either an empty-state card or a sortable, paged data grid of
 * IncomeBookEntry rows with a totals footer. All rendering happens in BuildRenderTree, which reads
 * the two parameters directly: Entries supplies both the grid rows and every footer sum, and
 * ShowExpenses decides whether the expense and net-income columns and their footer cells appear.
 * The grid is the shared AppDataGrid wrapper, fed through its parameters. Aggregates and
 * ChildContent are nested render fragments, so their builders run only when the grid renders them
 * and read Entries and ShowExpenses at that moment.
 */
using ElbeDor.Domain;
using ElbeDor.Components.Common;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Grids;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElbeDor.Components.Features.IncomeBook;

public class IncomeBookTable : ComponentBase
{
    /// <summary>
    /// When true, adds the expense and net-income columns and footer cells and narrows the three
    /// income columns so that the percentage widths still total 90%.
    /// </summary>
    [Parameter]
    public bool ShowExpenses { get; set; }

    /// <summary>
    /// Rows for the grid and the source of all footer totals. It starts as an empty list, so with
    /// no value passed the empty-state card is rendered.
    /// </summary>
    [Parameter]
    public List<IncomeBookEntry> Entries { get; set; } = new List<IncomeBookEntry>();

    /// <summary>
    /// Builds the markup by hand, so every sequence number must stay unique and fixed for its
    /// element. Blazor's diffing pairs nodes across renders by these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list returns early with a static message card, so the grid and its footer are
        // never created for zero rows and no sums over an empty list are shown.
        if (!Entries.Any())
        {
            builder.AddMarkupContent(0, "<div class=\"page-table-card d-flex align-items-center justify-content-center flex-grow-1 p-5\"><div class=\"page-state-container p-0 text-center\"><i class=\"bi bi-journal-x empty-state-icon\" style=\"font-size: 2.5rem; color: var(--text-muted);\"></i>\r\n            <h5 class=\"mt-3 fw-semibold text-main fs-6\">Операцій за обраний період не знайдено</h5>\r\n            <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                Банківські виписки, Z-звіти та касові документи за вказаний проміжок часу відсутні.\r\n            </p></div></div>");
            return;
        }

        // The wrapper div is a flex column that can grow and clips overflow, so the grid fills the
        // remaining space of the card.
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "page-table-card flex-grow-1 overflow-hidden");
        builder.AddAttribute(3, "style", "display: flex; flex-direction: column;");
        // The type argument binds the grid to IncomeBookEntry, which the templates below rely on
        // when they cast each row context.
        builder.OpenComponent<AppDataGrid<IncomeBookEntry>>(4);
        // The list is handed over as IEnumerable to match the DataSource parameter type. Sorting
        // and paging then work over the whole list, 50 rows per page.
        builder.AddComponentParameter(5, "DataSource", (IEnumerable<IncomeBookEntry>)Entries);
        builder.AddComponentParameter(6, "AllowSorting", true);
        builder.AddComponentParameter(7, "AllowPaging", true);
        builder.AddComponentParameter(8, "PageSize", 50);
        // Footer definitions. Each GridAggregateColumn targets a field by name and uses
        // AggregateType.Custom. Its template then draws its own content and does not read the
        // aggregate value the grid passes in.
        builder.AddAttribute(9, "Aggregates", (RenderFragment)delegate(RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<GridAggregate>(10);
            builder2.AddAttribute(11, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder builder3)
            {
                builder3.OpenComponent<GridAggregateColumns>(12);
                builder3.AddAttribute(13, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder builder4)
                {
                    // The Date column's footer cell holds only a static label, which marks the row
                    // of totals under the first column.
                    builder4.OpenComponent<GridAggregateColumn>(14);
                    builder4.AddComponentParameter(15, "Field", "Date");
                    builder4.AddComponentParameter(16, "Type", (object)AggregateType.Custom);
                    // The ctx argument is ignored here and in every footer template below. The
                    // content is fixed markup or a sum computed from Entries.
                    builder4.AddAttribute(17, "FooterTemplate", (RenderFragment<object>)delegate(object ctx)
                    {
                        return delegate(RenderTreeBuilder builder5)
                        {
                            builder5.AddMarkupContent(18, "<span class=\"fw-bold text-main small text-uppercase font-monospace\" style=\"letter-spacing: 0.5px;\">\r\n                                    РАЗОМ:\r\n                                </span>");
                        };
                    });
                    builder4.CloseComponent();
                    // Whitespace-only markup between aggregate columns adds text nodes and no
                    // visible content.
                    builder4.AddMarkupContent(19, "\r\n\r\n                        ");
                    builder4.OpenComponent<GridAggregateColumn>(20);
                    builder4.AddComponentParameter(21, "Field", "BankAmount");
                    builder4.AddComponentParameter(22, "Type", (object)AggregateType.Custom);
                    // The bank total sums BankAmount over the whole Entries list, not only the
                    // rows on the current page. For example, 60 entries paged at 50 still give one
                    // footer sum over all 60.
                    builder4.AddAttribute(23, "FooterTemplate", (RenderFragment<object>)delegate(object ctx)
                    {
                        return delegate(RenderTreeBuilder builder5)
                        {
                            builder5.OpenElement(24, "div");
                            builder5.AddAttribute(25, "class", "text-end font-monospace fw-bold text-main");
                            builder5.AddAttribute(26, "style", "font-size: 0.86rem;");
                            // Formatted with N2 in the current culture, so there are always two
                            // decimals with group separators. The currency sign is added as
                            // separate markup after the number.
                            builder5.AddContent(27, Entries.Sum(e => e.BankAmount).ToString("N2"));
                            builder5.AddMarkupContent(28, " ₴\r\n                                ");
                            builder5.CloseElement();
                        };
                    });
                    builder4.CloseComponent();
                    builder4.AddMarkupContent(29, "\r\n\r\n                        ");
                    builder4.OpenComponent<GridAggregateColumn>(30);
                    builder4.AddComponentParameter(31, "Field", "CashAmount");
                    builder4.AddComponentParameter(32, "Type", (object)AggregateType.Custom);
                    builder4.AddAttribute(33, "FooterTemplate", (RenderFragment<object>)delegate(object ctx)
                    {
                        return delegate(RenderTreeBuilder builder5)
                        {
                            builder5.OpenElement(34, "div");
                            builder5.AddAttribute(35, "class", "text-end font-monospace fw-bold text-main");
                            builder5.AddAttribute(36, "style", "font-size: 0.86rem;");
                            builder5.AddContent(37, Entries.Sum(e => e.CashAmount).ToString("N2"));
                            builder5.AddMarkupContent(38, " ₴\r\n                                ");
                            builder5.CloseElement();
                        };
                    });
                    builder4.CloseComponent();
                    builder4.AddMarkupContent(39, "\r\n\r\n                        ");
                    builder4.OpenComponent<GridAggregateColumn>(40);
                    builder4.AddComponentParameter(41, "Field", "TotalDayAmount");
                    builder4.AddComponentParameter(42, "Type", (object)AggregateType.Custom);
                    // The total-income footer repeats the bank and cash pattern but is coloured
                    // with the success variable and uses a larger font, matching its column cells.
                    builder4.AddAttribute(43, "FooterTemplate", (RenderFragment<object>)delegate(object ctx)
                    {
                        return delegate(RenderTreeBuilder builder5)
                        {
                            builder5.OpenElement(44, "div");
                            builder5.AddAttribute(45, "class", "text-end font-monospace fw-bold fs-6");
                            builder5.AddAttribute(46, "style", "color: var(--success, #81c995);");
                            builder5.AddContent(47, Entries.Sum(e => e.TotalDayAmount).ToString("N2"));
                            builder5.AddMarkupContent(48, " ₴\r\n                                ");
                            builder5.CloseElement();
                        };
                    });
                    builder4.CloseComponent();
                    // Footer cells for expenses and net income exist only when ShowExpenses is
                    // true. This keeps the footer in step with the columns added by the same check
                    // in ChildContent.
                    if (ShowExpenses)
                    {
                        builder4.OpenComponent<GridAggregateColumn>(49);
                        builder4.AddComponentParameter(50, "Field", "TotalExpenseAmount");
                        builder4.AddComponentParameter(51, "Type", (object)AggregateType.Custom);
                        // The expense total always gets a leading minus sign in markup ahead of
                        // the summed TotalExpenseAmount. The expense values are summed as they are
                        // stored, and the minus sign is only added when displayed.
                        builder4.AddAttribute(52, "FooterTemplate", (RenderFragment<object>)delegate(object ctx)
                        {
                            return delegate(RenderTreeBuilder builder5)
                            {
                                builder5.OpenElement(53, "div");
                                builder5.AddAttribute(54, "class", "text-end font-monospace fw-bold fs-6");
                                builder5.AddAttribute(55, "style", "color: var(--warning, #fbbc04);");
                                builder5.AddMarkupContent(56, "\r\n                                        -");
                                builder5.AddContent(57, Entries.Sum(e => e.TotalExpenseAmount).ToString("N2"));
                                builder5.AddMarkupContent(58, " ₴\r\n                                    ");
                                builder5.CloseElement();
                            };
                        });
                        builder4.CloseComponent();
                        // The net-income footer sums the stored NetIncomeAmount of each entry
                        // rather than subtracting the two footer totals above.
                        builder4.OpenComponent<GridAggregateColumn>(59);
                        builder4.AddComponentParameter(60, "Field", "NetIncomeAmount");
                        builder4.AddComponentParameter(61, "Type", (object)AggregateType.Custom);
                        builder4.AddAttribute(62, "FooterTemplate", (RenderFragment<object>)delegate(object ctx)
                        {
                            return delegate(RenderTreeBuilder builder5)
                            {
                                builder5.OpenElement(63, "div");
                                builder5.AddAttribute(64, "class", "text-end font-monospace fw-bold fs-6 pe-1");
                                builder5.AddAttribute(65, "style", "color: var(--primary-accent, #8ab4f8);");
                                builder5.AddContent(66, Entries.Sum(e => e.NetIncomeAmount).ToString("N2"));
                                builder5.AddMarkupContent(67, " ₴\r\n                                    ");
                                builder5.CloseElement();
                            };
                        });
                        builder4.CloseComponent();
                    }
                });
                builder3.CloseComponent();
            });
            builder2.CloseComponent();
        });
        // Column definitions. Their order sets the on-screen order: date, bank, cash, total, then
        // expenses and net income when they are enabled.
        builder.AddAttribute(68, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<GridColumn>(69);
            builder2.AddComponentParameter(70, "Field", "Date");
            builder2.AddComponentParameter(71, "HeaderText", "Дата");
            builder2.AddComponentParameter(72, "Width", "90px");
            builder2.AddComponentParameter(73, "MinWidth", "100");
            builder2.AddComponentParameter(74, "TextAlign", TextAlign.Right);
            // Each column template receives the row as an object, so it is cast back to
            // IncomeBookEntry before its fields are read.
            builder2.AddAttribute(75, "Template", (RenderFragment<object>)delegate(object ctx)
            {
                return delegate(RenderTreeBuilder builder3)
                {
                    IncomeBookEntry item = ctx as IncomeBookEntry;
                    builder3.OpenElement(76, "span");
                    builder3.AddAttribute(77, "class", "font-monospace text-secondary");
                    builder3.AddAttribute(78, "style", "font-size: 0.84rem;");
                    // The date is shown as day.month.year with two-digit day and month. For
                    // example, 5 March 2024 becomes 05.03.2024.
                    builder3.AddContent(79, item.Date.ToString("dd.MM.yyyy"));
                    builder3.CloseElement();
                };
            });
            builder2.CloseComponent();
            builder2.AddMarkupContent(80, "\r\n\r\n                \r\n                ");
            builder2.OpenComponent<GridColumn>(81);
            builder2.AddComponentParameter(82, "Field", "BankAmount");
            builder2.AddComponentParameter(83, "HeaderText", "Дохід (Банк)");
            // Widths depend on ShowExpenses. With it off, the three columns take 28 + 28 + 34 =
            // 90%. With it on, 17 + 17 + 18 plus 18 and 20 for the two extra columns also give
            // 90%. In both cases the date column has a fixed pixel width.
            builder2.AddComponentParameter(84, "Width", ShowExpenses ? "17%" : "28%");
            builder2.AddComponentParameter(85, "MinWidth", "130");
            builder2.AddComponentParameter(86, "TextAlign", TextAlign.Center);
            builder2.AddAttribute(87, "Template", (RenderFragment<object>)delegate(object ctx)
            {
                return delegate(RenderTreeBuilder builder3)
                {
                    IncomeBookEntry item = ctx as IncomeBookEntry;
                    builder3.OpenElement(88, "span");
                    builder3.AddAttribute(89, "class", "font-monospace text-secondary");
                    builder3.AddAttribute(90, "style", "font-size: 0.84rem;");
                    // Only a positive amount is printed with N2 and the currency sign. Zero or a
                    // negative amount shows an em dash, so days without bank income stay visually
                    // empty.
                    builder3.AddContent(91, item.BankAmount > 0 ? $"{item.BankAmount:N2} ₴" : "—");
                    builder3.CloseElement();
                };
            });
            builder2.CloseComponent();
            builder2.AddMarkupContent(92, "\r\n\r\n                \r\n                ");
            builder2.OpenComponent<GridColumn>(93);
            builder2.AddComponentParameter(94, "Field", "CashAmount");
            builder2.AddComponentParameter(95, "HeaderText", "Дохід (Каса / ПРРО)");
            builder2.AddComponentParameter(96, "Width", ShowExpenses ? "17%" : "28%");
            builder2.AddComponentParameter(97, "MinWidth", "150");
            builder2.AddComponentParameter(98, "TextAlign", TextAlign.Center);
            builder2.AddAttribute(99, "Template", (RenderFragment<object>)delegate(object ctx)
            {
                return delegate(RenderTreeBuilder builder3)
                {
                    IncomeBookEntry item = ctx as IncomeBookEntry;
                    builder3.OpenElement(100, "span");
                    builder3.AddAttribute(101, "class", "font-monospace text-secondary");
                    builder3.AddAttribute(102, "style", "font-size: 0.84rem;");
                    // The cash column uses the same rule: a positive CashAmount is formatted and
                    // anything else shows a dash.
                    builder3.AddContent(103, item.CashAmount > 0 ? $"{item.CashAmount:N2} ₴" : "—");
                    builder3.CloseElement();
                };
            });
            builder2.CloseComponent();
            builder2.AddMarkupContent(104, "\r\n\r\n                \r\n                ");
            builder2.OpenComponent<GridColumn>(105);
            builder2.AddComponentParameter(106, "Field", "TotalDayAmount");
            builder2.AddComponentParameter(107, "HeaderText", "Загальний дохід");
            builder2.AddComponentParameter(108, "Width", ShowExpenses ? "18%" : "34%");
            builder2.AddComponentParameter(109, "MinWidth", "150");
            builder2.AddComponentParameter(110, "TextAlign", TextAlign.Center);
            builder2.AddAttribute(111, "Template", (RenderFragment<object>)delegate(object ctx)
            {
                return delegate(RenderTreeBuilder builder3)
                {
                    IncomeBookEntry item = ctx as IncomeBookEntry;
                    builder3.OpenElement(112, "span");
                    builder3.AddAttribute(113, "class", "font-monospace fw-bold");
                    builder3.AddAttribute(114, "style", "color: var(--success, #81c995); font-size: 0.88rem;");
                    // The total is always printed, including zero, and is never replaced by a
                    // dash, unlike the bank and cash cells.
                    builder3.AddContent(115, item.TotalDayAmount.ToString("N2"));
                    builder3.AddMarkupContent(116, " ₴\r\n                        ");
                    builder3.CloseElement();
                };
            });
            builder2.CloseComponent();
            // This must match the ShowExpenses check in the aggregates block, otherwise footer
            // cells could target columns that are not rendered.
            if (ShowExpenses)
            {
                builder2.OpenComponent<GridColumn>(117);
                builder2.AddComponentParameter(118, "Field", "TotalExpenseAmount");
                builder2.AddComponentParameter(119, "HeaderText", "Витрати");
                builder2.AddComponentParameter(120, "Width", "18%");
                builder2.AddComponentParameter(121, "MinWidth", "130");
                builder2.AddComponentParameter(122, "TextAlign", TextAlign.Center);
                builder2.AddAttribute(123, "Template", (RenderFragment<object>)delegate(object ctx)
                {
                    return delegate(RenderTreeBuilder builder3)
                    {
                        IncomeBookEntry item = ctx as IncomeBookEntry;
                        builder3.OpenElement(124, "span");
                        builder3.AddAttribute(125, "class", "font-monospace fw-medium");
                        builder3.AddAttribute(126, "style", "color: var(--warning, #fbbc04); font-size: 0.84rem;");
                        // A positive expense is shown with a minus prefix. Zero or a negative
                        // value shows a fixed literal zero rather than a culture-formatted one.
                        builder3.AddContent(127, item.TotalExpenseAmount > 0 ? $"-{item.TotalExpenseAmount:N2} ₴" : "0.00 ₴");
                        builder3.CloseElement();
                    };
                });
                builder2.CloseComponent();
                // Net income is printed as stored and can show a negative number. It uses the
                // accent colour, the same as its footer cell.
                builder2.OpenComponent<GridColumn>(128);
                builder2.AddComponentParameter(129, "Field", "NetIncomeAmount");
                builder2.AddComponentParameter(130, "HeaderText", "Чистий прибуток");
                builder2.AddComponentParameter(131, "Width", "20%");
                builder2.AddComponentParameter(132, "MinWidth", "150");
                builder2.AddComponentParameter(133, "TextAlign", TextAlign.Center);
                builder2.AddAttribute(134, "Template", (RenderFragment<object>)delegate(object ctx)
                {
                    return delegate(RenderTreeBuilder builder3)
                    {
                        IncomeBookEntry item = ctx as IncomeBookEntry;
                        builder3.OpenElement(135, "span");
                        builder3.AddAttribute(136, "class", "font-monospace fw-bold");
                        builder3.AddAttribute(137, "style", "color: var(--primary-accent, #8ab4f8); font-size: 0.88rem;");
                        builder3.AddContent(138, item.NetIncomeAmount.ToString("N2"));
                        builder3.AddMarkupContent(139, " ₴\r\n                            ");
                        builder3.CloseElement();
                    };
                });
                builder2.CloseComponent();
            }
        });
        // Closes the grid component and then the wrapper div. The order mirrors the opening order,
        // as the render tree builder requires.
        builder.CloseComponent();
        builder.CloseElement();
    }
}

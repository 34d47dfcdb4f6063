/*
 * Builds a modal for a stock recount: while it is open with a positive company id, it loads a
 * draft list of items from the stock service and lets the user enter counted quantities, a date
 * and a comment, then posts the whole list back. The render tree is written by hand.
 * BuildRenderTree wraps an AppModal, and BuildBody and BuildFooter are passed to it as fragments.
 * The items list is shared state: the quantity inputs, the reset button and the summary cards all
 * read or change the same DTO objects in place. CloseModal empties the list, which is what makes
 * the next open fetch a fresh draft. The loadVersion counter keeps a load that finishes late from
 * overwriting newer state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Components.Common;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Warehouse
{
    /// <summary>
    /// Inherits ComponentBase directly and overrides BuildRenderTree, so every element and binding
    /// below is emitted through RenderTreeBuilder calls rather than Razor markup.
    /// </summary>
    public class InventoryAuditModal : ComponentBase
    {
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private StockService StockService { get; set; } = default!;

        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public int CompanyId { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        [Parameter] public EventCallback OnSaved { get; set; }

        /// <summary>
        /// Owned by this component and changed in place: each table input writes straight into its
        /// row's DTO, and the service receives this same list on save.
        /// </summary>
        private List<InventoryAuditItemDto> items = new();
        /// <summary>
        /// SpecifyKind only relabels the kind and does not shift the ticks, so this is today's
        /// local calendar date tagged as UTC.
        /// </summary>
        private DateTime auditDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
        private string comment = string.Empty;
        private bool isLoading;
        /// <summary>
        /// Incremented by every load and by CloseModal; a load keeps its result only if the counter
        /// still equals the value it took at its start.
        /// </summary>
        private int loadVersion;
        private bool isSaving;
        private string? errorMessage;
        /// <summary>
        /// Holds the select's value, "all" or "diff"; DisplayedItems treats any value other than
        /// "diff" as "all".
        /// </summary>
        private string filterMode = "all";

        /// <summary>
        /// Returns a deferred query that is re-evaluated on each render, so rows whose difference
        /// changes while the user types enter or leave the "diff" view at once.
        /// </summary>
        private IEnumerable<InventoryAuditItemDto> DisplayedItems
        {
            get
            {
                if (filterMode == "diff")
                {
                    return items.Where(x => x.Difference != 0);
                }
                return items;
            }
        }

        /// <summary>
        /// Sequence numbers are fixed literals so the Blazor diff can match frames between renders;
        /// the body and footer fragments start their own numbering at zero.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppModal>(0);
            builder.AddComponentParameter(1, "IsOpen", IsOpen);
            builder.AddComponentParameter(2, "Title", "Інвентаризація складу (Переоблік)");
            builder.AddComponentParameter(3, "Icon", "bi-clipboard-check");
            builder.AddComponentParameter(4, "IconColorClass", "text-primary");
            builder.AddComponentParameter(5, "MaxWidth", "1150px");
            // Routing the modal's own close action through CloseModal means closing by any path
            // resets the state and bumps loadVersion.
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, CloseModal));
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildBody);
            builder.AddComponentParameter(8, "FooterContent", (RenderFragment)BuildFooter);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders in a fixed order: filter bar, three summary cards, then exactly one of spinner,
        /// empty state or table, and finally any error message.
        /// </summary>
        private void BuildBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-3 rounded-3 border mb-3");
            builder.AddAttribute(2, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row g-3 align-items-center");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-md-3");
            builder.AddMarkupContent(7, "<label class=\"form-label small fw-medium text-secondary mb-1\">Дата переобліку <span class=\"text-danger\">*</span></label>");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "date");
            builder.AddAttribute(10, "class", "form-control font-monospace");
            // Date inputs take their value in yyyy-MM-dd form, so the date is formatted that way
            // rather than with the UI culture's short date.
            builder.AddAttribute(11, "value", auditDate.ToString("yyyy-MM-dd"));
            // A plain handler is used instead of a binder, so text that cannot be parsed is
            // ignored and the previous date is kept.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAuditDateChanged));
            builder.AddAttribute(13, "disabled", isSaving);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-md-6");
            builder.AddMarkupContent(16, "<label class=\"form-label small fw-medium text-secondary mb-1\">Коментар / Підстава</label>");
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "text");
            builder.AddAttribute(19, "class", "form-control");
            builder.AddAttribute(20, "placeholder", "Плановий щомісячний переоблік залишків...");
            builder.AddAttribute(21, "disabled", isSaving);
            // Hand-written equivalent of @bind: the formatted value, an onchange binder that
            // assigns the field, and SetUpdatesAttributeName marking "value" as changed by the
            // browser.
            builder.AddAttribute(22, "value", BindConverter.FormatValue(comment));
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => comment = value, comment));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-md-3");
            builder.AddMarkupContent(26, "<label class=\"form-label small fw-medium text-secondary mb-1\">Відображення у таблиці</label>");
            builder.OpenElement(27, "select");
            builder.AddAttribute(28, "class", "form-select");
            builder.AddAttribute(29, "disabled", isSaving);
            builder.AddAttribute(30, "value", BindConverter.FormatValue(filterMode));
            // A change to the filter only updates filterMode; the next render re-runs
            // DisplayedItems with the new mode.
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value => filterMode = value, filterMode));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", "all");
            builder.AddContent(34, "Всі товари (");
            // The counts in both options are taken over all items, not the filtered view, so they
            // stay the same when the user switches modes.
            builder.AddContent(35, items.Count);
            builder.AddContent(36, ")");
            builder.CloseElement();
            builder.OpenElement(37, "option");
            builder.AddAttribute(38, "value", "diff");
            builder.AddContent(39, "Тільки розбіжності (");
            builder.AddContent(40, items.Count(x => x.Difference != 0));
            builder.AddContent(41, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "row g-3 mb-3");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "col-md-4");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "p-3 rounded-3 border h-100");
            builder.AddAttribute(48, "style", "background-color: var(--success-subtle); border-color: rgba(52, 168, 83, 0.3) !important;");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "d-flex justify-content-between align-items-center mb-1");
            builder.AddMarkupContent(51, "<span class=\"small fw-semibold text-uppercase font-monospace\" style=\"color: var(--success, #34a853); font-size: 0.75rem; letter-spacing: 0.5px;\"><i class=\"bi bi-arrow-up-circle-fill me-1\"></i>Надлишок (+)</span>");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "badge-custom-pill badge-pill-success");
            builder.AddAttribute(54, "style", "font-size: 0.68rem;");
            // The position count and the money total both select rows by a positive Difference,
            // but the total sums each row's DifferenceSum.
            builder.AddContent(55, items.Count(x => x.Difference > 0));
            builder.AddContent(56, " поз.");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "font-monospace fw-bold fs-5 mt-1");
            builder.AddAttribute(59, "style", "color: var(--success, #34a853);");
            builder.AddContent(60, "+");
            // The plus sign is prefixed by hand because "N2" prints only a minus; rows with
            // DifferenceSum 120.50 and 30 give "+150.50" in current-culture formatting.
            builder.AddContent(61, items.Where(x => x.Difference > 0).Sum(x => x.DifferenceSum).ToString("N2"));
            builder.AddContent(62, " ₴");
            builder.CloseElement();
            builder.AddMarkupContent(63, "<div class=\"text-secondary small mt-0.5\" style=\"font-size: 0.76rem;\">Буде автоматично оприбутковано</div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "col-md-4");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "p-3 rounded-3 border h-100");
            builder.AddAttribute(68, "style", "background-color: var(--danger-subtle); border-color: rgba(234, 67, 53, 0.3) !important;");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "d-flex justify-content-between align-items-center mb-1");
            builder.AddMarkupContent(71, "<span class=\"small fw-semibold text-uppercase font-monospace\" style=\"color: var(--danger, #ea4335); font-size: 0.75rem; letter-spacing: 0.5px;\"><i class=\"bi bi-arrow-down-circle-fill me-1\"></i>Нестача / Брак (-)</span>");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "badge-custom-pill badge-pill-danger");
            builder.AddAttribute(74, "style", "font-size: 0.68rem;");
            builder.AddContent(75, items.Count(x => x.Difference < 0));
            builder.AddContent(76, " поз.");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "font-monospace fw-bold fs-5 mt-1");
            builder.AddAttribute(79, "style", "color: var(--danger, #ea4335);");
            // Negative sums already carry their own minus sign, so no prefix is added here.
            builder.AddContent(80, items.Where(x => x.Difference < 0).Sum(x => x.DifferenceSum).ToString("N2"));
            builder.AddContent(81, " ₴");
            builder.CloseElement();
            builder.AddMarkupContent(82, "<div class=\"text-secondary small mt-0.5\" style=\"font-size: 0.76rem;\">Буде автоматично списано зі складу</div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "col-md-4");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "p-3 rounded-3 border h-100");
            builder.AddAttribute(87, "style", "background-color: var(--primary-subtle); border-color: rgba(66, 133, 244, 0.3) !important;");
            builder.AddMarkupContent(88, "<div class=\"d-flex justify-content-between align-items-center mb-1\"><span class=\"small fw-semibold text-uppercase font-monospace\" style=\"color: var(--primary-accent, #4285f4); font-size: 0.75rem; letter-spacing: 0.5px;\"><i class=\"bi bi-calculator me-1\"></i>Балансовий результат</span><span class=\"badge-custom-pill badge-pill-primary\" style=\"font-size: 0.68rem;\">Підсумок</span></div>");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "font-monospace fw-bold fs-5 mt-1");
            builder.AddAttribute(91, "style", "color: var(--primary-accent, #4285f4);");
            // The signed DifferenceSum of every row, added with no filtering by sign.
            builder.AddContent(92, items.Sum(x => x.DifferenceSum).ToString("N2"));
            builder.AddContent(93, " ₴");
            builder.CloseElement();
            builder.AddMarkupContent(94, "<div class=\"text-secondary small mt-0.5\" style=\"font-size: 0.76rem;\">Загальна сумова різниця переобліку</div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // The spinner takes precedence over the empty state. After a failed load, the empty
            // state and the error block below are both shown.
            if (isLoading)
            {
                builder.AddMarkupContent(95, "<div class=\"page-state-container border rounded-3\" style=\"background-color: var(--card-bg); border-color: var(--card-border) !important; padding: 40px 16px;\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div><div class=\"text-muted fw-medium small\">Завантаження залишків складу для інвентаризації...</div></div>");
            }
            else if (!items.Any())
            {
                builder.AddMarkupContent(96, "<div class=\"page-state-container border rounded-3\" style=\"background-color: var(--card-bg); border-color: var(--card-border) !important; padding: 40px 16px;\"><i class=\"bi bi-box-seam empty-state-icon\"></i><h5 class=\"mt-3 fw-semibold text-main fs-6\">Немає товарів для інвентаризації</h5><p class=\"page-subtitle max-w-sm mx-auto\">У поточному підприємстві відсутні активні номенклатурні позиції з залишками на складі.</p></div>");
            }
            else
            {
                // The card has fixed minimum and maximum heights, and the inner scroll area holds
                // the table so long lists scroll inside the modal.
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "page-table-card border");
                builder.AddAttribute(99, "style", "max-height: 440px; min-height: 260px;");
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "table-scroll-area");
                builder.OpenElement(102, "table");
                builder.AddAttribute(103, "class", "custom-table");
                builder.AddMarkupContent(104, "<thead><tr>"
                    + "<th style=\"width: 42px;\" class=\"text-center ps-3\">#</th>"
                    + "<th style=\"min-width: 240px;\">Найменування товару / послуги</th>"
                    + "<th style=\"width: 120px;\" class=\"text-center\">Облік (програма)</th>"
                    + "<th style=\"width: 145px;\" class=\"text-center\">Факт (пораховано)</th>"
                    + "<th style=\"width: 110px;\" class=\"text-center\">Різниця</th>"
                    + "<th style=\"width: 120px;\" class=\"text-end\">Собівартість</th>"
                    + "<th style=\"width: 130px;\" class=\"text-end pe-3\">Сума різниці</th>"
                    + "</tr></thead>");
                builder.OpenElement(105, "tbody");

                // Counts the rows actually displayed, so in "diff" mode the numbers run 1..n over
                // the filtered rows, not over the items' positions in the full list.
                int rowNumber = 1;
                // The same sequence numbers repeat for each row and no key is set, so the diff
                // matches rows by their position from one render to the next.
                foreach (var row in DisplayedItems)
                {
                    bool hasDiff = row.Difference != 0;
                    string rowStyle = "";
                    if (hasDiff)
                    {
                        // A faint green tint marks a surplus row and a faint red tint marks a
                        // shortage; rows with no difference keep an empty style.
                        rowStyle = row.Difference > 0 ? "background-color: rgba(52, 168, 83, 0.07);" : "background-color: rgba(234, 67, 53, 0.07);";
                    }

                    builder.OpenElement(106, "tr");
                    builder.AddAttribute(107, "style", rowStyle);

                    builder.OpenElement(108, "td");
                    builder.AddAttribute(109, "class", "text-center text-muted small ps-3 font-monospace");
                    builder.AddContent(110, rowNumber++);
                    builder.CloseElement();

                    builder.OpenElement(111, "td");
                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "fw-semibold text-main text-truncate");
                    builder.AddAttribute(114, "style", "max-width: 320px;");
                    builder.AddAttribute(115, "title", row.Name);
                    builder.AddContent(116, row.Name);
                    builder.CloseElement();
                    // The classifier line is emitted only for rows that have a non-empty code.
                    if (!string.IsNullOrEmpty(row.ClassifierCode))
                    {
                        builder.OpenElement(117, "div");
                        builder.AddAttribute(118, "class", "font-monospace text-muted small mt-0.5");
                        builder.AddAttribute(119, "style", "font-size: 0.72rem;");
                        builder.AddContent(120, "Код: ");
                        builder.AddContent(121, row.ClassifierCode);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(122, "td");
                    builder.AddAttribute(123, "class", "text-center font-monospace text-secondary");
                    builder.AddAttribute(124, "style", "font-size: 0.84rem;");
                    // "N3" shows three decimals, which matches the 0.001 step of the count input.
                    builder.AddContent(125, row.BookQuantity.ToString("N3"));
                    builder.AddContent(126, " ");
                    builder.OpenElement(127, "span");
                    builder.AddAttribute(128, "class", "text-muted small");
                    builder.AddContent(129, row.Unit);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(130, "td");
                    builder.AddAttribute(131, "class", "text-center");
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "class", "input-group input-group-sm mx-auto");
                    builder.AddAttribute(134, "style", "width: 130px;");
                    builder.OpenElement(135, "input");
                    builder.AddAttribute(136, "type", "number");
                    builder.AddAttribute(137, "class", "form-control text-center font-monospace fw-bold");
                    builder.AddAttribute(138, "style", "padding: 4px 6px; font-size: 0.86rem;");
                    builder.AddAttribute(139, "step", "0.001");
                    builder.AddAttribute(140, "disabled", isSaving);
                    // The invariant culture keeps the decimal point as '.', which number inputs
                    // require; a UI culture that uses a comma would otherwise write "2,5" and the
                    // browser would not accept it.
                    builder.AddAttribute(141, "value", BindConverter.FormatValue(row.ActualQuantity, CultureInfo.InvariantCulture));
                    // The binder fires on oninput rather than onchange, so each keystroke writes
                    // to the row's DTO and re-renders its difference and the summary cards. The
                    // lambda captures this iteration's row.
                    builder.AddAttribute(142, "oninput", EventCallback.Factory.CreateBinder(this, value => row.ActualQuantity = value, row.ActualQuantity, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.OpenElement(143, "span");
                    builder.AddAttribute(144, "class", "input-group-text font-monospace small px-2");
                    builder.AddContent(145, row.Unit);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(146, "td");
                    builder.AddAttribute(147, "class", "text-center font-monospace fw-semibold");
                    builder.AddAttribute(148, "style", "font-size: 0.84rem;");
                    // The zero case is fixed markup, "0.000", not culture-formatted text.
                    if (row.Difference == 0)
                    {
                        builder.AddMarkupContent(149, "<span class=\"text-muted\">0.000</span>");
                    }
                    else if (row.Difference > 0)
                    {
                        builder.OpenElement(150, "span");
                        builder.AddAttribute(151, "style", "color: var(--success, #34a853);");
                        builder.AddContent(152, "+");
                        // As with the sums, a surplus gets an explicit "+" because "N3" prints a
                        // sign only for negatives.
                        builder.AddContent(153, row.Difference.ToString("N3"));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(154, "span");
                        builder.AddAttribute(155, "style", "color: var(--danger, #ea4335);");
                        builder.AddContent(156, row.Difference.ToString("N3"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(157, "td");
                    builder.AddAttribute(158, "class", "text-end font-monospace text-muted");
                    builder.AddAttribute(159, "style", "font-size: 0.82rem;");
                    builder.AddContent(160, row.UnitCost.ToString("N2"));
                    builder.AddContent(161, " ₴");
                    builder.CloseElement();

                    builder.OpenElement(162, "td");
                    builder.AddAttribute(163, "class", "text-end font-monospace fw-semibold pe-3");
                    builder.AddAttribute(164, "style", "font-size: 0.84rem;");
                    // Same three-way split as the difference cell, but on the money value with two
                    // decimals and the hryvnia sign.
                    if (row.DifferenceSum == 0)
                    {
                        builder.AddMarkupContent(165, "<span class=\"text-muted\">0.00 ₴</span>");
                    }
                    else if (row.DifferenceSum > 0)
                    {
                        builder.OpenElement(166, "span");
                        builder.AddAttribute(167, "style", "color: var(--success, #34a853);");
                        builder.AddContent(168, "+");
                        builder.AddContent(169, row.DifferenceSum.ToString("N2"));
                        builder.AddContent(170, " ₴");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(171, "span");
                        builder.AddAttribute(172, "style", "color: var(--danger, #ea4335);");
                        builder.AddContent(173, row.DifferenceSum.ToString("N2"));
                        builder.AddContent(174, " ₴");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Drawn after whichever content branch was taken, so both load errors and save errors
            // appear below the table.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "p-2.5 px-3 mt-3 rounded-3 d-flex align-items-center gap-2");
                builder.AddAttribute(177, "style", "background-color: var(--danger-subtle); border: 1px solid rgba(234, 67, 53, 0.3); color: var(--danger, #f28b82); font-size: 0.84rem;");
                builder.AddMarkupContent(178, "<i class=\"bi bi-exclamation-octagon-fill flex-shrink-0\"></i>");
                builder.OpenElement(179, "span");
                builder.AddAttribute(180, "class", "flex-grow-1");
                builder.AddContent(181, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// The footer has two groups: the reset button on the left, and cancel and submit on the
        /// right.
        /// </summary>
        private void BuildFooter(RenderTreeBuilder builder)
        {
            // Evaluated once per render: reset and submit are disabled while saving, while
            // loading, or when there are no items; cancel is disabled only while saving.
            bool actionsDisabled = isSaving || isLoading || !items.Any();

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center w-100");

            builder.OpenElement(2, "div");
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "btn btn-secondary d-inline-flex align-items-center gap-1.5");
            builder.AddAttribute(6, "style", "font-size: 0.82rem;");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetActualToBook));
            builder.AddAttribute(8, "disabled", actionsDisabled);
            builder.AddMarkupContent(9, "<i class=\"bi bi-arrow-counterclockwise\" style=\"color: var(--primary-accent, #4285f4);\"></i>");
            builder.AddMarkupContent(10, "<span>Зрівняти факт з обліком</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "d-flex align-items-center gap-2");

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "btn btn-secondary px-3");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(17, "disabled", isSaving);
            builder.AddContent(18, "Скасувати");
            builder.CloseElement();

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "btn btn-primary px-3 d-inline-flex align-items-center gap-2");
            builder.AddAttribute(22, "disabled", actionsDisabled);
            // isSaving is set before the first await in SaveAuditAsync, so the first render after
            // the click disables this button and switches it to the spinner.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAuditAsync));
            if (isSaving)
            {
                builder.AddMarkupContent(24, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
                builder.AddMarkupContent(25, "<span>Проведення...</span>");
            }
            else
            {
                builder.AddMarkupContent(26, "<i class=\"bi bi-check2-circle\"></i>");
                builder.AddMarkupContent(27, "<span>Провести інвентаризацію</span>");
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs on every parameter update from the parent. The empty-items check stops a re-render
        /// from replacing counts the user has already typed. An empty draft leaves items empty, so
        /// the next parameter update asks for it again, and a changed CompanyId does not reload
        /// while items are present.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (IsOpen && CompanyId > 0 && !items.Any())
            {
                await LoadDraftAsync();
            }
        }

        /// <summary>
        /// The date input sends a yyyy-MM-dd string, parsed with the current culture; a cleared or
        /// unparsable value leaves auditDate unchanged.
        /// </summary>
        private void OnAuditDateChanged(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var d))
            {
                // The time part is dropped and the result is tagged UTC without conversion,
                // matching how the field is first set.
                auditDate = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            }
        }

        private async Task LoadDraftAsync()
        {
            // Takes a new version before the first await; if another load or CloseModal increments
            // the counter meanwhile, this call's result is dropped.
            var version = ++loadVersion;
            isLoading = true;
            errorMessage = null;

            try
            {
                var list = await StockService.GetInventoryDraftAsync(CompanyId);
                // A stale result is discarded without touching items, errorMessage or isLoading,
                // which belong to the newer load or to the close.
                if (version != loadVersion)
                {
                    return;
                }
                // A null response is treated as an empty draft, so the rest of the code never sees
                // a null list.
                items = list ?? new List<InventoryAuditItemDto>();
            }
            catch (Exception ex)
            {
                // Only the current load reports its failure, with the exception message appended
                // to a fixed prefix.
                if (version == loadVersion)
                {
                    errorMessage = "Помилка завантаження залишків: " + ex.Message;
                }
            }
            finally
            {
                // isLoading is cleared only by the load that still owns it; after CloseModal it
                // has already been set to false there.
                if (version == loadVersion)
                {
                    isLoading = false;
                }
            }
        }

        /// <summary>
        /// Copies the book quantity into the actual quantity for every item, including rows hidden
        /// by the filter, so every difference becomes whatever the DTO reports for equal
        /// quantities.
        /// </summary>
        private void ResetActualToBook()
        {
            foreach (var item in items)
            {
                item.ActualQuantity = item.BookQuantity;
            }
        }

        /// <summary>
        /// Sends the whole items list, including rows with no difference, together with the date
        /// and the comment, and has no version check of its own.
        /// </summary>
        private async Task SaveAuditAsync()
        {
            isSaving = true;
            errorMessage = null;

            try
            {
                await StockService.SaveInventoryAuditAsync(CompanyId, auditDate, items, comment);

                Toast.ShowSuccess("Акт інвентаризації успішно проведено!", "Успішно");

                // The parent's OnSaved runs before CloseModal clears the items, so a parent that
                // refreshes on save does so while the modal still holds its data.
                await OnSaved.InvokeAsync();
                await CloseModal();
            }
            catch (Exception ex)
            {
                // On failure the service exception's message is shown as is; the modal stays open
                // with the user's counts intact, so saving can be retried.
                errorMessage = ex.Message;
            }
            finally
            {
                // Runs after success too, by which point CloseModal has already reset the rest of
                // the state.
                isSaving = false;
            }
        }

        /// <summary>
        /// Clears the items, comment, error and filter so the next open starts fresh and
        /// OnParametersSetAsync sees an empty list and loads again; auditDate is not reset.
        /// Incrementing loadVersion makes any load still in flight discard its result.
        /// </summary>
        private async Task CloseModal()
        {
            loadVersion++;
            isLoading = false;
            items.Clear();
            comment = string.Empty;
            errorMessage = null;
            filterMode = "all";
            await OnClose.InvokeAsync();
        }
    }
}

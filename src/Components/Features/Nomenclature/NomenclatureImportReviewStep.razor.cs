/*
 * Shows the parsed import rows as a selectable preview table with a toolbar above it, and lets the
 * user choose which rows to keep. The parent supplies the row list and two callbacks. The
 * component never copies the list, so the select-all handler and the per-row checkboxes write
 * IsSelected straight onto the parent's item objects. The counters, the header checkbox state and
 * the row dimming are recomputed from those flags on every render, so they stay in step with each
 * toggle. The two toolbar buttons only forward clicks to the parent's callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.NomenclatureParsers;
using ElbeDor.Helpers;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.Nomenclature
{
    public class NomenclatureImportReviewStep : ComponentBase
    {
        /// <summary>
        /// Defaults to an empty list so the counters, the select-all check and the row loop work
        /// before the parent sets it; the items are edited in place, not copied.
        /// </summary>
        [Parameter] public List<NomenclaturePreviewItemDto> Items { get; set; } = new();
        [Parameter] public EventCallback OnOpenMapping { get; set; }
        [Parameter] public EventCallback OnResetFile { get; set; }

        /// <summary>
        /// False for an empty list because of the Any check, so the header box is unchecked when
        /// there is nothing to select; with 3 rows and 2 selected it is also false, and it turns
        /// true only once the third row is ticked.
        /// </summary>
        private bool IsAllSelected => Items.Any() && Items.All(i => i.IsSelected);

        /// <summary>
        /// Sets every row to the header checkbox's new state; the rows read IsSelected on the next
        /// render, which Blazor runs after this handler because the callback is created with this
        /// component as receiver.
        /// </summary>
        private void ToggleSelectAll(ChangeEventArgs e)
        {
            // A checkbox change carries a bool; a null value is taken as unchecked, so every row
            // is cleared.
            var val = (bool?)e.Value ?? false;
            foreach (var i in Items)
            {
                i.IsSelected = val;
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position and must stay constant and unique,
        /// because the diff matches frames by them; inside the row loop each iteration reuses 61 to
        /// 118, so rows are compared by position, as no keys are set.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column h-100 gap-3");

            // Toolbar with counters and actions
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-toolbar-card flex-shrink-0");

            builder.OpenElement(4, "div");
            builder.AddMarkupContent(5, "<h6 class=\"fw-semibold mb-0 text-main\" style=\"font-size: 0.95rem;\">Попередній перегляд номенклатури</h6>");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "page-subtitle mt-0.5");
            builder.AddAttribute(8, "style", "font-size: 0.78rem;");
            builder.AddMarkupContent(9, "Позицій знайдено: ");
            builder.OpenElement(10, "strong");
            builder.AddAttribute(11, "class", "text-main");
            builder.AddContent(12, Items.Count);
            builder.CloseElement();
            builder.AddMarkupContent(13, " | Нових: ");
            builder.OpenElement(14, "strong");
            builder.AddAttribute(15, "style", "color: var(--success, #34a853);");
            // The new and update counts split the list on ExistsInDb, so they always sum to the
            // total: 10 rows with 3 already in the database shows 10, 7 and 3.
            builder.AddContent(16, Items.Count(i => !i.ExistsInDb));
            builder.CloseElement();
            builder.AddMarkupContent(17, " | Оновлення: ");
            builder.OpenElement(18, "strong");
            builder.AddAttribute(19, "style", "color: var(--primary-accent, #4285f4);");
            builder.AddContent(20, Items.Count(i => i.ExistsInDb));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5");
            // Adapts the parent's parameterless callback to the button's click event, so a click
            // runs the parent's handler.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenMapping));
            builder.AddMarkupContent(27, "<i class=\"bi bi-sliders\"></i>");
            builder.AddMarkupContent(28, "<span>Змінити колонки</span>");
            builder.CloseElement();
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnResetFile));
            builder.AddMarkupContent(33, "<i class=\"bi bi-arrow-repeat\"></i>");
            builder.AddMarkupContent(34, "<span>Інший файл</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Preview table
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "page-table-card flex-grow-1");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "table-scroll-area");
            builder.OpenElement(39, "table");
            builder.AddAttribute(40, "class", "custom-table");
            builder.AddAttribute(41, "style", "font-size: 0.85rem;");

            builder.OpenElement(42, "thead");
            builder.OpenElement(43, "tr");
            builder.OpenElement(44, "th");
            builder.AddAttribute(45, "style", "width: 44px;");
            builder.AddAttribute(46, "class", "text-center ps-3 col-fixed");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "checkbox");
            builder.AddAttribute(49, "class", "form-check-input");
            builder.AddAttribute(50, "style", "cursor: pointer;");
            // Recomputed each render from the rows, so ticking the last unselected row also shows
            // the header as checked without any extra state.
            builder.AddAttribute(51, "checked", IsAllSelected);
            builder.AddAttribute(52, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSelectAll));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "<th style=\"width: 100px;\">Тип</th>");
            builder.AddMarkupContent(54, "<th>Найменування</th>");
            builder.AddMarkupContent(55, "<th>Категорія</th>");
            builder.AddMarkupContent(56, "<th style=\"width: 90px;\" class=\"text-center\">Од. вим.</th>");
            builder.AddMarkupContent(57, "<th style=\"width: 140px;\" class=\"text-end\">Ціна (грн)</th>");
            builder.AddMarkupContent(58, "<th>Код / Артикул</th>");
            builder.AddMarkupContent(59, "<th style=\"width: 110px;\" class=\"text-center pe-3\">Статус</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(60, "tbody");
            foreach (var item in Items)
            {
                builder.OpenElement(61, "tr");
                // Unselected rows stay visible but dimmed, so the user can tick them again.
                builder.AddAttribute(62, "style", !item.IsSelected ? "opacity: 0.4;" : "");

                builder.OpenElement(63, "td");
                builder.AddAttribute(64, "class", "text-center ps-3 col-fixed");
                builder.OpenElement(65, "input");
                builder.AddAttribute(66, "type", "checkbox");
                builder.AddAttribute(67, "class", "form-check-input");
                builder.AddAttribute(68, "style", "cursor: pointer;");
                builder.AddAttribute(69, "checked", BindConverter.FormatValue(item.IsSelected));
                // The binder writes the checkbox value into this row's item, and
                // SetUpdatesAttributeName tells the renderer that the browser has already changed
                // checked, so the next diff does not undo the user's click; each iteration's
                // lambda captures its own foreach item.
                builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, value => item.IsSelected = value, item.IsSelected));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(71, "td");
                builder.OpenElement(72, "span");
                // Only the Service type gets the info style; every other type value falls back to
                // the primary style.
                builder.AddAttribute(73, "class", "badge-custom-pill " + (item.Type == NomenclatureType.Service ? "badge-pill-info" : "badge-pill-primary"));
                builder.AddAttribute(74, "style", "font-size: 0.7rem;");
                builder.AddContent(75, item.Type.ToDisplayName());
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(76, "td");
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "fw-semibold text-main text-truncate");
                builder.AddAttribute(79, "style", "max-width: 320px; line-height: 1.3;");
                builder.AddAttribute(80, "title", item.Name);
                builder.AddContent(81, item.Name);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(82, "td");
                // Whitespace-only categories count as empty and show a dash instead of a blank
                // pill.
                if (!string.IsNullOrWhiteSpace(item.Category))
                {
                    builder.OpenElement(83, "span");
                    builder.AddAttribute(84, "class", "badge-custom-pill font-monospace");
                    builder.AddAttribute(85, "style", "font-size: 0.72rem;");
                    builder.AddContent(86, item.Category);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(87, "<span class=\"text-muted small\">—</span>");
                }
                builder.CloseElement();

                builder.OpenElement(88, "td");
                builder.AddAttribute(89, "class", "text-center font-monospace text-secondary");
                builder.AddAttribute(90, "style", "font-size: 0.8rem;");
                builder.AddContent(91, item.Unit);
                builder.CloseElement();

                builder.OpenElement(92, "td");
                builder.AddAttribute(93, "class", "text-end font-monospace");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "fw-semibold");
                builder.AddAttribute(96, "style", "color: var(--success, #34a853); font-size: 0.84rem;");
                // N2 gives two decimals with the current culture's separators: 1234.5 prints as
                // 1,234.50 under an invariant-style culture.
                builder.AddContent(97, item.Price.ToString("N2"));
                builder.AddMarkupContent(98, " ₴");
                builder.CloseElement();
                // The old price is shown struck through only for rows already in the database
                // whose stored price differs; with old 100 and new 120 the cell shows 120.00 above
                // a crossed-out 100.00, while an equal price or a new row shows just the one line.
                if (item.ExistsInDb && item.OldPrice.HasValue && item.OldPrice.Value != item.Price)
                {
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "text-muted small text-decoration-line-through mt-0.5");
                    builder.AddAttribute(101, "style", "font-size: 0.72rem;");
                    builder.AddContent(102, item.OldPrice.Value.ToString("N2"));
                    builder.AddMarkupContent(103, " ₴");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(104, "td");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "small font-monospace");
                builder.AddAttribute(107, "style", "font-size: 0.76rem; line-height: 1.25;");
                // These checks use IsNullOrEmpty, so, unlike the category cell, a whitespace-only
                // code or article still renders its line.
                if (!string.IsNullOrEmpty(item.ClassifierCode))
                {
                    builder.OpenElement(108, "div");
                    builder.AddContent(109, item.ClassifierCode);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(item.Article))
                {
                    builder.OpenElement(110, "div");
                    builder.AddAttribute(111, "class", "text-muted");
                    builder.AddMarkupContent(112, "Арт: ");
                    builder.AddContent(113, item.Article);
                    builder.CloseElement();
                }
                // The dash appears only when neither value is present, so the cell never renders
                // empty.
                if (string.IsNullOrEmpty(item.ClassifierCode) && string.IsNullOrEmpty(item.Article))
                {
                    builder.AddMarkupContent(114, "<span class=\"text-muted\">—</span>");
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "class", "text-center pe-3");
                // The status badge reads the same ExistsInDb flag as the toolbar counters, so the
                // number of badges of each kind matches those counts.
                if (item.ExistsInDb)
                {
                    builder.AddMarkupContent(117, "<span class=\"badge-custom-pill badge-pill-warning\" style=\"font-size: 0.68rem;\">Оновлення</span>");
                }
                else
                {
                    builder.AddMarkupContent(118, "<span class=\"badge-custom-pill badge-pill-success\" style=\"font-size: 0.68rem;\">+Новий</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            // Closes the table, the scroll area, the table card and the root div, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

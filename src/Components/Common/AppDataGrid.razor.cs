/*
 * Wraps a Syncfusion SfGrid with fixed defaults (text wrapping, lines on both axes, full width and
 * height, hover) and passes through the caller's data, sorting, selection and paging switches.
 * Column definitions come in through ChildContent and totals through Aggregates; each is placed
 * inside the matching grid container. On every render, IsPagerHidden counts the data as cheaply as
 * it can and, when everything fits on one page, adds the sf-hide-pager class to the wrapper div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Common
{
    public class AppDataGrid<TValue> : ComponentBase
    {
        /// <summary>
        /// Defaults to an empty sequence, but a caller can still bind null, which IsPagerHidden
        /// treats as having no pager.
        /// </summary>
        [Parameter] public IEnumerable<TValue> DataSource { get; set; } = Enumerable.Empty<TValue>();
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter] public RenderFragment? Aggregates { get; set; }
        [Parameter] public bool AllowSorting { get; set; } = true;
        [Parameter] public bool AllowSelection { get; set; } = false;
        [Parameter] public bool AllowPaging { get; set; } = true;
        /// <summary>
        /// Initial page size for GridPageSettings. The size picker always offers 25, 50 and 100,
        /// whatever this is set to.
        /// </summary>
        [Parameter] public int PageSize { get; set; } = 25;

        // Визначення, чи треба приховати нижній пейджер (якщо даних помістилося рівно або менше ніж на 1 повну сторінку)
        private bool IsPagerHidden
        {
            get
            {
                if (!AllowPaging || DataSource == null) return true;

                // Якщо ми можемо швидко порахувати елементи без повного проходу (наприклад, у List<T>)
                if (DataSource is IReadOnlyCollection<TValue> collection)
                {
                    // The limit is inclusive: with PageSize 25, a count of 25 hides the pager and
                    // a count of 26 shows it.
                    return collection.Count <= PageSize;
                }
                if (DataSource is ICollection<TValue> iCollection)
                {
                    return iCollection.Count <= PageSize;
                }

                // Перевірка кількості без перебору для лінивих IEnumerable
                if (DataSource.TryGetNonEnumeratedCount(out var count))
                {
                    // Every branch uses the same inclusive test. The final fallback reads at most
                    // PageSize + 1 items, which is 26 for the default, so even a long lazy
                    // sequence is decided without walking all of it.
                    return count <= PageSize;
                }

                // Останній резерв: перебираємо тільки перші (PageSize + 1) записів
                return DataSource.Take(PageSize + 1).Count() <= PageSize;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "custom-sf-grid-wrapper " + (IsPagerHidden ? "sf-hide-pager" : ""));

            builder.OpenComponent<SfGrid<TValue>>(2);
            builder.AddComponentParameter(3, "DataSource", DataSource);
            builder.AddComponentParameter(4, "AllowSorting", AllowSorting);
            builder.AddComponentParameter(5, "AllowSelection", AllowSelection);
            builder.AddComponentParameter(6, "AllowPaging", AllowPaging);
            builder.AddComponentParameter(7, "AllowTextWrap", true);
            builder.AddComponentParameter(8, "GridLines", GridLine.Both);
            builder.AddComponentParameter(9, "Width", "100%");
            builder.AddComponentParameter(10, "Height", "100%");
            builder.AddComponentParameter(11, "EnableHover", true);
            // Grid settings are emitted as child components of SfGrid inside one ChildContent
            // fragment. Sorting can be cleared back to unsorted, and text wrapping applies to cell
            // content.
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(gridContent =>
            {
                gridContent.OpenComponent<GridSortSettings>(13);
                gridContent.AddComponentParameter(14, "AllowUnsort", true);
                gridContent.CloseComponent();

                gridContent.OpenComponent<GridTextWrapSettings>(15);
                gridContent.AddComponentParameter(16, "WrapMode", WrapMode.Content);
                gridContent.CloseComponent();

                // Page settings are added only when paging is enabled, so PageSize has no effect
                // otherwise.
                if (AllowPaging)
                {
                    gridContent.OpenComponent<GridPageSettings>(17);
                    gridContent.AddComponentParameter(18, "PageSize", PageSize);
                    gridContent.AddComponentParameter(19, "PageSizes", new int[] { 25, 50, 100 });
                    gridContent.CloseComponent();
                }

                // The aggregates container is rendered only when the caller supplies content for
                // it.
                if (Aggregates != null)
                {
                    gridContent.OpenComponent<GridAggregates>(20);
                    gridContent.AddAttribute(21, "ChildContent", (RenderFragment)(aggregatesContent =>
                    {
                        aggregatesContent.AddContent(22, Aggregates);
                    }));
                    gridContent.CloseComponent();
                }

                // ChildContent always lands inside GridColumns, so it should hold column
                // definitions rather than arbitrary markup.
                gridContent.OpenComponent<GridColumns>(23);
                gridContent.AddAttribute(24, "ChildContent", (RenderFragment)(columnsContent =>
                {
                    columnsContent.AddContent(25, ChildContent);
                }));
                gridContent.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}

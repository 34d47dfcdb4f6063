// Stand-in for the Syncfusion Blazor data grid (Syncfusion.Blazor.Grids): SfGrid<TValue> with the column, sort, text-wrap,
// page and aggregate parts the program sets. It renders a plain HTML table: header (text or template), one row per item
// (cell template or the dotted Field path), header-click sorting, a pager and one footer row of aggregate templates.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Syncfusion.Blazor.Grids;

public enum TextAlign { Left, Right, Center, Justify }
/// <summary>
/// This stub's GridLine has only Both, and the grid never reads GridLines: every table gets
/// e-lines-both. Syncfusion also has Default, None, Horizontal and Vertical, and draws the lines
/// from that setting.
/// </summary>
public enum GridLine { Both }
public enum WrapMode { Content }
/// <summary>
/// Only Custom exists here and no aggregate is ever computed. Syncfusion also has Sum, Average,
/// Min, Max, Count and others, which it works out itself.
/// </summary>
public enum AggregateType { Custom }

/// <summary>What the grid's parts see through the cascading value; SfGrid&lt;TValue&gt; is the only implementation.</summary>
public abstract class GridParent : ComponentBase
{
    internal readonly List<GridColumn> Columns = new();
    internal readonly List<GridAggregateColumn> AggregateColumns = new();
    internal bool AllowUnsort, WrapContent;
    internal int PageSize = 12, AppliedPageSize;
    internal int[] PageSizes = Array.Empty<int>();
    // Set by the view component; parts call Refresh when they register or get new parameters.
    internal Action? Refresh;
}

public class SfGrid<TValue> : GridParent
{
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Parameter] public IEnumerable<TValue> DataSource { get; set; } = Enumerable.Empty<TValue>();
    [Parameter] public bool AllowSorting { get; set; }
    /// <summary>
    /// This stub ignores it: rows are not selected on click. Syncfusion selects and highlights
    /// them.
    /// </summary>
    [Parameter] public bool AllowSelection { get; set; }
    [Parameter] public bool AllowPaging { get; set; }
    [Parameter] public bool AllowTextWrap { get; set; }
    [Parameter] public GridLine GridLines { get; set; }
    [Parameter] public string Width { get; set; } = "auto";
    [Parameter] public string Height { get; set; } = "auto";
    [Parameter] public bool EnableHover { get; set; } = true;
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal GridColumn? SortColumn;
    internal bool SortDescending;
    internal int Page = 1;
    /// <summary>
    /// Without a registered localizer the raw key, such as Grid_EmptyRecord, is shown. Syncfusion
    /// falls back to its built-in English texts.
    /// </summary>
    internal string Text(string key) => Services.GetService<ISyncfusionStringLocalizer>()?.GetText(key) ?? key;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The parts render nothing themselves; they register with this grid. The table is a separate component
        // placed after them, so a sort or page click re-renders the table only, not the parts.
        builder.OpenComponent<CascadingValue<GridParent>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.OpenComponent<GridView<TValue>>(4);
        builder.AddComponentParameter(5, "Grid", this);
        builder.CloseComponent();
    }
}

/// <summary>Draws the table of one SfGrid from its registered columns.</summary>
internal class GridView<TValue> : ComponentBase
{
    [Parameter] public SfGrid<TValue> Grid { get; set; } = null!;

    protected override void OnInitialized() => Grid.Refresh = StateHasChanged;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var g = Grid;
        var columns = g.Columns.Where(c => c.Visible).ToList();
        var rows = (g.DataSource ?? Enumerable.Empty<TValue>()).ToList();
        if (g.SortColumn != null && g.Columns.Contains(g.SortColumn) && g.SortColumn.Field != null)
        {
            var field = g.SortColumn.Field;
            rows = (g.SortDescending ? rows.OrderByDescending(r => GridColumn.Read(r, field), Comparer<object?>.Default)
                                     : rows.OrderBy(r => GridColumn.Read(r, field), Comparer<object?>.Default)).ToList();
        }
        int total = rows.Count, pageCount = 1;
        if (g.AllowPaging)
        {
            pageCount = Math.Max(1, (total + g.PageSize - 1) / g.PageSize);
            g.Page = Math.Clamp(g.Page, 1, pageCount);
            rows = rows.Skip((g.Page - 1) * g.PageSize).Take(g.PageSize).ToList();
        }

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-grid" + (g.EnableHover ? " e-gridhover" : "") + (g.AllowTextWrap && g.WrapContent ? " e-wrap" : "") + " e-lines-both");
        b.AddAttribute(2, "style", $"width:{g.Width};height:{g.Height}");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "e-gridcontent");
        b.OpenElement(5, "table");
        b.AddAttribute(6, "class", "e-table");

        b.OpenElement(7, "thead");
        b.OpenElement(8, "tr");
        foreach (var col in columns)
        {
            var sortable = g.AllowSorting && col.AllowSorting && col.Field != null;
            b.OpenElement(9, "th");
            b.AddAttribute(10, "style", col.Style());
            if (sortable)
            {
                b.AddAttribute(11, "class", "e-sortable");
                b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CycleSort(col)));
            }
            if (col.HeaderTemplate != null) b.AddContent(13, col.HeaderTemplate(col));
            else b.AddContent(14, col.HeaderText);
            if (g.SortColumn == col)
            {
                b.OpenElement(15, "span");
                b.AddAttribute(16, "class", "e-sort-icon");
                b.AddAttribute(17, "title", g.Text(g.SortDescending ? "Grid_SortDescending" : "Grid_SortAscending"));
                b.AddContent(18, g.SortDescending ? " ▼" : " ▲");
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(19, "tbody");
        if (total == 0)
        {
            b.OpenElement(20, "tr");
            b.OpenElement(21, "td");
            b.AddAttribute(22, "class", "e-emptyrow");
            b.AddAttribute(23, "colspan", Math.Max(1, columns.Count));
            b.AddContent(24, g.Text("Grid_EmptyRecord"));
            b.CloseElement();
            b.CloseElement();
        }
        foreach (var item in rows)
        {
            b.OpenElement(25, "tr");
            foreach (var col in columns)
            {
                b.OpenElement(26, "td");
                b.AddAttribute(27, "style", col.Style());
                if (col.Template != null) b.AddContent(28, col.Template(item!));
                else if (col.Field != null) b.AddContent(29, GridColumn.Read(item, col.Field)?.ToString());
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        if (g.AggregateColumns.Count > 0)
        {
            b.OpenElement(30, "tfoot");
            b.OpenElement(31, "tr");
            foreach (var col in columns)
            {
                var agg = g.AggregateColumns.FirstOrDefault(a => a.Field != null && a.Field == col.Field);
                b.OpenElement(32, "td");
                b.AddAttribute(33, "style", col.Style());
                // The footer template receives the GridAggregateColumn itself, not Syncfusion's
                // AggregateTemplateContext with the computed values.
                if (agg?.FooterTemplate != null) b.AddContent(34, agg.FooterTemplate(agg));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        if (g.AllowPaging) RenderPager(b, total, pageCount);
        b.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder b, int total, int pageCount)
    {
        var g = Grid;
        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "e-pager");
        PagerButton(b, "«", "Pager_firstPageTooltip", 1, g.Page > 1);
        PagerButton(b, "‹", "Pager_previousPageTooltip", g.Page - 1, g.Page > 1);
        // At most five page numbers are shown around the current page. Syncfusion shows the
        // PageSettings PageCount number of them, 8 by default.
        var first = Math.Max(1, Math.Min(g.Page - 2, pageCount - 4));
        for (var p = first; p <= Math.Min(pageCount, first + 4); p++)
            PagerButton(b, p.ToString(CultureInfo.InvariantCulture), null, p, true, p == g.Page);
        PagerButton(b, "›", "Pager_nextPageTooltip", g.Page + 1, g.Page < pageCount);
        PagerButton(b, "»", "Pager_lastPageTooltip", pageCount, g.Page < pageCount);
        if (g.PageSizes.Length > 0)
        {
            b.OpenElement(47, "select");
            b.AddAttribute(48, "class", "e-pagesizes");
            b.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                g.PageSize = int.Parse((string)e.Value!, CultureInfo.InvariantCulture);
                g.Page = 1;
            }));
            foreach (var size in g.PageSizes)
            {
                b.OpenElement(50, "option");
                b.AddAttribute(51, "value", size.ToString(CultureInfo.InvariantCulture));
                b.AddAttribute(52, "selected", size == g.PageSize);
                b.AddContent(53, size);
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(54, "span");
            b.AddContent(55, " " + g.Text("Pager_pagerDropDown"));
            b.CloseElement();
        }
        b.OpenElement(56, "span");
        b.AddAttribute(57, "class", "e-pagerinfo");
        b.AddContent(58, string.Format(CultureInfo.CurrentCulture, g.Text("Pager_currentPageInfo"), g.Page, pageCount, total));
        b.CloseElement();
        b.CloseElement();
    }

    private void PagerButton(RenderTreeBuilder b, string label, string? tooltipKey, int page, bool enabled, bool current = false)
    {
        b.OpenElement(60, "button");
        b.AddAttribute(61, "type", "button");
        b.AddAttribute(62, "class", current ? "e-pagerbtn e-currentpage" : "e-pagerbtn");
        if (tooltipKey != null) b.AddAttribute(63, "title", Grid.Text(tooltipKey));
        b.AddAttribute(64, "disabled", !enabled);
        b.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Grid.Page = page));
        b.AddContent(66, label);
        b.CloseElement();
    }

    // Ascending, then descending, then (with AllowUnsort) back to the data source's order.
    private void CycleSort(GridColumn col)
    {
        var g = Grid;
        if (g.SortColumn != col) (g.SortColumn, g.SortDescending) = (col, false);
        else if (!g.SortDescending) g.SortDescending = true;
        else if (g.AllowUnsort) g.SortColumn = null;
        else g.SortDescending = false;
    }
}

/// <summary>A part of the grid that finds the nearest grid through the cascading value.</summary>
public abstract class GridPart : ComponentBase
{
    [CascadingParameter] internal GridParent? Grid { get; set; }
}

/// <summary>GridColumns, GridAggregates, GridAggregate, GridAggregateColumns: containers that only render their content,
/// so they may also be nested in one another.</summary>
public abstract class GridContainer : GridPart
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

public class GridColumns : GridContainer { }
public class GridAggregates : GridContainer { }
public class GridAggregate : GridContainer { }
public class GridAggregateColumns : GridContainer { }

public class GridColumn : GridPart, IDisposable
{
    [Parameter] public string? Field { get; set; }
    [Parameter] public string? HeaderText { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? MinWidth { get; set; }
    [Parameter] public TextAlign TextAlign { get; set; }
    [Parameter] public bool AllowSorting { get; set; } = true;
    /// <summary>
    /// This stub never reads it. In Syncfusion it marks the key column that editing and selection
    /// rely on.
    /// </summary>
    [Parameter] public bool IsPrimaryKey { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public RenderFragment<object>? Template { get; set; }
    [Parameter] public RenderFragment<object>? HeaderTemplate { get; set; }

    // Registered once, in declaration order; later renders update this same object.
    protected override void OnInitialized() => Grid?.Columns.Add(this);
    protected override void OnParametersSet() => Grid?.Refresh?.Invoke();
    public void Dispose() { Grid?.Columns.Remove(this); Grid?.Refresh?.Invoke(); }

    internal string Style()
    {
        static string Px(string v) => v.All(c => char.IsDigit(c) || c == '.') ? v + "px" : v;
        var align = TextAlign switch { TextAlign.Right => "right", TextAlign.Center => "center", _ => "left" };
        return $"text-align:{align};" + (string.IsNullOrEmpty(Width) ? "" : $"width:{Px(Width)};")
            + (string.IsNullOrEmpty(MinWidth) ? "" : $"min-width:{Px(MinWidth)};");
    }

    // Reads a dotted property path ("Employee.FullName"); null when a step is null or missing.
    internal static object? Read(object? item, string path)
    {
        foreach (var name in path.Split('.'))
            item = item?.GetType().GetProperty(name)?.GetValue(item);
        return item;
    }
}

public class GridAggregateColumn : GridPart, IDisposable
{
    [Parameter] public string? Field { get; set; }
    [Parameter] public AggregateType Type { get; set; }
    [Parameter] public RenderFragment<object>? FooterTemplate { get; set; }

    protected override void OnInitialized() => Grid?.AggregateColumns.Add(this);
    protected override void OnParametersSet() => Grid?.Refresh?.Invoke();
    public void Dispose() { Grid?.AggregateColumns.Remove(this); Grid?.Refresh?.Invoke(); }
}

public class GridSortSettings : GridPart
{
    [Parameter] public bool AllowUnsort { get; set; }
    protected override void OnParametersSet() { if (Grid != null) Grid.AllowUnsort = AllowUnsort; }
}

public class GridTextWrapSettings : GridPart
{
    [Parameter] public WrapMode WrapMode { get; set; }
    protected override void OnParametersSet() { if (Grid != null) Grid.WrapContent = WrapMode == WrapMode.Content; }
}

public class GridPageSettings : GridPart
{
    [Parameter] public int PageSize { get; set; } = 12;
    [Parameter] public object? PageSizes { get; set; }

    protected override void OnParametersSet()
    {
        if (Grid == null) return;
        // PageSize is the starting size: a size the user picked in the pager stays until the caller passes another one.
        if (PageSize != Grid.AppliedPageSize) Grid.PageSize = Grid.AppliedPageSize = PageSize;
        // Only an int array gives a size list. A value of true, which makes Syncfusion show its
        // default sizes, shows no list here.
        Grid.PageSizes = PageSizes as int[] ?? Array.Empty<int>();
        Grid.Refresh?.Invoke();
    }
}

using ElbeDor.Domain;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.ZReports;

public partial class ZReportTable : ComponentBase
{
    /// <summary>
    /// Список Z-звітних сесійних ревізій РРО/ПРРО.
    /// </summary>
    [Parameter] public List<ZReport> Reports { get; set; } = new();

    /// <summary>
    /// Колекція ідентифікаторів фіскальних Z-звітів, обраних оператором чекбоксами.
    /// </summary>
    [Parameter] public HashSet<int> SelectedIds { get; set; } = new();

    /// <summary>
    /// Режим перегляду корзини.
    /// </summary>
    [Parameter] public bool ShowDeleted { get; set; }

    /// <summary>
    /// Колбек зміни колекції обраних ідентифікаторів.
    /// </summary>
    [Parameter] public EventCallback<HashSet<int>> OnSelectionChanged { get; set; }

    /// <summary>
    /// Колбек м'якого видалення (переміщення в корзину).
    /// </summary>
    [Parameter] public EventCallback<int> OnDelete { get; set; }

    /// <summary>
    /// Колбек відновлення фіскального Z-звіту із корзини.
    /// </summary>
    [Parameter] public EventCallback<int> OnRestore { get; set; }

    /// <summary>
    /// Колбек остаточного фізичного видалення.
    /// </summary>
    [Parameter] public EventCallback<int> OnHardDelete { get; set; }

    /// <summary>
    /// Any() is needed because All() is true on an empty list, which would show the header box
    /// ticked with no rows.
    /// </summary>
    private bool IsAllSelected => Reports.Any() && Reports.All(r => SelectedIds.Contains(r.Id));

    private async Task ToggleSelectAll(ChangeEventArgs e)
    {
        // A null value counts as unchecked, so the branch clears rather than throws.
        if ((bool)(e.Value ?? false))
        {
            foreach (var r in Reports) SelectedIds.Add(r.Id);
        }
        else
        {
            // Clearing drops every id, including selected ids not in the current Reports.
            SelectedIds.Clear();
        }
        // The same set instance is mutated and then passed, so the parent receives its own
        // reference back.
        await OnSelectionChanged.InvokeAsync(SelectedIds);
    }

    private async Task ToggleSelectItem(int id, ChangeEventArgs e)
    {
        // Add and Remove ignore duplicates and absent ids, so repeated events are harmless.
        if ((bool)(e.Value ?? false))
            SelectedIds.Add(id);
        else
            SelectedIds.Remove(id);

        await OnSelectionChanged.InvokeAsync(SelectedIds);
    }
}

/*
 * Renders a nomenclature list from data and filter state that the parent component passes in as
 * parameters, and reports user actions back as callbacks. Search text, type filter, edits,
 * deletions and additions are not applied here; the parent handles them and supplies updated
 * parameter values.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Grids;

namespace ElbeDor.Components.Features.Nomenclature;

public partial class NomenclatureTable
{
    [Parameter] public int TotalItemsCount { get; set; }
    [Parameter] public List<ElbeDor.Domain.Nomenclature> Items { get; set; } = new();
    [Parameter] public bool IsLoading { get; set; }
    [Parameter] public int? SelectedFolderId { get; set; }
    [Parameter] public bool IsUncategorizedSelected { get; set; }
    [Parameter] public string ActiveBreadcrumbPath { get; set; } = "";
    [Parameter] public string SearchQuery { get; set; } = "";
    [Parameter] public NomenclatureType? SelectedTypeFilter { get; set; }

    [Parameter] public EventCallback<string> OnSearchChanged { get; set; }
    [Parameter] public EventCallback<NomenclatureType?> OnTypeFilterChanged { get; set; }
    [Parameter] public EventCallback<int> OnEditCategory { get; set; }
    [Parameter] public EventCallback<ElbeDor.Domain.Nomenclature> OnEditItem { get; set; }
    [Parameter] public EventCallback<ElbeDor.Domain.Nomenclature> OnDeleteItem { get; set; }
    [Parameter] public EventCallback OnAddItem { get; set; }

    /// <summary>
    /// Sends an empty search string and then a null type filter to the parent. The second callback
    /// waits for the first to finish, so the parent sees the two resets in that order.
    /// </summary>
    private async Task ResetAllFilters()
    {
        await OnSearchChanged.InvokeAsync(string.Empty);
        await OnTypeFilterChanged.InvokeAsync(null);
    }
}

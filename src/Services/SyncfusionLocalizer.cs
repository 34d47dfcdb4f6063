/*
 * Supplies Ukrainian UI strings to Syncfusion Blazor components through
 * ISyncfusionStringLocalizer, looking each requested key up in a fixed in-memory table.
 */
namespace ElbeDor.Services;

public class SyncfusionLocalizer : Syncfusion.Blazor.ISyncfusionStringLocalizer
{
    /// <summary>
    /// Keys follow a Component_member pattern for the pager and grid; placeholders such as {0}, {1}
    /// and {2} are left in the text for the requesting component to fill.
    /// </summary>
    private readonly Dictionary<string, string> _translations = new()
    {
        { "Pager_currentPageInfo", "{0} з {1} сторінок ({2} записів)" },
        { "Pager_totalItemsInfo", "({0} записів)" },
        { "Pager_firstPageTooltip", "На першу сторінку" },
        { "Pager_lastPageTooltip", "На останню сторінку" },
        { "Pager_nextPageTooltip", "Наступна сторінка" },
        { "Pager_previousPageTooltip", "Попередня сторінка" },
        { "Pager_pagerDropDown", "записів на сторінку" },
        { "Pager_pagerAllDropDown", "Всі" },
        { "Pager_All", "Всі" },
        { "Grid_EmptyRecord", "Немає записів для відображення" },
        { "Grid_True", "Так" },
        { "Grid_False", "Ні" },
        { "Grid_SortAscending", "Сортувати за зростанням" },
        { "Grid_SortDescending", "Сортувати за спаданням" }
    };

    public string GetText(string key)
    {
        // An unknown key yields an empty string rather than null or an exception, so a missing
        // entry shows as blank text.
        return _translations.TryGetValue(key, out var value) ? value : string.Empty;
    }

    public System.Resources.ResourceManager ResourceManager => null!;
}

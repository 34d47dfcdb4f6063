/*
 * Renders the nomenclature catalogue page for the company chosen in CompanyContext, building the
 * Blazor render tree by hand instead of from Razor markup. When the item form is open it replaces
 * the whole layout. Otherwise the page shows a top bar and then either a "no company" notice or a
 * folder tree beside an item table. The category, delete and import modals are always in the tree,
 * and their boolean flags decide whether they show. LoadAllDataAsync reloads everything: counters,
 * tree, flat list, breadcrumbs and items. Folder, search and filter handlers reload only
 * breadcrumbs and items. The page subscribes to OnCompanyChanged on init and unsubscribes in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.Nomenclature;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Pages
{
    /// <summary>
    /// Page state lives in private fields that the render methods read. Every handler is wired
    /// through EventCallback.Factory.Create(this, ...), so after a handler finishes, ComponentBase
    /// re-renders and the new field values appear without explicit StateHasChanged calls.
    /// </summary>
    [Route("/nomenclature")]
    public class NomenclaturePage : ComponentBase, IDisposable
    {
        [Inject] private ToastService Toast { get; set; } = default!;
        /// <summary>
        /// Provides the current company id, the list of companies passed to the form, and the
        /// OnCompanyChanged event the page listens to.
        /// </summary>
        [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
        [Inject] private NomenclatureService NomenclatureService { get; set; } = default!;

        /// <summary>
        /// Rows shown in the table; LoadItemsAsync replaces the whole list on every query.
        /// </summary>
        private List<Nomenclature> itemsList = new();
        /// <summary>
        /// Hierarchical folders for the sidebar, while flatCategoriesList feeds the category
        /// modal's parent picker and the lookup in EditCategory; both are refreshed together in
        /// LoadAllDataAsync.
        /// </summary>
        private List<CategoryTreeNodeDto> categoryTree = new();
        private List<CategoryFlatItem> flatCategoriesList = new();
        /// <summary>
        /// Path to the selected folder; the first crumb is dropped when the table's path text is
        /// built.
        /// </summary>
        private List<BreadcrumbDto> breadcrumbs = new();

        /// <summary>
        /// Object handed to NomenclatureForm: a fresh default item from ShowAddForm, or whatever
        /// item the table passed to EditItem.
        /// </summary>
        private Nomenclature currentItem = new();
        /// <summary>
        /// Together with isUncategorizedSelected this encodes the scope: null and false means the
        /// whole catalogue, null and true means items without a folder, and a value means that
        /// folder.
        /// </summary>
        private int? selectedFolderId = null;
        private bool isUncategorizedSelected = false;
        /// <summary>
        /// Starts true, so choosing a folder lists its descendants' items until the sidebar toggle
        /// turns it off; a company change does not reset it.
        /// </summary>
        private bool includeSubfolders = true;
        /// <summary>
        /// totalCatalogItems and uncategorizedCount come from the service counters and are only
        /// refreshed in LoadAllDataAsync; totalCurrentScopeCount is recomputed on every item load.
        /// </summary>
        private int totalCatalogItems = 0;
        private int uncategorizedCount = 0;
        private int totalCurrentScopeCount = 0;

        /// <summary>
        /// Starts true so the first render, before OnInitializedAsync finishes, shows the table as
        /// loading and disables the toolbar buttons.
        /// </summary>
        private bool isLoading = true;
        private bool isFormVisible = false;
        private string searchQuery = "";
        /// <summary>
        /// Null means no type filter; any value makes LoadItemsAsync run a second query for the
        /// scope total.
        /// </summary>
        private NomenclatureType? selectedTypeFilter = null;

        private bool showCategoryModal = false;
        /// <summary>
        /// Null tells the category modal it is creating a folder; a value means it is editing that
        /// folder.
        /// </summary>
        private int? editingCategoryId = null;
        /// <summary>
        /// Holds 0 where the parent is null, because both OpenAddCategoryModal and EditCategory map
        /// a missing parent to 0.
        /// </summary>
        private int modalParentCategoryId;
        private string modalCategoryName = "";

        private bool showDeleteCatModal = false;
        private CategoryTreeNodeDto? catNodeToDelete = null;

        private bool showDeleteItemModal = false;
        private Nomenclature? itemToDelete = null;

        private bool showImportModal = false;

        /// <summary>
        /// Skip(1) drops the first crumb, so crumbs [root, Tools, Drills] give "Tools / Drills";
        /// the single "Без папки" crumb built for the uncategorized view gives an empty string.
        /// </summary>
        private string activeBreadcrumbPath => string.Join(" / ", breadcrumbs.Skip(1).Select(b => b.Name));

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer can match frames between renders;
        /// the form branch uses 3–9 and the layout branch 10–15, so switching branches never reuses
        /// a number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "База номенклатури")));
            builder.CloseComponent();

            // While the form is open, the folder tree and table are not rendered at all, but the
            // modals below still are.
            if (isFormVisible)
            {
                // Форма створення / редагування позиції
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "page-container p-0");
                builder.OpenComponent<NomenclatureForm>(5);
                builder.AddComponentParameter(6, "Item", currentItem);
                builder.AddComponentParameter(7, "Companies", CompanyContext.AvailableCompanies);
                // Saving the form goes through OnItemSaved, which hides the form and reloads
                // everything; cancelling only hides it.
                builder.AddComponentParameter(8, "OnSaved", EventCallback.Factory.Create(this, OnItemSaved));
                builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create(this, () => { isFormVisible = false; }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                // Головний контейнер сторінки
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "page-container d-flex flex-column h-100 min-h-0 overflow-hidden");
                builder.AddAttribute(12, "style", "gap: 12px;");

                RenderTopBar(builder, 13);

                // Both null and 0 count as "no company", matching LoadAllDataAsync, which treats a
                // missing id as 0 and clears the lists.
                if (CompanyContext.CurrentCompanyId is null || CompanyContext.CurrentCompanyId == 0)
                {
                    RenderNoCompanyState(builder, 14);
                }
                else
                {
                    RenderSplitLayout(builder, 15);
                }

                builder.CloseElement();
            }

            // Модальне вікно категорії
            builder.OpenComponent<NomenclatureCategoryModal>(20);
            builder.AddComponentParameter(21, "IsOpen", showCategoryModal);
            builder.AddComponentParameter(22, "EditingCategoryId", editingCategoryId);
            builder.AddComponentParameter(23, "InitialParentId", modalParentCategoryId);
            builder.AddComponentParameter(24, "InitialName", modalCategoryName);
            builder.AddComponentParameter(25, "FlatCategories", flatCategoriesList);
            builder.AddComponentParameter(26, "OnClose", EventCallback.Factory.Create(this, () => { showCategoryModal = false; }));
            // The modal reports (id, name, parent id), which SaveCategory turns into a
            // NomenclatureCategory.
            builder.AddComponentParameter(27, "OnSave", EventCallback.Factory.Create<(int?, string, int?)>(this, SaveCategory));
            builder.CloseComponent();

            // Модал видалення категорії (AppModal)
            builder.OpenComponent<AppModal>(30);
            // The modal opens only when a node is also set, so it never shows with nothing to
            // describe.
            builder.AddComponentParameter(31, "IsOpen", showDeleteCatModal && catNodeToDelete != null);
            builder.AddComponentParameter(32, "Title", "Видалення папки");
            builder.AddComponentParameter(33, "Icon", "bi-folder-x");
            builder.AddComponentParameter(34, "IconColorClass", "text-danger");
            builder.AddComponentParameter(35, "MaxWidth", "460px");
            builder.AddComponentParameter(36, "OnClose", EventCallback.Factory.Create(this, () => { showDeleteCatModal = false; }));
            // The method groups are cast to RenderFragment, so the body and footer read
            // catNodeToDelete afresh each time the modal renders.
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)RenderDeleteCategoryContent);
            builder.AddComponentParameter(38, "FooterContent", (RenderFragment)RenderDeleteCategoryFooter);
            builder.CloseComponent();

            // Модал видалення елемента (AppModal)
            builder.OpenComponent<AppModal>(40);
            builder.AddComponentParameter(41, "IsOpen", showDeleteItemModal && itemToDelete != null);
            builder.AddComponentParameter(42, "Title", "Видалення позиції");
            builder.AddComponentParameter(43, "Icon", "bi-exclamation-triangle-fill");
            builder.AddComponentParameter(44, "IconColorClass", "text-danger");
            builder.AddComponentParameter(45, "MaxWidth", "460px");
            builder.AddComponentParameter(46, "OnClose", EventCallback.Factory.Create(this, () => { showDeleteItemModal = false; }));
            builder.AddComponentParameter(47, "ChildContent", (RenderFragment)RenderDeleteItemContent);
            builder.AddComponentParameter(48, "FooterContent", (RenderFragment)RenderDeleteItemFooter);
            builder.CloseComponent();

            // Майстер імпорту Excel
            builder.OpenComponent<NomenclatureImportModal>(50);
            builder.AddComponentParameter(51, "IsOpen", showImportModal);
            // Without a company the import wizard gets 0 as the company id.
            builder.AddComponentParameter(52, "SelectedCompanyId", CompanyContext.CurrentCompanyId ?? 0);
            builder.AddComponentParameter(53, "OnClose", EventCallback.Factory.Create(this, () => { showImportModal = false; }));
            builder.AddComponentParameter(54, "OnImported", EventCallback.Factory.Create(this, HandleImportCompleted));
            builder.CloseComponent();

            // Defines the nom-split-layout class used by RenderSplitLayout to put the sidebar and
            // table side by side with a 12px gap.
            builder.AddMarkupContent(60, "<style>\r\n    .nom-split-layout {\r\n        display: flex;\r\n        gap: 12px;\r\n        width: 100%;\r\n        height: 100%;\r\n    }\r\n</style>");
        }

        // Панель керування сторінкою
        private void RenderTopBar(RenderTreeBuilder builder, int sequence)
        {
            // The region gives the helper its own sequence-number space, so its inner numbers
            // starting at 0 do not clash with the caller's.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-top-bar flex-shrink-0 m-0");
            builder.AddMarkupContent(2,
                "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-box-seam fs-5\"></i></div>\r\n" +
                "                <div><h3 class=\"page-title\">База номенклатури</h3>\r\n" +
                "                    <p class=\"page-subtitle\">\r\n" +
                "                        Каталог товарів та послуг, ціноутворення, коди УКТЗЕД та залишки\r\n" +
                "                    </p></div></div>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "d-flex align-items-center gap-2");

            // Creates the folder under the folder selected in the sidebar; with no folder
            // selected, OpenAddCategoryModal receives null and the parent becomes 0.
            RenderToolbarButton(builder, 5, "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAddCategoryModal(selectedFolderId)),
                "bi bi-folder-plus text-warning me-2", "Нова папка");

            RenderToolbarButton(builder, 6, "btn btn-secondary btn-sm d-inline-flex align-items-center gap-1.5",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { showImportModal = true; }),
                "bi bi-file-earmark-excel text-success me-2", "Імпорт Excel");

            RenderToolbarButton(builder, 7, "btn btn-primary btn-sm d-inline-flex align-items-center gap-1.5",
                EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm),
                "bi bi-plus-lg", "Додати позицію");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shared by all three toolbar buttons; each is disabled when CurrentCompanyId is null or a
        /// load is running.
        /// </summary>
        private void RenderToolbarButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string iconClass, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "onclick", onClick);
            builder.AddAttribute(3, "disabled", CompanyContext.CurrentCompanyId is null || isLoading);
            // Icon class and label are interpolated straight into raw markup; the callers pass
            // fixed literals.
            builder.AddMarkupContent(4, $"<i class=\"{iconClass}\"></i>\r\n                    <span>{label}</span>");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Placeholder card shown in place of the split layout when no company is chosen.
        /// </summary>
        private void RenderNoCompanyState(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.AddMarkupContent(0,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\r\n" +
                "                    <h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\r\n" +
                "                    <p class=\"page-subtitle max-w-sm mx-auto\">\r\n" +
                "                        Оберіть діюче підприємство у верхній панелі для роботи з каталогом номенклатури.\r\n" +
                "                    </p></div></div>");
            builder.CloseRegion();
        }

        // Дерево папок та таблиця номенклатури
        private void RenderSplitLayout(RenderTreeBuilder builder, int sequence)
        {
            // The sidebar's callbacks change the folder scope and the table's callbacks change
            // search, type filter, edits and deletes; all of them route back into this page's
            // handlers, which reload data.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nom-split-layout flex-grow-1 min-h-0");

            builder.OpenComponent<NomenclatureTreeSidebar>(2);
            builder.AddComponentParameter(3, "CategoryTree", categoryTree);
            builder.AddComponentParameter(4, "SelectedFolderId", selectedFolderId);
            builder.AddComponentParameter(5, "IsUncategorizedSelected", isUncategorizedSelected);
            builder.AddComponentParameter(6, "TotalCatalogItems", totalCatalogItems);
            builder.AddComponentParameter(7, "UncategorizedCount", uncategorizedCount);
            builder.AddComponentParameter(8, "IncludeSubfolders", includeSubfolders);
            builder.AddComponentParameter(9, "OnSelectFolder", EventCallback.Factory.Create<int?>(this, HandleFolderSelected));
            builder.AddComponentParameter(10, "OnSelectUncategorized", EventCallback.Factory.Create(this, HandleUncategorizedSelected));
            builder.AddComponentParameter(11, "OnSelectAll", EventCallback.Factory.Create(this, HandleSelectAllCategories));
            builder.AddComponentParameter(12, "OnIncludeSubfoldersChanged", EventCallback.Factory.Create<bool>(this, HandleSubfoldersToggle));
            builder.AddComponentParameter(13, "OnAddCategory", EventCallback.Factory.Create<int?>(this, OpenAddCategoryModal));
            builder.AddComponentParameter(14, "OnDeleteCategory", EventCallback.Factory.Create<CategoryTreeNodeDto>(this, AskDeleteCategory));
            builder.CloseComponent();

            builder.OpenComponent<NomenclatureTable>(15);
            builder.AddComponentParameter(16, "Items", itemsList);
            // The table gets the scope total separately from Items, so it can show "N of M" when
            // the type filter narrows the list.
            builder.AddComponentParameter(17, "TotalItemsCount", totalCurrentScopeCount);
            builder.AddComponentParameter(18, "IsLoading", isLoading);
            builder.AddComponentParameter(19, "ActiveBreadcrumbPath", activeBreadcrumbPath);
            builder.AddComponentParameter(20, "SelectedFolderId", selectedFolderId);
            builder.AddComponentParameter(21, "IsUncategorizedSelected", isUncategorizedSelected);
            builder.AddComponentParameter(22, "SearchQuery", searchQuery);
            builder.AddComponentParameter(23, "SelectedTypeFilter", selectedTypeFilter);
            builder.AddComponentParameter(24, "OnSearchChanged", EventCallback.Factory.Create<string>(this, HandleSearchChanged));
            builder.AddComponentParameter(25, "OnTypeFilterChanged", EventCallback.Factory.Create<NomenclatureType?>(this, HandleTypeFilterChanged));
            builder.AddComponentParameter(26, "OnEditCategory", EventCallback.Factory.Create<int>(this, EditCategory));
            builder.AddComponentParameter(27, "OnEditItem", EventCallback.Factory.Create<Nomenclature>(this, EditItem));
            builder.AddComponentParameter(28, "OnDeleteItem", EventCallback.Factory.Create<Nomenclature>(this, AskDeleteItem));
            builder.AddComponentParameter(29, "OnAddItem", EventCallback.Factory.Create(this, ShowAddForm));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Returns without output when no node is set; the folder name goes through AddContent, so
        /// it is written as text while the fixed phrases use markup content.
        /// </summary>
        private void RenderDeleteCategoryContent(RenderTreeBuilder builder)
        {
            if (catNodeToDelete == null) return;

            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "mb-3 text-secondary");
            builder.AddAttribute(2, "style", "font-size: 0.88rem; line-height: 1.45;");
            builder.AddMarkupContent(3, "Ви дійсно бажаєте видалити папку ");
            builder.OpenElement(4, "strong");
            builder.AddAttribute(5, "class", "text-main");
            builder.AddMarkupContent(6, "«");
            builder.AddContent(7, catNodeToDelete.Name);
            builder.AddMarkupContent(8, "»");
            builder.CloseElement();
            builder.AddMarkupContent(9, "?");
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "p-3 rounded-3 mb-3 border");
            builder.AddAttribute(12, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.AddMarkupContent(13,
                "<div class=\"d-flex align-items-center gap-2 text-warning mb-1\"><i class=\"bi bi-info-circle-fill\"></i>\r\n" +
                "                    <span class=\"fw-semibold small text-main\">Безпечне видалення:</span></div>");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "text-secondary small");
            builder.AddAttribute(16, "style", "line-height: 1.35;");
            builder.AddMarkupContent(17, "Усі позиції з цієї папки (");
            // Shows only the folder's direct item count taken from the tree node, as loaded at the
            // last full reload.
            builder.AddContent(18, catNodeToDelete.DirectItemsCount);
            builder.AddMarkupContent(19, " шт.) не видаляться — вони автоматично перейдуть на рівень вище.");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Cancel only hides the modal and leaves catNodeToDelete in place; the next
        /// AskDeleteCategory overwrites it.
        /// </summary>
        private void RenderDeleteCategoryFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn btn-secondary px-3");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDeleteCatModal = false; }));
            builder.AddMarkupContent(4, "Скасувати");
            builder.CloseElement();

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1.5");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteCategory));
            builder.AddMarkupContent(9, "<i class=\"bi bi-trash\"></i>\r\n            <span>Видалити папку</span>");
            builder.CloseElement();
        }

        /// <summary>
        /// Returns without output when no item is set; otherwise it describes the item and shows
        /// its price and code.
        /// </summary>
        private void RenderDeleteItemContent(RenderTreeBuilder builder)
        {
            if (itemToDelete == null) return;

            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "mb-3 text-secondary");
            builder.AddAttribute(2, "style", "font-size: 0.88rem; line-height: 1.45;");
            builder.AddMarkupContent(3, "Ви дійсно бажаєте видалити ");
            // Service gets the word for a service; every other type is called a product.
            builder.AddContent(4, itemToDelete.Type == NomenclatureType.Service ? "послугу" : "товар");
            builder.AddContent(5, " ");
            builder.OpenElement(6, "strong");
            builder.AddAttribute(7, "class", "text-main");
            builder.AddMarkupContent(8, "«");
            builder.AddContent(9, itemToDelete.Name);
            builder.AddMarkupContent(10, "»");
            builder.CloseElement();
            builder.AddMarkupContent(11, "?");
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "p-3 rounded-3 mb-2 border");
            builder.AddAttribute(14, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "d-flex justify-content-between align-items-center mb-1");
            builder.AddMarkupContent(17, "<span class=\"text-secondary small\">Ціна:</span>");
            builder.OpenElement(18, "strong");
            builder.AddAttribute(19, "class", "font-monospace text-main small");
            // N2 formats with two decimals and group separators in the current culture, e.g.
            // 1234.5 becomes "1,234.50" under an English culture.
            builder.AddContent(20, itemToDelete.BasePrice.ToString("N2"));
            builder.AddMarkupContent(21, " ₴");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(24, "<span class=\"text-secondary small\">Код/Артикул:</span>");
            builder.OpenElement(25, "strong");
            builder.AddAttribute(26, "class", "font-monospace text-main small");
            // Shows the classifier code if it is not null, else the article, else a dash; an empty
            // string is not skipped, because only null falls through.
            builder.AddContent(27, itemToDelete.ClassifierCode ?? itemToDelete.Article ?? "—");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderDeleteItemFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn btn-secondary px-3");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDeleteItemModal = false; }));
            builder.AddMarkupContent(4, "Скасувати");
            builder.CloseElement();

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1.5");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteItem));
            builder.AddMarkupContent(9, "<i class=\"bi bi-trash\"></i>\r\n            <span>Так, видалити</span>");
            builder.CloseElement();
        }

        /// <summary>
        /// The handler attached here is removed in Dispose; the first full load follows the
        /// subscription.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
            await LoadAllDataAsync();
        }

        /// <summary>
        /// The event comes from outside the page's own event flow, so the reload and
        /// StateHasChanged run inside InvokeAsync on the renderer's dispatcher. The selection, type
        /// filter and search are reset first, so nothing chosen under the previous company carries
        /// over into the reload. includeSubfolders and the category and delete modal flags are left
        /// unchanged.
        /// </summary>
        private async void HandleGlobalCompanyChanged()
        {
            isFormVisible = false;
            showImportModal = false;
            selectedFolderId = null;
            isUncategorizedSelected = false;
            selectedTypeFilter = null;
            searchQuery = "";

            await InvokeAsync(async () =>
            {
                await LoadAllDataAsync();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Loads in a fixed order: counters, folder tree, flat folder list, breadcrumbs for the
        /// current folder, then items. An exception stops the remaining steps and shows a toast, so
        /// if the tree call fails, the breadcrumbs and items keep their previous values. isLoading
        /// is always cleared in finally.
        /// </summary>
        private async Task LoadAllDataAsync()
        {
            int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
            // Without a company the lists are emptied and loading ends; the counters keep their
            // previous values.
            if (currentCompId == 0)
            {
                itemsList.Clear();
                categoryTree.Clear();
                flatCategoriesList.Clear();
                breadcrumbs.Clear();
                isLoading = false;
                return;
            }

            isLoading = true;
            try
            {
                // Item1 is the total catalogue size and Item2 the number of items without a
                // folder.
                var counters = await NomenclatureService.GetCatalogCountersAsync(currentCompId);
                totalCatalogItems = counters.Item1;
                uncategorizedCount = counters.Item2;

                categoryTree = await NomenclatureService.GetCategoryTreeAsync(currentCompId);
                flatCategoriesList = await NomenclatureService.GetFlatCategoriesAsync(currentCompId);

                breadcrumbs = await NomenclatureService.GetBreadcrumbsAsync(currentCompId, selectedFolderId);
                await LoadItemsAsync();
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка завантаження каталогу: " + ex.Message, "Помилка");
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Queries with every current filter field and replaces itemsList. It does not touch
        /// isLoading, and only LoadAllDataAsync wraps it in a try block; the filter handlers call
        /// it directly.
        /// </summary>
        private async Task LoadItemsAsync()
        {
            int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
            if (currentCompId == 0) return;

            itemsList = await NomenclatureService.GetNomenclatureAsync(
                currentCompId, searchQuery, selectedTypeFilter, selectedFolderId, isUncategorizedSelected, includeSubfolders, false);

            // The scope total is the unfiltered count of the current scope; with a type filter set
            // it is fetched separately without the filter, so the filtered list can be shown
            // against it. Example: a folder holding 12 items, 4 of them services, shows 4 rows
            // with a total of 12 when filtered to services.
            if (selectedTypeFilter is null)
            {
                totalCurrentScopeCount = itemsList.Count;
            }
            else
            {
                // Only the type filter is dropped here; the search text and folder scope still
                // apply, so the total counts the matching rows of every type.
                var unfilteredItems = await NomenclatureService.GetNomenclatureAsync(
                    currentCompId, searchQuery, null, selectedFolderId, isUncategorizedSelected, includeSubfolders, false);
                totalCurrentScopeCount = unfilteredItems.Count;
            }
        }

        /// <summary>
        /// Clears the folder and search, then reloads only the breadcrumbs and items; the tree and
        /// counters stay as they are. The .Value call relies on a company id, and the sidebar that
        /// raises this event is rendered only when CurrentCompanyId is set and non-zero.
        /// </summary>
        private async Task HandleSelectAllCategories()
        {
            selectedFolderId = null;
            isUncategorizedSelected = false;
            searchQuery = "";
            breadcrumbs = await NomenclatureService.GetBreadcrumbsAsync(CompanyContext.CurrentCompanyId!.Value, null);
            await LoadItemsAsync();
        }

        /// <summary>
        /// Builds the single breadcrumb locally without a service call, so the table's path text
        /// becomes empty; the search is cleared before the items reload.
        /// </summary>
        private async Task HandleUncategorizedSelected()
        {
            selectedFolderId = null;
            isUncategorizedSelected = true;
            searchQuery = "";
            breadcrumbs.Clear();
            breadcrumbs.Add(new BreadcrumbDto { Name = "Без папки" });
            await LoadItemsAsync();
        }

        /// <summary>
        /// A null id from the sidebar gives the root breadcrumbs and an unscoped list, like
        /// HandleSelectAllCategories, except that isUncategorizedSelected is also cleared here.
        /// </summary>
        private async Task HandleFolderSelected(int? folderId)
        {
            selectedFolderId = folderId;
            isUncategorizedSelected = false;
            searchQuery = "";
            breadcrumbs = await NomenclatureService.GetBreadcrumbsAsync(CompanyContext.CurrentCompanyId!.Value, folderId);
            await LoadItemsAsync();
        }

        /// <summary>
        /// Keeps the folder, search and type filter; only the scope depth changes before the items
        /// reload.
        /// </summary>
        private async Task HandleSubfoldersToggle(bool val)
        {
            includeSubfolders = val;
            await LoadItemsAsync();
        }

        /// <summary>
        /// Each call runs a fresh query, or two when a type filter is active.
        /// </summary>
        private async Task HandleSearchChanged(string query)
        {
            searchQuery = query;
            await LoadItemsAsync();
        }

        private async Task HandleTypeFilterChanged(NomenclatureType? type)
        {
            selectedTypeFilter = type;
            await LoadItemsAsync();
        }

        /// <summary>
        /// Resets the editing id and name so the modal opens empty; a null parent is stored as 0.
        /// </summary>
        private void OpenAddCategoryModal(int? parentId)
        {
            editingCategoryId = null;
            modalParentCategoryId = parentId ?? 0;
            modalCategoryName = "";
            showCategoryModal = true;
        }

        /// <summary>
        /// Reads the folder from the flat list; an id not found there is ignored and the modal
        /// stays closed.
        /// </summary>
        private void EditCategory(int catId)
        {
            var item = flatCategoriesList.FirstOrDefault(f => f.Id == catId);
            if (item == null) return;

            editingCategoryId = item.Id;
            modalParentCategoryId = item.ParentId ?? 0;
            modalCategoryName = item.Name;
            showCategoryModal = true;
        }

        /// <summary>
        /// A null id is sent as 0, and the category is tied to the current company. The modal
        /// closes only after SaveCategoryAsync succeeds, so on failure it stays open with the
        /// toast. A full reload follows because the tree, flat list and counters may all change.
        /// </summary>
        private async Task SaveCategory((int? Id, string Name, int? parentId) data)
        {
            try
            {
                var category = new NomenclatureCategory
                {
                    Id = data.Id ?? 0,
                    CompanyId = CompanyContext.CurrentCompanyId!.Value,
                    Name = data.Name,
                    ParentId = data.parentId
                };
                await NomenclatureService.SaveCategoryAsync(category);
                showCategoryModal = false;
                Toast.ShowSuccess($"Папку «{category.Name}» збережено!", "Успішно");
                await LoadAllDataAsync();
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка збереження папки: " + ex.Message, "Помилка");
            }
        }

        private void AskDeleteCategory(CategoryTreeNodeDto node)
        {
            catNodeToDelete = node;
            showDeleteCatModal = true;
        }

        /// <summary>
        /// If the deleted folder was the selected one, the selection is cleared before the reload,
        /// so breadcrumbs and items are fetched for the whole catalogue. On failure the modal
        /// closes but the node stays set.
        /// </summary>
        private async Task ConfirmDeleteCategory()
        {
            if (catNodeToDelete != null)
            {
                try
                {
                    await NomenclatureService.DeleteCategoryAsync(catNodeToDelete.Id);
                    showDeleteCatModal = false;
                    if (selectedFolderId == catNodeToDelete.Id) selectedFolderId = null;
                    catNodeToDelete = null;
                    Toast.ShowSuccess("Папку видалено!", "Успішно");
                    await LoadAllDataAsync();
                }
                catch (Exception ex)
                {
                    showDeleteCatModal = false;
                    Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
                }
            }
        }

        /// <summary>
        /// New items default to a product priced 0 with unit "шт" in the current company;
        /// CategoryId takes the selected folder, so it is null in the "all" and "uncategorized"
        /// views.
        /// </summary>
        private void ShowAddForm()
        {
            currentItem = new Nomenclature
            {
                CompanyId = CompanyContext.CurrentCompanyId,
                Type = NomenclatureType.Product,
                Unit = "шт",
                BasePrice = 0,
                CategoryId = selectedFolderId
            };
            isFormVisible = true;
        }

        private void EditItem(Nomenclature item)
        {
            // The form edits the object the table passed in and reports back through OnItemSaved.
            currentItem = item;
            isFormVisible = true;
        }

        /// <summary>
        /// Hides the form first, so the layout comes back, then reloads everything, because
        /// counters and folder counts may have changed.
        /// </summary>
        private async Task OnItemSaved()
        {
            isFormVisible = false;
            await LoadAllDataAsync();
            Toast.ShowSuccess("Номенклатурну позицію збережено!", "Успішно");
        }

        /// <summary>
        /// Closes the wizard and runs a full reload, so imported items and any new folders appear.
        /// </summary>
        private async Task HandleImportCompleted()
        {
            showImportModal = false;
            await LoadAllDataAsync();
            Toast.ShowSuccess("Імпорт номенклатури успішно завершено!", "Успішно");
        }

        private void AskDeleteItem(Nomenclature item)
        {
            itemToDelete = item;
            showDeleteItemModal = true;
        }

        /// <summary>
        /// The name is captured first because itemToDelete is set to null before the success toast
        /// is shown. The modal is hidden before the delete call, and hidden again in the catch
        /// block.
        /// </summary>
        private async Task ConfirmDeleteItem()
        {
            if (itemToDelete != null)
            {
                try
                {
                    string itemName = itemToDelete.Name;
                    showDeleteItemModal = false;
                    await NomenclatureService.DeleteAsync(itemToDelete);
                    itemToDelete = null;
                    await LoadAllDataAsync();
                    Toast.ShowSuccess($"Позицію «{itemName}» видалено!", "Успішно");
                }
                catch (Exception ex)
                {
                    showDeleteItemModal = false;
                    Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
                }
            }
        }

        /// <summary>
        /// Detaches the handler added in OnInitializedAsync; while it stays attached, the company
        /// service holds a reference to this page and company changes would still reload it.
        /// </summary>
        public void Dispose()
        {
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}

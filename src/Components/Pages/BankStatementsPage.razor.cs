/*
 * Shows the current company's bank transactions at /bank-statements, with the render tree built by
 * hand in C#. OnInitializedAsync loads categories and rules once, then LoadData pulls accounts,
 * counts and either active or trashed transactions from BankStatementService. ApplyFilters narrows
 * that raw list in memory by account, month, year and search text into filteredTransactions, which
 * feeds both the table and the summary cards. Each changing action (batch category, import,
 * delete, restore, per-row category) calls the service and then reloads through LoadData, and the
 * batch actions also clear the selection. A company change reported by CompanyContext resets the
 * sync, import and batch-category modals and the selection, then reloads, and Dispose removes that
 * subscription.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.BankStatements;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.BankSync.Dtos;
using ElbeDor.Helpers;

namespace ElbeDor.Components.Pages;

/// <summary>
/// The route is declared with an attribute because the page is a plain class. IDisposable lets
/// Dispose remove the OnCompanyChanged handler that OnInitializedAsync attaches.
/// </summary>
[Route("/bank-statements")]
public class BankStatementsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// CompanyContext supplies the current company id and the change event. StatementService does
    /// all reads and writes. Toast reports each outcome to the user.
    /// </summary>
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
    [Inject] private BankStatementService StatementService { get; set; } = default!;

    // -- СТАН СТОРІНКИ --
    private List<BankTransaction> rawTransactionsList = new();
    /// <summary>
    /// Rebuilt as a new list by ApplyFilters from rawTransactionsList and never edited in place.
    /// The table and the TotalIncome/TotalExpense sums both read it, so they always agree.
    /// </summary>
    private List<BankTransaction> filteredTransactions = new();
    /// <summary>
    /// Filled only by OpenImportModal with the company's non-deleted transactions and no date
    /// range. It reaches the import modal as ExistingTransactions.
    /// </summary>
    private List<BankTransaction> allTransactionsForCheck = new();
    /// <summary>
    /// Loaded once in OnInitializedAsync and not reloaded when the company changes. A null result
    /// from the service becomes an empty list.
    /// </summary>
    private List<CashFlowCategory> categoriesList = new();
    /// <summary>
    /// Loaded in OnInitializedAsync and refetched in full after each rule is added or deleted. Its
    /// Count drives the badge on the rules button.
    /// </summary>
    private List<CategoryRule> rulesList = new();
    
    // Рахунки для ручного перегляду та синхронізацій
    private List<BankAccount> syncAccountsList = new();
    /// <summary>
    /// companyAccounts is refreshed by every LoadData and fills the account dropdown.
    /// syncAccountsList is fetched separately, each time OpenSyncModal runs.
    /// </summary>
    private List<BankAccount> companyAccounts = new();

    // Стан вибору
    private HashSet<int> selectedIds = new();
    /// <summary>
    /// Decides whether LoadData asks the service for trashed or active rows. It also switches the
    /// top bar between restore/hard-delete buttons and the category/trash/sync/import buttons.
    /// </summary>
    private bool showDeleted = false;
    /// <summary>
    /// Both counts come from GetCountsAsync, so they ignore the local account, month, year and
    /// search filters.
    /// </summary>
    private int activeCount = 0;
    private int deletedCount = 0;
    /// <summary>
    /// 0 means all accounts. ApplyFilters adds the account condition only when the value is greater
    /// than 0.
    /// </summary>
    private int selectedBankAccountId = 0;
    /// <summary>
    /// Re-entry guard. The confirm, import and restore handlers return at once while it is set, and
    /// it disables the selection and modal buttons.
    /// </summary>
    private bool isOperationBusy = false;
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner and not an empty table.
    /// </summary>
    private bool isLoading = true;

    // Фільтри часу
    private int selectedMonth = DateTime.Today.Month;
    /// <summary>
    /// Month and year start at today's values. 0 in either one turns that filter off, so month 3
    /// with year 0 matches March of every year.
    /// </summary>
    private int selectedYear = DateTime.Today.Year;
    /// <summary>
    /// Raw text from the search input. ApplyFilters trims and lowercases it before matching.
    /// </summary>
    private string searchQuery = "";

    // ── Стан модалок (через AppModal та бізнес-компоненти) ──
    private bool showImportModal = false;
    /// <summary>
    /// Set only by HandleSyncCompleted to the API results. It goes back to null when the import
    /// modal closes or an import succeeds, so a later manual open starts without API data.
    /// </summary>
    private List<BankTransactionPreviewDto>? apiPreviewData;
    private bool showRulesModal = false;
    private bool showSyncModal = false;
    private bool showBatchCategoryModal = false;
    /// <summary>
    /// 0 means no category chosen. The apply button stays disabled until this is greater than 0.
    /// </summary>
    private int batchSelectedCategoryId = 0;
    private bool showDeleteModal = false;
    /// <summary>
    /// isBatchDelete and isHardDelete together pick one of four delete flows. txToDelete is set
    /// only for the single-row flows. Every Ask* method writes all of these.
    /// </summary>
    private bool isBatchDelete = false;
    private bool isHardDelete = false;
    private BankTransaction? txToDelete = null;

    // -- ОБЧИСЛЮВАНІ СУМИ --
    private decimal TotalIncome => filteredTransactions.Where(t => t.Direction == TransactionDirection.Income).Sum(t => t.Amount);
    /// <summary>
    /// Sums run over the filtered list, so the cards follow the current filters and, in trash view,
    /// total the trashed rows. Example: incomes 1000 and 500 with an expense of 300 give 1500, 300
    /// and a net of 1200.
    /// </summary>
    private decimal TotalExpense => filteredTransactions.Where(t => t.Direction == TransactionDirection.Expense).Sum(t => t.Amount);
    private decimal NetBalance => TotalIncome - TotalExpense;

    // ════════════════════════════════════════════════════
    // РОЗМІТКА СТОРІНКИ
    // ════════════════════════════════════════════════════

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // One flag greys out the top-bar and toolbar controls when no company is chosen, data is
        // loading or an operation is running. The selection buttons check only isOperationBusy.
        var controlsDisabled = !CompanyContext.CurrentCompanyId.HasValue || isLoading || isOperationBusy;

        // Sequence numbers must stay fixed per call site for render diffing. Each helper below
        // runs inside its own OpenRegion, so it can number from 0 again without clashing with this
        // method.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Банківські виписки - ElbeDor")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-container d-flex flex-column h-100 min-h-0 overflow-hidden");
        builder.AddAttribute(5, "style", "gap: 12px;");

        builder.OpenRegion(6);
        RenderTopBar(builder, controlsDisabled);
        builder.CloseRegion();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex-shrink-0 m-0");
        // The totals are recomputed from filteredTransactions on every render and passed down as
        // plain values.
        builder.OpenComponent<BankSummaryCards>(9);
        builder.AddComponentParameter(10, "TotalIncome", TotalIncome);
        builder.AddComponentParameter(11, "TotalExpense", TotalExpense);
        builder.AddComponentParameter(12, "NetBalance", NetBalance);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenRegion(13);
        RenderToolbar(builder, controlsDisabled);
        builder.CloseRegion();

        builder.OpenRegion(14);
        RenderContent(builder);
        builder.CloseRegion();

        // This closes the page container. The modals below are rendered as its siblings, outside
        // the flex layout.
        builder.CloseElement();

        builder.OpenRegion(15);
        RenderFeatureModals(builder);
        builder.CloseRegion();

        builder.OpenRegion(16);
        RenderBatchCategoryModal(builder);
        builder.CloseRegion();

        builder.OpenRegion(17);
        RenderDeleteModal(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds the title block and the action buttons. The selection buttons appear only when at
    /// least one row is selected. Sync, rules and import are offered only outside trash view.
    /// </summary>
    private void RenderTopBar(RenderTreeBuilder builder, bool controlsDisabled)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-top-bar flex-shrink-0 m-0");
        builder.AddMarkupContent(2,
            "<div class=\"page-title-group overflow-hidden\"><div class=\"page-icon-box\"><i class=\"bi bi-bank fs-5\"></i></div>" +
            "<div class=\"d-flex flex-column justify-content-center text-truncate\"><h3 class=\"page-title text-truncate\" style=\"font-size: 1.15rem;\">Банківські виписки</h3>" +
            "<p class=\"page-subtitle text-truncate\">Облік безготівкових операцій, імпорт файлів та онлайн-синхронізація з банками</p></div></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-items-center gap-2 flex-shrink-0 flex-wrap");

        if (showDeleted)
        {
            // Trash view offers restore and permanent delete for the selection, both routed
            // through confirmation or guard methods.
            if (selectedIds.Count > 0)
            {
                builder.OpenRegion(5);
                RenderSelectionButton(builder, "btn-success", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmBatchRestore), "bi-arrow-counterclockwise", "Відновити обрані");
                builder.CloseRegion();

                builder.OpenRegion(6);
                RenderSelectionButton(builder, "btn-danger", EventCallback.Factory.Create<MouseEventArgs>(this, AskBatchHardDelete), "bi-x-circle", "Видалити назавжди");
                builder.CloseRegion();
            }
        }
        else
        {
            // Active view offers bulk category assignment and a soft delete. The delete goes
            // through the confirmation modal, not straight to the service.
            if (selectedIds.Count > 0)
            {
                builder.OpenRegion(7);
                RenderSelectionButton(builder, "btn-primary", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBatchCategoryModal), "bi-tag-fill", "Призначити статтю");
                builder.CloseRegion();

                builder.OpenRegion(8);
                RenderSelectionButton(builder, "btn-danger", EventCallback.Factory.Create<MouseEventArgs>(this, AskBatchDelete), "bi-trash", "В корзину");
                builder.CloseRegion();
            }

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-2");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSyncModal));
            builder.AddAttribute(12, "disabled", controlsDisabled);
            builder.AddMarkupContent(13, "<i class=\"bi bi-lightning-charge-fill text-warning\"></i><span>Синхронізація (API)</span>");
            builder.CloseElement();

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-secondary btn-sm d-inline-flex align-items-center gap-2");
            // The rules modal opens inline by setting its flag. No data is fetched, because
            // rulesList is already loaded.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showRulesModal = true; }));
            builder.AddAttribute(17, "disabled", controlsDisabled);
            builder.AddMarkupContent(18, "<i class=\"bi bi-magic text-primary\"></i><span>Правила</span>");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "badge-custom-pill badge-pill-primary");
            builder.AddAttribute(21, "style", "padding: 1px 5px !important; font-size: 0.68rem;");
            builder.AddContent(22, rulesList.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn-primary btn-sm d-inline-flex align-items-center gap-2");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImportModal));
            builder.AddAttribute(26, "disabled", controlsDisabled);
            builder.AddMarkupContent(27, "<i class=\"bi bi-file-earmark-arrow-up\"></i><span>Завантажити виписку</span>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared markup for the selection action buttons. It appends the selection size to the label,
    /// so "В корзину" with three rows selected reads "В корзину (3)".
    /// </summary>
    private void RenderSelectionButton(RenderTreeBuilder builder, string colorClass, EventCallback<MouseEventArgs> onClick, string icon, string label)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", $"btn {colorClass} btn-sm d-inline-flex align-items-center gap-1.5 shadow-sm");
        builder.AddAttribute(2, "onclick", onClick);
        builder.AddAttribute(3, "disabled", isOperationBusy);
        builder.OpenElement(4, "i");
        builder.AddAttribute(5, "class", $"bi {icon}");
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddContent(7, $"{label} ({selectedIds.Count})");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the active/trash switch, account and month selects, year input and search box. Every
    /// control except the view switch only updates page fields and calls ApplyFilters, with no
    /// service call.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder, bool controlsDisabled)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-toolbar-card flex-shrink-0 m-0");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row g-2 align-items-center w-100 m-0");

        // Активні / Корзина
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col-lg-3 col-md-4 col-sm-6 p-0 pe-sm-2");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "segmented-control w-100");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        // The active segment gets "active", and the trash segment gets "active warning", depending
        // on showDeleted.
        builder.AddAttribute(10, "class", "segment-btn w-50 justify-content-center " + (!showDeleted ? "active" : ""));
        // Switching views reloads from the service through ToggleDeletedView, because active and
        // trashed rows come from separate queries.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDeletedView(false)));
        builder.AddMarkupContent(12, "<i class=\"bi bi-check2-circle me-1\"></i><span>Активні</span>");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "count-pill");
        builder.AddContent(15, activeCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "segment-btn w-50 justify-content-center " + (showDeleted ? "active warning" : ""));
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDeletedView(true)));
        builder.AddMarkupContent(20, "<i class=\"bi bi-trash3 me-1\"></i><span>Корзина</span>");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "count-pill");
        builder.AddContent(23, deletedCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Рахунок
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "col-lg-2 col-md-3 col-sm-6 p-0 pe-sm-2");
        builder.OpenElement(26, "select");
        builder.AddAttribute(27, "class", "form-select form-select-sm fw-semibold");
        // The value is bound one way here. Changes go through OnAccountFilterChange, which parses
        // the string value itself.
        builder.AddAttribute(28, "value", selectedBankAccountId);
        builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAccountFilterChange));
        builder.AddAttribute(30, "disabled", controlsDisabled);
        builder.OpenElement(31, "option");
        builder.AddAttribute(32, "value", "0");
        builder.AddContent(33, $"🏦 Всі рахунки ({companyAccounts.Count})");
        builder.CloseElement();
        foreach (var account in companyAccounts)
        {
            // Shows only the last four IBAN characters; "UA001234" gives "1234". An IBAN shorter
            // than four characters is shown whole.
            var ibanTail = account.Iban.Length >= 4 ? account.Iban.Substring(account.Iban.Length - 4) : account.Iban;
            // Accounts with a blank BankName get a generic label so the option text is never
            // empty.
            var bankName = string.IsNullOrWhiteSpace(account.BankName) ? "Рахунок" : account.BankName;
            builder.OpenElement(34, "option");
            builder.AddAttribute(35, "value", account.Id);
            builder.AddContent(36, $"{bankName} ••{ibanTail} ({account.Currency})");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Місяць
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col-lg-2 col-md-2 col-sm-3 p-0 pe-sm-2");
        builder.OpenElement(39, "select");
        builder.AddAttribute(40, "class", "form-select form-select-sm");
        builder.AddAttribute(41, "disabled", controlsDisabled);
        builder.AddAttribute(42, "value", BindConverter.FormatValue(selectedMonth));
        // CreateBinder turns the option string into an int, stores it and reapplies the filters
        // locally. SetUpdatesAttributeName tells the renderer that this handler updates "value",
        // as @bind would.
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
        {
            selectedMonth = value;
            ApplyFilters();
        }, selectedMonth));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value", "0");
        builder.AddContent(46, "🗓\uFE0F Всі місяці");
        builder.CloseElement();
        // Month names come from the uk-UA culture whatever the server culture is. GetMonthName
        // takes 1 to 12, which the loop covers, and 0 is the separate "all months" option.
        var monthNames = CultureInfo.GetCultureInfo("uk-UA").DateTimeFormat;
        for (int month = 1; month <= 12; month++)
        {
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", month);
            builder.AddContent(49, monthNames.GetMonthName(month));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Рік
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "col-lg-1 col-md-2 col-sm-3 p-0 pe-sm-2");
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "type", "number");
        builder.AddAttribute(54, "class", "form-control form-control-sm font-monospace text-center");
        builder.AddAttribute(55, "placeholder", "2026");
        builder.AddAttribute(56, "disabled", controlsDisabled);
        // The year is formatted and parsed with the invariant culture, so a culture's group
        // separator never shows up in the number.
        builder.AddAttribute(57, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
        {
            selectedYear = value;
            ApplyFilters();
        }, selectedYear, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Пошук
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "col-lg-4 col-md-12 col-sm-6 p-0 mt-2 mt-lg-0");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "search-box-wrapper w-100");
        builder.AddAttribute(63, "style", "max-width: 100%;");
        builder.AddMarkupContent(64, "<i class=\"bi bi-search search-icon\"></i>");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "type", "text");
        builder.AddAttribute(67, "class", "form-control form-control-sm search-input");
        builder.AddAttribute(68, "placeholder", "Контрагент, ЄДРПОУ, IBAN або призначення...");
        builder.AddAttribute(69, "disabled", controlsDisabled);
        builder.AddAttribute(70, "value", BindConverter.FormatValue(searchQuery));
        // Bound to oninput, not onchange, so the list is refiltered on every keystroke.
        builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder<string>(this, value =>
        {
            searchQuery = value;
            ApplyFilters();
        }, searchQuery));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The clear button is rendered only while the query has non-blank text.
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "position-absolute end-0 top-50 translate-middle-y me-2 border-0 bg-transparent p-1 d-flex align-items-center");
            builder.AddAttribute(74, "style", "cursor: pointer; color: var(--text-muted);");
            builder.AddAttribute(75, "type", "button");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
            builder.AddAttribute(77, "title", "Очистити");
            builder.AddMarkupContent(78, "<i class=\"bi bi-x-circle-fill fs-6\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Picks one of three states in priority order. Loading wins, then a missing or zero company
    /// id, and only then the table.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        var companyId = CompanyContext.CurrentCompanyId;

        if (isLoading)
        {
            builder.AddMarkupContent(0,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\">" +
                "<div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>" +
                "<div class=\"text-muted fw-medium small\">Завантаження банківських виписок...</div></div></div>");
        }
        else if (companyId is null or 0)
        {
            // Company id 0 is treated the same as no company. LoadData also uses 0 when
            // CurrentCompanyId is null.
            builder.AddMarkupContent(1,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\">" +
                "<i class=\"bi bi-building-exclamation empty-state-icon\"></i>" +
                "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>" +
                "<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі для перегляду та синхронізації банківських виписок.</p></div></div>");
        }
        else
        {
            // The table receives the same selectedIds set this page holds and reports every action
            // through callbacks. The page then makes the service calls and reloads.
            builder.OpenComponent<BankTransactionTable>(2);
            builder.AddComponentParameter(3, "Transactions", filteredTransactions);
            builder.AddComponentParameter(4, "Categories", categoriesList);
            builder.AddComponentParameter(5, "SearchQuery", searchQuery);
            builder.AddComponentParameter(6, "SelectedIds", selectedIds);
            builder.AddComponentParameter(7, "ShowDeleted", showDeleted);
            builder.AddComponentParameter(8, "OnSelectionChanged", EventCallback.Factory.Create<HashSet<int>>(this, HandleSelectionChanged));
            // The tuple carries (transaction id, category id) into HandleCategoryUpdated.
            builder.AddComponentParameter(9, "OnCategoryUpdated", EventCallback.Factory.Create<(int, int)>(this, HandleCategoryUpdated));
            builder.AddComponentParameter(10, "OnDelete", EventCallback.Factory.Create<int>(this, AskDeleteTransaction));
            builder.AddComponentParameter(11, "OnRestore", EventCallback.Factory.Create<int>(this, HandleRestoreSingle));
            builder.AddComponentParameter(12, "OnHardDelete", EventCallback.Factory.Create<int>(this, AskHardDeleteSingle));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// All three feature modals are always in the tree. IsOpen alone decides whether each one
    /// shows, so their parameters update even while they are hidden.
    /// </summary>
    private void RenderFeatureModals(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BankSyncModal>(0);
        builder.AddComponentParameter(1, "IsOpen", showSyncModal);
        builder.AddComponentParameter(2, "SyncAccounts", syncAccountsList);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => { showSyncModal = false; }));
        builder.AddComponentParameter(4, "OnSyncCompleted", EventCallback.Factory.Create<List<BankTransactionPreviewDto>>(this, HandleSyncCompleted));
        builder.CloseComponent();

        builder.OpenComponent<BankImportModal>(5);
        builder.AddComponentParameter(6, "IsOpen", showImportModal);
        // With no company selected, 0 is passed, the same sentinel the rest of the page uses.
        builder.AddComponentParameter(7, "CompanyId", CompanyContext.CurrentCompanyId ?? 0);
        builder.AddComponentParameter(8, "Categories", categoriesList);
        // This is the list OpenImportModal loads. When the modal is opened from
        // HandleSyncCompleted, it keeps whatever that list last held.
        builder.AddComponentParameter(9, "ExistingTransactions", allTransactionsForCheck);
        builder.AddComponentParameter(10, "ApiPreviewData", apiPreviewData);
        // Closing also drops apiPreviewData, so the next manual import opens without the earlier
        // API preview.
        builder.AddComponentParameter(11, "OnClose", EventCallback.Factory.Create(this, () =>
        {
            showImportModal = false;
            apiPreviewData = null;
        }));
        // A company created from inside the import modal triggers a full LoadData.
        builder.AddComponentParameter(12, "OnCompanyCreated", EventCallback.Factory.Create(this, LoadData));
        builder.AddComponentParameter(13, "OnImportConfirmed", EventCallback.Factory.Create<List<BankTransactionPreviewDto>>(this, HandleImportConfirmed));
        builder.CloseComponent();

        builder.OpenComponent<BankRulesModal>(14);
        builder.AddComponentParameter(15, "IsOpen", showRulesModal);
        builder.AddComponentParameter(16, "Rules", rulesList);
        builder.AddComponentParameter(17, "Categories", categoriesList);
        builder.AddComponentParameter(18, "OnClose", EventCallback.Factory.Create(this, () => { showRulesModal = false; }));
        // Rule add and delete persist through the service and then refetch the whole rule list.
        builder.AddComponentParameter(19, "OnRuleAdded", EventCallback.Factory.Create<CategoryRule>(this, HandleRuleAdded));
        builder.AddComponentParameter(20, "OnRuleDeleted", EventCallback.Factory.Create<int>(this, HandleRuleDeleted));
        builder.CloseComponent();
    }

    /// <summary>
    /// The batch-category dialog is built on the shared AppModal. Its body and footer are passed as
    /// RenderFragment delegates that point at the methods below.
    /// </summary>
    private void RenderBatchCategoryModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "IsOpen", showBatchCategoryModal);
        builder.AddComponentParameter(2, "Title", "Масове призначення статті");
        builder.AddComponentParameter(3, "Icon", "bi-tag-fill");
        builder.AddComponentParameter(4, "IconColorClass", "text-primary");
        builder.AddComponentParameter(5, "MaxWidth", "480px");
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, () => { showBatchCategoryModal = false; }));
        // ChildContent and FooterContent are RenderFragment parameters, so method groups with the
        // RenderTreeBuilder signature can be cast and passed directly.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBatchCategoryBody);
        builder.AddAttribute(8, "FooterContent", (RenderFragment)RenderBatchCategoryFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// The body repeats the selection size and lists every loaded category, with 0 as the "choose"
    /// option.
    /// </summary>
    private void RenderBatchCategoryBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "text-secondary small mb-3");
        builder.AddAttribute(2, "style", "line-height: 1.45;");
        builder.AddContent(3, "Оберіть статтю руху коштів, яка буде призначена для всіх ");
        builder.OpenElement(4, "strong");
        builder.AddAttribute(5, "class", "text-main font-monospace fs-6");
        builder.AddContent(6, selectedIds.Count);
        builder.CloseElement();
        builder.AddContent(7, " обраних банківських операцій:");
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "mb-3");
        builder.AddMarkupContent(10, "<label class=\"form-label small fw-semibold text-secondary mb-1.5\">Стаття руху коштів <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "class", "form-select fw-medium");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(batchSelectedCategoryId));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder<int>(this, value => { batchSelectedCategoryId = value; }, batchSelectedCategoryId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(15, "option");
        builder.AddAttribute(16, "value", "0");
        builder.AddContent(17, "-- Оберіть статтю зі списку --");
        builder.CloseElement();
        foreach (var category in categoriesList)
        {
            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", category.Id);
            // Each option label adds the category type name from EnumDisplayExtensions so
            // categories with the same name can be told apart.
            builder.AddContent(20, $"{category.Name} ({EnumDisplayExtensions.ToCategoryTypeName(category.Type)})");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21,
            "<div class=\"p-2.5 rounded-3 border d-flex align-items-center gap-2\" style=\"background-color: var(--primary-subtle, rgba(66, 133, 244, 0.08)); border-color: rgba(66, 133, 244, 0.25) !important;\">" +
            "<i class=\"bi bi-info-circle-fill text-primary flex-shrink-0\"></i>" +
            "<span class=\"small text-secondary\" style=\"font-size: 0.78rem;\">Після застосування всі обрані операції автоматично отримають статус «Розпізнано».</span></div>");
    }

    private void RenderBatchCategoryFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-secondary px-3");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showBatchCategoryModal = false; }));
        builder.AddAttribute(4, "disabled", isOperationBusy);
        builder.AddContent(5, "Скасувати");
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmBatchCategory));
        // Apply stays disabled until a real category is picked and no operation is running.
        // ConfirmBatchCategory repeats both checks.
        builder.AddAttribute(10, "disabled", batchSelectedCategoryId <= 0 || isOperationBusy);
        // While busy, a spinner replaces the check icon.
        if (isOperationBusy)
            builder.AddMarkupContent(11, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
        else
            builder.AddMarkupContent(12, "<i class=\"bi bi-check2\"></i>");
        builder.OpenElement(13, "span");
        builder.AddContent(14, $"Застосувати до обраних ({selectedIds.Count})");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One dialog serves all four delete flows. isHardDelete and isBatchDelete, set by the Ask*
    /// methods, decide its title, colours and text.
    /// </summary>
    private void RenderDeleteModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        builder.AddComponentParameter(1, "IsOpen", showDeleteModal);
        // Hard delete takes priority in the title. Batch soft delete gives "Переміщення в
        // корзину", and a single soft delete gives "Видалення операції".
        builder.AddComponentParameter(2, "Title", isHardDelete ? "Остаточне видалення з БД" : isBatchDelete ? "Переміщення в корзину" : "Видалення операції");
        builder.AddComponentParameter(3, "Icon", "bi-exclamation-triangle-fill");
        builder.AddComponentParameter(4, "IconColorClass", isHardDelete ? "text-danger" : "text-warning");
        builder.AddComponentParameter(5, "MaxWidth", "480px");
        // Closing goes through CloseDeleteModal, which does nothing while an operation runs.
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderDeleteBody);
        builder.AddAttribute(8, "FooterContent", (RenderFragment)RenderDeleteFooter);
        builder.CloseComponent();
    }

    /// <summary>
    /// The hard-delete warning is the same for one row or many. A batch soft delete shows the
    /// selection size. A single soft delete shows the row's date, signed amount and counterparty.
    /// </summary>
    private void RenderDeleteBody(RenderTreeBuilder builder)
    {
        if (isHardDelete)
        {
            builder.AddMarkupContent(0,
                "<p class=\"mb-3 text-danger fw-semibold\" style=\"font-size: 0.88rem; line-height: 1.45;\">" +
                "Увага! Обрані банківські операції будуть безповоротно стерті з бази даних. Відновити їх буде неможливо.</p>");
        }
        else if (isBatchDelete)
        {
            builder.OpenElement(1, "p");
            builder.AddAttribute(2, "class", "mb-3 text-secondary");
            builder.AddAttribute(3, "style", "font-size: 0.88rem; line-height: 1.45;");
            builder.AddContent(4, "Ви дійсно бажаєте перемістити в корзину ");
            builder.OpenElement(5, "strong");
            builder.AddAttribute(6, "class", "text-main font-monospace fs-6");
            builder.AddContent(7, selectedIds.Count);
            builder.CloseElement();
            builder.AddContent(8, " обраних банківських операцій?");
            builder.CloseElement();
        }
        else if (txToDelete != null)
        {
            // The direction alone picks the sign and colour for the amount shown below.
            var isIncome = txToDelete.Direction == TransactionDirection.Income;

            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "mb-3 text-secondary");
            builder.AddAttribute(11, "style", "font-size: 0.88rem; line-height: 1.45;");
            builder.AddContent(12, "Перемістити операцію від ");
            builder.OpenElement(13, "strong");
            builder.AddAttribute(14, "class", "text-main");
            builder.AddContent(15, txToDelete.TransactionDate.ToString("dd.MM.yyyy"));
            builder.CloseElement();
            builder.AddContent(16, " у корзину?");
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "p-3 rounded-3 mb-3 border");
            builder.AddAttribute(19, "style", "background-color: var(--control-bg); border: 1px solid var(--card-border);");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "d-flex justify-content-between align-items-center mb-1");
            builder.AddMarkupContent(22, "<span class=\"text-secondary small\">Сума:</span>");
            builder.OpenElement(23, "strong");
            builder.AddAttribute(24, "class", "font-monospace fs-6");
            builder.AddAttribute(25, "style", "color: " + (isIncome ? "var(--success, #34a853)" : "var(--danger, #ea4335)") + ";");
            // The amount uses N2 under the current culture, so separators follow that culture. An
            // expense of 1234.5 shows with a leading minus and two decimals.
            builder.AddContent(26, $"{(isIncome ? "+" : "-")}{txToDelete.Amount.ToString("N2")} ₴");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "d-flex justify-content-between align-items-center mb-1");
            builder.AddMarkupContent(29, "<span class=\"text-secondary small\">Контрагент:</span>");
            builder.OpenElement(30, "strong");
            builder.AddAttribute(31, "class", "text-main small text-truncate");
            builder.AddAttribute(32, "style", "max-width: 250px;");
            builder.AddContent(33, string.IsNullOrWhiteSpace(txToDelete.CounterpartyName) ? "—" : txToDelete.CounterpartyName);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // The closing note differs by flow. Hard deletes say they cannot be undone, and soft
        // deletes point to the trash tab for restoring.
        builder.OpenElement(34, "p");
        builder.AddAttribute(35, "class", "text-secondary small mb-0");
        builder.AddAttribute(36, "style", "font-size: 0.78rem; line-height: 1.4;");
        builder.AddContent(37, isHardDelete
            ? "Цю дію неможливо скасувати."
            : "Видалені операції не враховуватимуться у розрахунках, але ви зможете відновити їх у будь-який момент із вкладки «Корзина».");
        builder.CloseElement();
    }

    private void RenderDeleteFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-secondary px-3");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
        builder.AddAttribute(4, "disabled", isOperationBusy);
        builder.AddContent(5, "Скасувати");
        builder.CloseElement();

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        // The confirm button is red for a permanent delete and amber for moving rows to the trash.
        builder.AddAttribute(8, "class", "btn " + (isHardDelete ? "btn-danger" : "btn-warning") + " px-3 d-inline-flex align-items-center gap-1.5");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        builder.AddAttribute(10, "disabled", isOperationBusy);
        if (isOperationBusy)
        {
            builder.AddMarkupContent(11, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
        }
        else
        {
            builder.OpenElement(12, "i");
            builder.AddAttribute(13, "class", "bi " + (isHardDelete ? "bi-x-circle" : "bi-trash"));
            builder.CloseElement();
        }
        builder.OpenElement(14, "span");
        builder.AddContent(15, isHardDelete ? "Так, стерти назавжди" : "Перемістити в корзину");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The subscription is attached before any await, so a company change during the initial loads
    /// is still handled. Categories and rules load before LoadData.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;

        var cats = await StatementService.GetCategoriesAsync();
        categoriesList = cats ?? new List<CashFlowCategory>();

        var rules = await StatementService.GetRulesAsync();
        rulesList = rules ?? new List<CategoryRule>();

        await LoadData();
    }

    /// <summary>
    /// async void because it is an event handler. UI flags and the selection are reset right away,
    /// and the reload and re-render run through InvokeAsync on the component's dispatcher, since
    /// the event can be raised from outside it.
    /// </summary>
    private async void HandleGlobalCompanyChanged()
    {
        showSyncModal = false;
        showImportModal = false;
        showBatchCategoryModal = false;
        selectedBankAccountId = 0;
        selectedIds.Clear();

        await InvokeAsync(async () =>
        {
            await LoadData();
            StateHasChanged();
        });
    }

    /// <summary>
    /// With no company, the lists, selection and counts are cleared and isLoading is set to false
    /// directly. Otherwise it loads accounts, counts and the transactions for the current view,
    /// prunes the selection and applies the filters. Failures become a toast, and isLoading is
    /// always reset.
    /// </summary>
    private async Task LoadData()
    {
        var currentCompId = CompanyContext.CurrentCompanyId ?? 0;

        if (currentCompId == 0)
        {
            rawTransactionsList.Clear();
            filteredTransactions.Clear();
            companyAccounts.Clear();
            selectedIds.Clear();
            activeCount = 0;
            deletedCount = 0;
            isLoading = false;
            return;
        }

        isLoading = true;
        try
        {
            companyAccounts = await StatementService.GetCompanyBankAccountsAsync(currentCompId);
            var counts = await StatementService.GetCountsAsync(currentCompId);
            activeCount = counts.ActiveCount;
            deletedCount = counts.DeletedCount;

            // Passing null for both dates asks the service for no date range. Month and year
            // filtering happen afterwards in ApplyFilters.
            var txs = await StatementService.GetTransactionsAsync(currentCompId, null, null, showDeleted);
            rawTransactionsList = txs ?? new List<BankTransaction>();

            // Drops selected ids that no longer exist after the reload. Example: selection {5, 7}
            // with only id 5 reloaded leaves {5}.
            selectedIds.RemoveWhere(id => !rawTransactionsList.Any(t => t.Id == id));
            ApplyFilters();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка завантаження виписок: " + ex.Message, "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task ToggleDeletedView(bool isDeleted)
    {
        showDeleted = isDeleted;
        // The selection is cleared before reloading so ids from one view never carry over into the
        // other.
        selectedIds.Clear();
        await LoadData();
    }

    private void OnAccountFilterChange(ChangeEventArgs e)
    {
        // Unparseable values leave the previous account filter and the current list unchanged.
        if (int.TryParse(e.Value?.ToString(), out var val))
        {
            selectedBankAccountId = val;
            ApplyFilters();
        }
    }

    /// <summary>
    /// Combines all active filters with AND over the raw list and replaces filteredTransactions. No
    /// service call is made, so filter changes are instant.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<BankTransaction> q = rawTransactionsList;

        if (selectedBankAccountId > 0)
            q = q.Where(t => t.BankAccountId == selectedBankAccountId);

        if (selectedMonth > 0)
            q = q.Where(t => t.TransactionDate.Month == selectedMonth);

        if (selectedYear > 0)
            q = q.Where(t => t.TransactionDate.Year == selectedYear);

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            // Trimmed and lowercased once. " Ltd " becomes "ltd" and matches the counterparty
            // "ACME LTD" below.
            var searchLower = searchQuery.Trim().ToLowerInvariant();
            // Name, purpose and IBAN are lowercased before Contains, which makes them
            // case-insensitive. The tax id is compared as stored against the lowercased query.
            // Null fields never match.
            q = q.Where(t =>
                (t.CounterpartyName != null && t.CounterpartyName.ToLower().Contains(searchLower)) ||
                (t.CounterpartyTaxId != null && t.CounterpartyTaxId.Contains(searchLower)) ||
                (t.Purpose != null && t.Purpose.ToLower().Contains(searchLower)) ||
                (t.BankAccount != null && t.BankAccount.Iban.ToLowerInvariant().Contains(searchLower)));
        }

        // Sorts newest first and materializes the result, so later changes to rawTransactionsList
        // don't affect the displayed list.
        filteredTransactions = q.OrderByDescending(t => t.TransactionDate).ToList();
    }

    private void ClearSearch()
    {
        searchQuery = "";
        ApplyFilters();
    }

    // ════════════════════════════════════════════════════
    // ВИБІР ТА МАСОВІ ДІЇ
    // ════════════════════════════════════════════════════

    private void HandleSelectionChanged(HashSet<int> ids)
    {
        // Takes the table's set as the page's selection. The same instance goes back to the table
        // on the next render.
        selectedIds = ids;
        StateHasChanged();
    }

    /// <summary>
    /// The chosen category is reset on every open so an earlier choice is never applied by
    /// accident.
    /// </summary>
    private void OpenBatchCategoryModal()
    {
        batchSelectedCategoryId = 0;
        showBatchCategoryModal = true;
    }

    private async Task ConfirmBatchCategory()
    {
        // The guard repeats the button's disabled conditions in case the handler fires anyway.
        if (isOperationBusy || batchSelectedCategoryId <= 0 || !selectedIds.Any()) return;

        isOperationBusy = true;
        // Forces a render before the first await so the spinner and disabled buttons show during
        // the service call.
        StateHasChanged();

        try
        {
            // A snapshot of the ids is taken, so the toast count survives selectedIds.Clear()
            // below. On failure the modal stays open and the selection is kept.
            var ids = selectedIds.ToList();
            await StatementService.UpdateCategoryBatchAsync(ids, batchSelectedCategoryId);
            
            showBatchCategoryModal = false;
            selectedIds.Clear();
            await LoadData();

            Toast.ShowSuccess($"Статтю успішно призначено для {ids.Count} операцій!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка масового призначення статті: " + ex.Message, "Помилка");
        }
        finally
        {
            isOperationBusy = false;
            StateHasChanged();
        }
    }

    private async Task OpenSyncModal()
    {
        var compId = CompanyContext.CurrentCompanyId ?? 0;
        if (compId == 0) return;

        try
        {
            // Sync accounts are refetched on every open. The modal opens only if this call
            // succeeds.
            syncAccountsList = await StatementService.GetSyncAccountsAsync(compId);
            showSyncModal = true;
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка отримання списку рахунків: " + ex.Message, "Помилка");
        }
    }

    private void HandleSyncCompleted(List<BankTransactionPreviewDto> newItems)
    {
        // A non-empty result opens the import modal directly with the API rows as its preview. It
        // skips the reload that OpenImportModal performs. An empty result only shows a toast.
        if (newItems.Any())
        {
            apiPreviewData = newItems;
            showImportModal = true;
            Toast.ShowInfo($"Отримано {newItems.Count} операцій через API.", "Інформація");
        }
        else
        {
            Toast.ShowInfo("Нових операцій не знайдено.", "Інформація");
        }
    }

    // ════════════════════════════════════════════════════
    // ДІЇ МОДАЛОК
    // ════════════════════════════════════════════════════

    private async Task OpenImportModal()
    {
        // No company means no import. The button is already disabled in that case.
        var compId = CompanyContext.CurrentCompanyId ?? 0;
        if (compId == 0) return;

        // Loads the company's non-deleted transactions with no date range, regardless of the
        // current view or filters, before the modal opens.
        var txs = await StatementService.GetTransactionsAsync(compId, null, null, false);
        allTransactionsForCheck = txs ?? new List<BankTransaction>();
        showImportModal = true;
    }

    /// <summary>
    /// Saves the previewed rows, then clears the API preview and reloads. The toast shows the count
    /// the service returns, which is not necessarily the number of items passed in.
    /// </summary>
    private async Task HandleImportConfirmed(List<BankTransactionPreviewDto> itemsToImport)
    {
        if (isOperationBusy) return;
        var compId = CompanyContext.CurrentCompanyId ?? 0;
        if (compId == 0) return;

        isOperationBusy = true;
        StateHasChanged();

        try
        {
            int savedCount = await StatementService.ImportTransactionsPreviewAsync(compId, itemsToImport);
            
            apiPreviewData = null;
            await LoadData();

            Toast.ShowSuccess($"Успішно збережено {savedCount} банківських операцій!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження операцій: " + ex.Message, "Помилка");
        }
        finally
        {
            isOperationBusy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Updates one row's category and reloads the whole list, not just that row. There is no busy
    /// guard here.
    /// </summary>
    private async Task HandleCategoryUpdated((int txId, int catId) args)
    {
        try
        {
            await StatementService.UpdateCategoryAsync(args.txId, args.catId);
            await LoadData();
            Toast.ShowSuccess("Статтю операції оновлено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка зміни статті: " + ex.Message, "Помилка");
        }
    }

    // ════════════════════════════════════════════════════
    // ДІЇ ВИДАЛЕННЯ ТА ВІДНОВЛЕННЯ
    // ════════════════════════════════════════════════════

    private void AskDeleteTransaction(int txId)
    {
        // Looks the row up in the current raw list. If the id is not there, no modal opens.
        txToDelete = rawTransactionsList.FirstOrDefault(t => t.Id == txId);
        if (txToDelete != null)
        {
            isBatchDelete = false;
            isHardDelete = false;
            showDeleteModal = true;
        }
    }

    /// <summary>
    /// Batch soft delete. It needs a non-empty selection, and txToDelete is cleared because
    /// ConfirmDelete then uses selectedIds.
    /// </summary>
    private void AskBatchDelete()
    {
        if (!selectedIds.Any()) return;
        isBatchDelete = true;
        isHardDelete = false;
        txToDelete = null;
        showDeleteModal = true;
    }

    /// <summary>
    /// Single-row permanent delete, offered from the trash view's table.
    /// </summary>
    private void AskHardDeleteSingle(int txId)
    {
        txToDelete = rawTransactionsList.FirstOrDefault(t => t.Id == txId);
        if (txToDelete != null)
        {
            isBatchDelete = false;
            isHardDelete = true;
            showDeleteModal = true;
        }
    }

    /// <summary>
    /// Batch permanent delete of the selected trashed rows.
    /// </summary>
    private void AskBatchHardDelete()
    {
        if (!selectedIds.Any()) return;
        isBatchDelete = true;
        isHardDelete = true;
        txToDelete = null;
        showDeleteModal = true;
    }

    private void CloseDeleteModal()
    {
        // Refuses to close while an operation runs, so the dialog cannot vanish mid-delete.
        // Otherwise all delete flags are reset.
        if (isOperationBusy) return;
        showDeleteModal = false;
        isBatchDelete = false;
        isHardDelete = false;
        txToDelete = null;
    }

    private async Task ConfirmDelete()
    {
        if (isOperationBusy) return;
        isOperationBusy = true;
        StateHasChanged();

        try
        {
            // Single flows use txToDelete, which the Ask* methods set before opening the modal.
            // Batch flows snapshot the selection.
            var ids = !isBatchDelete ? new List<int> { txToDelete!.Id } : selectedIds.ToList();

            // Both branches clear the selection, close the modal, reload and then toast. They
            // differ only in the service call and message. On failure the modal stays open with
            // its flags as they were.
            if (isHardDelete)
            {
                await StatementService.HardDeleteTransactionsAsync(ids);
                selectedIds.Clear();
                showDeleteModal = false;
                await LoadData();
                Toast.ShowSuccess("Операції остаточно видалено з бази.", "Успішно");
            }
            else
            {
                await StatementService.SoftDeleteTransactionsAsync(ids);
                selectedIds.Clear();
                showDeleteModal = false;
                await LoadData();
                Toast.ShowWarning("Операції переміщено в корзину.", "Увага");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка: " + ex.Message, "Помилка");
        }
        finally
        {
            isOperationBusy = false;
            StateHasChanged();
        }
    }

    private async Task HandleRestoreSingle(int txId)
    {
        if (isOperationBusy) return;
        isOperationBusy = true;
        try
        {
            // Restores one row through the same service call the batch restore uses, with a
            // one-item list.
            await StatementService.RestoreTransactionsAsync(new List<int> { txId });
            await LoadData();
            Toast.ShowSuccess("Операцію відновлено з корзини!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка відновлення: " + ex.Message, "Помилка");
        }
        finally
        {
            isOperationBusy = false;
        }
    }

    private async Task ConfirmBatchRestore()
    {
        if (!selectedIds.Any() || isOperationBusy) return;
        isOperationBusy = true;
        try
        {
            // The ids are copied before the selection is cleared so the toast can report how many
            // were restored.
            var ids = selectedIds.ToList();
            await StatementService.RestoreTransactionsAsync(ids);
            selectedIds.Clear();
            await LoadData();
            Toast.ShowSuccess($"Відновлено {ids.Count} операцій із корзини!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка відновлення: " + ex.Message, "Помилка");
        }
        finally
        {
            isOperationBusy = false;
        }
    }

    // ════════════════════════════════════════════════════
    // МАНІПУЛЯЦІЇ ПРАВИЛАМИ
    // ════════════════════════════════════════════════════

    private async Task HandleRuleAdded(CategoryRule rule)
    {
        try
        {
            await StatementService.SaveRuleAsync(rule);
            // After saving, the full rule list is refetched, not extended locally, so the badge
            // and modal show exactly what the service holds.
            var refreshedRules = await StatementService.GetRulesAsync();
            rulesList = refreshedRules ?? new List<CategoryRule>();
            Toast.ShowSuccess("Правило успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка: " + ex.Message, "Помилка");
        }
    }

    private async Task HandleRuleDeleted(int ruleId)
    {
        try
        {
            // Deletes by id and then refetches the rule list in the same way as HandleRuleAdded.
            await StatementService.DeleteRuleAsync(ruleId);
            var refreshedRules = await StatementService.GetRulesAsync();
            rulesList = refreshedRules ?? new List<CategoryRule>();
            Toast.ShowSuccess("Правило видалено.", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// Detaching the handler stops a disposed page from reloading when the company changes later.
    /// </summary>
    public void Dispose()
    {
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
    }
}

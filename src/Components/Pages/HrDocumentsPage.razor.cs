/*
 * Builds the HR document registry page by hand with a RenderTreeBuilder: a header with a create
 * button, a filter toolbar, then either a state message or the document table, and two modals for
 * create/edit and for delete confirmation. On initialization it subscribes to company-change and
 * open-create events from injected services, takes a one-shot pending employee id, and loads the
 * current company's documents into allDocumentsList. Each filter handler sets its own field and
 * calls ApplyFilters, which rebuilds filteredDocumentsList from the full list, and the table is
 * fed only that derived list. Saving, deleting and a company switch all go through LoadData, which
 * refetches and refilters. Dispose removes both event subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.HrDocuments;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Components.Pages;

/// <summary>
/// Інтерактивна сторінка кадрових документів (/hr-documents)
/// </summary>
[Route("/hr-documents")]
public class HrDocumentsPage : ComponentBase, IDisposable
{
    [Inject] private DocumentRegistryService DocRegistryService { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private EmployeeService EmployeeService { get; set; } = null!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
    [Inject] private HrDocumentPrintService PrintService { get; set; } = null!;

    /// <summary>
    /// Holds every document returned for the current company, unfiltered; it is the source for
    /// ApplyFilters and is also passed to the create modal as ExistingDocuments.
    /// </summary>
    private List<GeneratedDocument> allDocumentsList = [];
    /// <summary>
    /// Derived view of allDocumentsList after date, category and search filters and sorting; it
    /// drives the table, the count badge and the empty-state check.
    /// </summary>
    private List<GeneratedDocument> filteredDocumentsList = [];

    /// <summary>
    /// The preset decides which fromDate/toDate bounds are set and whether the date inputs are
    /// enabled; only Custom enables them.
    /// </summary>
    private DatePeriodPreset selectedPeriodPreset = DatePeriodPreset.AllTime;
    private DateTime? fromDate = null;
    private DateTime? toDate = null;
    /// <summary>
    /// 0 means no category filter; 1 to 4 match the option values of the category select and are
    /// compared with the document type's CategoryId.
    /// </summary>
    private int selectedCategory = 0;
    private string searchQuery = "";

    private bool showCreateModal = false;
    /// <summary>
    /// Null while creating a new document; when set, the create modal edits this document and
    /// SaveDoc passes its Id to the service.
    /// </summary>
    private GeneratedDocument? editingDoc = null;

    // Передача параметрів для попереднього заповнення при натисканні з Картки Працівника
    private int? pendingInitialEmployeeId = null;
    /// <summary>
    /// Together with pendingInitialEmployeeId and pendingBasedOnDoc, prefills the create modal;
    /// every path that opens or closes the modal sets or resets all three.
    /// </summary>
    private DocumentType? pendingInitialDocType = null;
    private GeneratedDocument? pendingBasedOnDoc = null;

    // Підтвердження видалення
    private bool showDeleteModal = false;
    /// <summary>
    /// Kept apart from showDeleteModal so the confirmation text can read the document's name,
    /// number, employee and date while the modal is open.
    /// </summary>
    private GeneratedDocument? docToDelete = null;

    /// <summary>
    /// Starts true so the first render shows the spinner rather than an empty-state message before
    /// LoadData has finished.
    /// </summary>
    private bool isLoading = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null company id disables the create button, the filters and the search box; the date
        // inputs are additionally disabled unless the Custom preset is selected.
        bool noCompany = !CompanyContext.CurrentCompanyId.HasValue;
        bool controlsDisabled = noCompany || isLoading;
        bool datesDisabled = isLoading || selectedPeriodPreset != DatePeriodPreset.Custom || noCompany;

        // Each option takes three sequence numbers (base, base+1, base+2), so the calls below step
        // by four, for example 27, 31, 35; Blazor needs these numbers fixed per source position to
        // diff renders.
        void AddOption(int sequence, object value, string text)
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", value);
            builder.AddMarkupContent(sequence + 2, text);
            builder.CloseElement();
        }

        builder.OpenComponent<PageTitle>(0);
        // The page title is set through the PageTitle component, which places it in the document
        // head rather than in the page body.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Кадрові документи")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-container");

        // Верхня панель із заголовком та кнопкою створення
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-top-bar");
        builder.AddMarkupContent(8, "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-file-earmark-text-fill fs-5\"></i></div>\r\n            <div><h3 class=\"page-title\">Кадрові документи</h3>\r\n                <p class=\"page-subtitle\">\r\n                    Реєстр кадрових наказів, заяв працівників, трудових договорів та довідок\r\n                </p></div></div>\r\n\r\n        ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
        builder.AddAttribute(12, "disabled", controlsDisabled);
        builder.AddMarkupContent(13, "<i class=\"bi bi-plus-lg\"></i>\r\n            ");
        builder.AddMarkupContent(14, "<span>Створити документ</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n    \r\n    ");

        // Панель фільтрів
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "page-toolbar-card flex-column align-items-stretch gap-2");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row g-2 align-items-center");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-md-3 col-sm-6");
        builder.OpenElement(22, "select");
        builder.AddAttribute(23, "class", "form-select form-select-sm");
        // The enum value is written as the select's value, and the option values are enum members
        // too, so the browser shows the matching option selected.
        builder.AddAttribute(24, "value", selectedPeriodPreset);
        builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPeriodPresetChange));
        builder.AddAttribute(26, "disabled", controlsDisabled);
        AddOption(27, DatePeriodPreset.AllTime, "За весь час");
        AddOption(31, DatePeriodPreset.CurrentYear, "Поточний рік");
        AddOption(35, DatePeriodPreset.CurrentMonth, "Поточний місяць");
        AddOption(39, DatePeriodPreset.Last30Days, "За останні 30 днів");
        AddOption(43, DatePeriodPreset.Custom, "Довільний період");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n\r\n            ");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "col-md-2 col-sm-3");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "type", "date");
        builder.AddAttribute(51, "class", "form-control form-control-sm font-monospace");
        // Date inputs need the yyyy-MM-dd form; a null bound renders no value and the input
        // appears empty.
        builder.AddAttribute(52, "value", fromDate?.ToString("yyyy-MM-dd"));
        builder.AddAttribute(53, "disabled", datesDisabled);
        builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromDateChange));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n\r\n            ");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "col-md-2 col-sm-3");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "type", "date");
        builder.AddAttribute(60, "class", "form-control form-control-sm font-monospace");
        builder.AddAttribute(61, "value", toDate?.ToString("yyyy-MM-dd"));
        builder.AddAttribute(62, "disabled", datesDisabled);
        builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToDateChange));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n\r\n            ");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "col-md-5 col-sm-12");
        builder.OpenElement(67, "select");
        builder.AddAttribute(68, "class", "form-select form-select-sm");
        builder.AddAttribute(69, "value", selectedCategory);
        builder.AddAttribute(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCategoryFilterChange));
        builder.AddAttribute(71, "disabled", controlsDisabled);
        AddOption(72, "0", "Всі типи документів");
        AddOption(76, "1", "Тільки Накази");
        AddOption(80, "2", "Тільки Заяви");
        AddOption(84, "3", "Тільки Договори");
        AddOption(88, "4", "Тільки Довідки");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, "\r\n\r\n        ");

        // Рядок пошуку
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "search-box-wrapper flex-grow-1");
        builder.AddAttribute(96, "style", "max-width: 100%;");
        builder.AddMarkupContent(97, "<i class=\"bi bi-search search-icon\"></i>\r\n                ");
        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "type", "text");
        builder.AddAttribute(100, "class", "form-control search-input");
        builder.AddAttribute(101, "placeholder", "Пошук за номером документа, назвою або ПІБ працівника...");
        builder.AddAttribute(102, "disabled", controlsDisabled);
        builder.AddAttribute(103, "value", BindConverter.FormatValue(searchQuery));
        // CreateBinder on oninput updates searchQuery and refilters on every keystroke, not only
        // when focus leaves the box.
        builder.AddAttribute(104, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            searchQuery = value;
            ApplyFilters();
        }, searchQuery));
        // Marks the value attribute as updated by this event, so the renderer does not overwrite
        // text the user is typing with a stale value.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // The clear button appears only when the query has non-whitespace text, which is the same
        // test ApplyFilters uses to decide whether to search at all.
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "class", "position-absolute end-0 top-50 translate-middle-y me-2 border-0 bg-transparent p-1 d-flex align-items-center");
            builder.AddAttribute(107, "style", "cursor: pointer; color: var(--text-muted);");
            builder.AddAttribute(108, "type", "button");
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
            builder.AddAttribute(110, "title", "Очистити");
            builder.AddMarkupContent(111, "<i class=\"bi bi-x-circle-fill fs-6\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The count badge is hidden when nothing matches, so a zero count is never shown beside
        // the empty-state message.
        if (filteredDocumentsList.Any())
        {
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "badge-custom-pill badge-pill-primary font-monospace d-none d-md-inline-flex");
            builder.AddContent(114, filteredDocumentsList.Count);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n\r\n    \r\n    ");

        // Таблиця документів або стан сторінки
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "page-table-card");
        // State precedence: the loading spinner wins, then the missing-company message, then the
        // empty result, and only then the table.
        if (isLoading)
        {
            builder.AddMarkupContent(118, "<div class=\"page-state-container\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\r\n                <div class=\"text-muted fw-medium small\">Завантаження кадрових документів...</div></div>");
        }
        else if ((CompanyContext.CurrentCompanyId ?? 0) == 0)
        {
            builder.AddMarkupContent(119, "<div class=\"page-state-container\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\r\n                <h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\r\n                <p class=\"page-subtitle max-w-sm mx-auto\">\r\n                    Оберіть діюче підприємство у верхній панелі для перегляду реєстру кадрових наказів та заяв.\r\n                </p></div>");
        }
        else if (!filteredDocumentsList.Any())
        {
            // With no search text the empty list comes from the period or category filters or an
            // empty registry, so the wording points to the create button instead of the query.
            bool noSearch = string.IsNullOrWhiteSpace(searchQuery);
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "page-state-container");
            builder.AddMarkupContent(122, "<i class=\"bi bi-file-earmark-x empty-state-icon\"></i>\r\n                ");
            builder.OpenElement(123, "h5");
            builder.AddAttribute(124, "class", "mt-3 fw-semibold text-main fs-6");
            builder.AddContent(125, noSearch ? "Документів не знайдено" : "Нічого не знайдено");
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n                ");
            builder.OpenElement(127, "p");
            builder.AddAttribute(128, "class", "page-subtitle max-w-sm mx-auto");
            builder.AddContent(129, noSearch
                ? "У поточному підприємстві за обраний період немає зареєстрованих кадрових документів. Натисніть «Створити документ»."
                : "За запитом «" + searchQuery + "» документів не знайдено.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<HrDocumentTable>(130);
            builder.AddComponentParameter(131, "Documents", filteredDocumentsList);
            // The table hands back a tuple of the document and a PDF flag; HandlePrintDoc picks
            // PDF or Word output from that flag.
            builder.AddComponentParameter(132, "OnPrint", EventCallback.Factory.Create<(GeneratedDocument, bool)>(this, HandlePrintDoc));
            builder.AddComponentParameter(133, "OnEdit", EventCallback.Factory.Create<GeneratedDocument>(this, EditDoc));
            builder.AddComponentParameter(134, "OnDelete", EventCallback.Factory.Create<GeneratedDocument>(this, AskDeleteDoc));
            builder.AddComponentParameter(135, "OnCreateBasedOn", EventCallback.Factory.Create<(GeneratedDocument, DocumentType)>(this, HandleCreateBasedOn));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(136, "\r\n\r\n");

        // Модальне вікно створення / редагування документа
        builder.OpenComponent<HrDocumentCreateModal>(137);
        builder.AddComponentParameter(138, "IsOpen", showCreateModal);
        builder.AddComponentParameter(139, "EditingDocument", editingDoc);
        builder.AddComponentParameter(140, "InitialEmployeeId", pendingInitialEmployeeId);
        builder.AddComponentParameter(141, "InitialDocType", pendingInitialDocType);
        builder.AddComponentParameter(142, "SourceBasedOnDocument", pendingBasedOnDoc);
        builder.AddComponentParameter(143, "Companies", CompanyContext.AvailableCompanies);
        builder.AddComponentParameter(144, "ExistingDocuments", allDocumentsList);
        builder.AddComponentParameter(145, "OnClose", EventCallback.Factory.Create(this, CloseCreateModal));
        // The tuple type here must match the SaveDoc parameter shape element by element, including
        // the nested five-element extra data, or the callback will not bind.
        builder.AddComponentParameter(146, "OnSave", EventCallback.Factory.Create<(int, int, DocumentType, string, string, DateTime, DateTime, (string?, decimal?, string?, string?, int?))>(this, SaveDoc));
        builder.CloseComponent();
        builder.AddMarkupContent(147, "\r\n\r\n");

        // Модальне вікно підтвердження видалення
        builder.OpenComponent<AppModal>(148);
        // Both the flag and a selected document are needed, so the modal cannot open without a
        // document to describe.
        builder.AddComponentParameter(149, "IsOpen", showDeleteModal && docToDelete != null);
        builder.AddComponentParameter(150, "Title", "Підтвердження видалення");
        builder.AddComponentParameter(151, "Icon", "bi-exclamation-triangle-fill");
        builder.AddComponentParameter(152, "IconColorClass", "text-danger");
        builder.AddComponentParameter(153, "MaxWidth", "460px");
        builder.AddComponentParameter(154, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
        builder.AddAttribute(155, "ChildContent", (RenderFragment)(body =>
        {
            // Guards the body against a render after CloseDeleteModal has already cleared
            // docToDelete.
            if (docToDelete == null) return;

            body.OpenElement(156, "p");
            body.AddAttribute(157, "class", "mb-3 text-secondary");
            body.AddAttribute(158, "style", "font-size: 0.88rem; line-height: 1.45;");
            body.AddMarkupContent(159, "\r\n                Ви дійсно бажаєте видалити кадровий документ ");
            body.OpenElement(160, "strong");
            body.AddAttribute(161, "class", "text-main");
            body.AddMarkupContent(162, "«");
            body.AddContent(163, docToDelete.DocumentName);
            body.AddMarkupContent(164, " № ");
            body.AddContent(165, docToDelete.DocumentNumber);
            body.AddMarkupContent(166, "»");
            body.CloseElement();
            body.AddMarkupContent(167, "?\r\n            ");
            body.CloseElement();

            body.OpenElement(168, "div");
            body.AddAttribute(169, "class", "p-3 rounded-3 mb-3 border");
            body.AddAttribute(170, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            body.OpenElement(171, "div");
            body.AddAttribute(172, "class", "d-flex justify-content-between align-items-center mb-1");
            body.AddMarkupContent(173, "<span class=\"text-secondary small\">Працівник:</span>\r\n                    ");
            body.OpenElement(174, "strong");
            body.AddAttribute(175, "class", "text-main small");
            // Falls back from the snapshot name to the linked employee's current name, then to a
            // generic label when neither exists.
            body.AddContent(176, docToDelete.SnapshotFullName ?? docToDelete.Employee?.FullName ?? "Працівник");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(177, "\r\n                ");
            body.OpenElement(178, "div");
            body.AddAttribute(179, "class", "d-flex justify-content-between align-items-center");
            body.AddMarkupContent(180, "<span class=\"text-secondary small\">Дата створення:</span>\r\n                    ");
            body.OpenElement(181, "strong");
            body.AddAttribute(182, "class", "font-monospace text-main small");
            body.AddContent(183, docToDelete.CreatedAt.ToString("dd.MM.yyyy"));
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(184, "<p class=\"text-secondary small mb-0\" style=\"font-size: 0.78rem; line-height: 1.4;\">\r\n                Цю дію неможливо скасувати. Документ буде остаточно вилучено з кадрового реєстру.\r\n            </p>");
        }));
        builder.AddAttribute(185, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(186, "button");
            footer.AddAttribute(187, "type", "button");
            footer.AddAttribute(188, "class", "btn btn-secondary px-3");
            footer.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
            footer.AddMarkupContent(190, "\r\n            Скасувати\r\n        ");
            footer.CloseElement();
            footer.AddMarkupContent(191, "\r\n        ");
            footer.OpenElement(192, "button");
            footer.AddAttribute(193, "type", "button");
            footer.AddAttribute(194, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1.5");
            // Only this button deletes; the Cancel button and the modal's own close both call
            // CloseDeleteModal, which clears the selection without touching data.
            footer.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteDoc));
            footer.AddMarkupContent(196, "<i class=\"bi bi-trash\"></i>\r\n            ");
            footer.AddMarkupContent(197, "<span>Так, видалити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscriptions are made before the first await so events raised during the initial load
        // are not missed; Dispose removes them.
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
        DocRegistryService.OnOpenCreateModalRequested += HandlePendingDocRequested;

        // Перевірка, чи сторінка відкрита з наказом "Створити наказ" із профілю працівника
        if (DocRegistryService.PendingEmployeeIdForNewDoc.HasValue)
        {
            pendingInitialEmployeeId = DocRegistryService.PendingEmployeeIdForNewDoc.Value;
            DocRegistryService.PendingEmployeeIdForNewDoc = null;
            pendingInitialDocType = DocumentType.HireApplication; // За замовчуванням заява
            pendingBasedOnDoc = null;
            editingDoc = null;
            showCreateModal = true;
        }

        await LoadData();
    }

    /// <summary>
    /// Opens the create modal prefilled for the given employee when another part of the app raises
    /// the request while this page is alive.
    /// </summary>
    private void HandlePendingDocRequested(int empId)
    {
        // InvokeAsync runs the changes on the component's dispatcher, and StateHasChanged is
        // needed because a plain event handler, unlike an EventCallback, does not trigger a
        // re-render.
        InvokeAsync(() =>
        {
            pendingInitialEmployeeId = empId;
            pendingInitialDocType = DocumentType.HireApplication;
            pendingBasedOnDoc = null;
            editingDoc = null;
            showCreateModal = true;
            StateHasChanged();
        });
    }

    /// <summary>
    /// On a company switch any open create modal is closed first, then the list is reloaded for the
    /// new company and re-rendered through the dispatcher.
    /// </summary>
    private async void HandleGlobalCompanyChanged()
    {
        showCreateModal = false;
        await InvokeAsync(async () =>
        {
            await LoadData();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Fetches the current company's documents and reapplies the active filters; a missing company
    /// id or id 0 clears both lists and skips the service call.
    /// </summary>
    private async Task LoadData()
    {
        int currentCompanyId = CompanyContext.CurrentCompanyId ?? 0;
        if (currentCompanyId == 0)
        {
            allDocumentsList.Clear();
            filteredDocumentsList.Clear();
            isLoading = false;
            return;
        }

        // The spinner shows only when this change is rendered, which for OnInitializedAsync is the
        // render before the first await completes.
        isLoading = true;
        try
        {
            var docs = await DocRegistryService.GetDocumentsAsync(currentCompanyId);
            allDocumentsList = docs ?? [];
            ApplyFilters();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка завантаження документів: " + ex.Message, "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Filters compose lazily on the full list: date range, category, then search text, then a
    /// single sort and materialization into filteredDocumentsList.
    /// </summary>
    private void ApplyFilters()
    {
        var filtered = allDocumentsList.AsEnumerable();

        if (fromDate.HasValue)
        {
            // Both bounds compare whole dates, so the to-bound is inclusive: a document created
            // late on the to-date still passes. DateTime comparison ignores Kind, so the Utc
            // marking does not shift the bound.
            filtered = filtered.Where(d => d.CreatedAt.Date >= fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            filtered = filtered.Where(d => d.CreatedAt.Date <= toDate.Value.Date);
        }

        if (selectedCategory > 0)
        {
            // Category comes from the type metadata, not from the document itself, so a type moved
            // to another category changes which filter shows it.
            filtered = filtered.Where(d => HrDocumentTypes.Get(d.Type).CategoryId == selectedCategory);
        }

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            // The query and each field are lowercased and the query trimmed, making the match
            // case-insensitive and substring-based: "ива" matches a last name containing "Ива".
            string q = searchQuery.ToLower().Trim();
            filtered = filtered.Where(d =>
                d.DocumentNumber.ToLower().Contains(q) ||
                d.DocumentName.ToLower().Contains(q) ||
                (d.SnapshotLastName != null && d.SnapshotLastName.ToLower().Contains(q)) ||
                (d.Employee != null && d.Employee.Person != null &&
                 (d.Employee.Person.LastName.ToLower().Contains(q) || d.Employee.Person.FirstName.ToLower().Contains(q))));
        }

        // Newest documents first; documents with the same CreatedAt are ordered by descending Id
        // so the order stays stable between reloads.
        filteredDocumentsList = filtered
            .OrderByDescending(d => d.CreatedAt)
            .ThenByDescending(d => d.Id)
            .ToList();
    }

    /// <summary>
    /// Applies a preset by computing both bounds from today's date; a value that fails to parse
    /// leaves the preset and dates unchanged.
    /// </summary>
    private void OnPeriodPresetChange(ChangeEventArgs e)
    {
        string? val = e.Value?.ToString();
        // Enum.TryParse accepts either the member name rendered in the option value or its numeric
        // form.
        if (Enum.TryParse<DatePeriodPreset>(val, out var preset))
        {
            selectedPeriodPreset = preset;
            var today = DateTime.Today;

            // Custom has no case here, so choosing it keeps the current bounds and only enables
            // the date inputs for editing.
            switch (selectedPeriodPreset)
            {
                case DatePeriodPreset.CurrentYear:
                    fromDate = DateTime.SpecifyKind(new DateTime(today.Year, 1, 1), DateTimeKind.Utc);
                    toDate = DateTime.SpecifyKind(new DateTime(today.Year, 12, 31), DateTimeKind.Utc);
                    break;
                case DatePeriodPreset.CurrentMonth:
                    fromDate = DateTime.SpecifyKind(new DateTime(today.Year, today.Month, 1), DateTimeKind.Utc);
                    // The first of the month plus one month is the first of the next month; minus
                    // one day gives the last day, which is 28, 29, 30 or 31 depending on the
                    // month.
                    toDate = DateTime.SpecifyKind(fromDate.Value.AddMonths(1).AddDays(-1), DateTimeKind.Utc);
                    break;
                case DatePeriodPreset.Last30Days:
                    // With inclusive bounds on both ends this covers 31 calendar days: today and
                    // the 30 days before it.
                    fromDate = DateTime.SpecifyKind(today.AddDays(-30), DateTimeKind.Utc);
                    toDate = DateTime.SpecifyKind(today, DateTimeKind.Utc);
                    break;
                case DatePeriodPreset.AllTime:
                    fromDate = null;
                    toDate = null;
                    break;
            }

            ApplyFilters();
        }
    }

    private void OnFromDateChange(ChangeEventArgs e)
    {
        // A cleared input sends an empty string, which fails to parse. So clearing the field in
        // the browser removes the bound instead.
        if (DateTime.TryParse(e.Value?.ToString(), out var dt))
        {
            // Typing a date switches the preset to Custom so the select reflects that the range no
            // longer matches a preset.
            fromDate = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            selectedPeriodPreset = DatePeriodPreset.Custom;
            ApplyFilters();
        }
        else if (string.IsNullOrEmpty(e.Value?.ToString()))
        {
            fromDate = null;
            selectedPeriodPreset = DatePeriodPreset.Custom;
            ApplyFilters();
        }
    }

    private void OnToDateChange(ChangeEventArgs e)
    {
        // Mirrors OnFromDateChange for the upper bound: a parsed date sets it and an empty value
        // clears it, both switching to Custom.
        if (DateTime.TryParse(e.Value?.ToString(), out var dt))
        {
            toDate = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            selectedPeriodPreset = DatePeriodPreset.Custom;
            ApplyFilters();
        }
        else if (string.IsNullOrEmpty(e.Value?.ToString()))
        {
            toDate = null;
            selectedPeriodPreset = DatePeriodPreset.Custom;
            ApplyFilters();
        }
    }

    private void OnCategoryFilterChange(ChangeEventArgs e)
    {
        string? val = e.Value?.ToString();
        // The option values are the strings 0 to 4; 0 makes ApplyFilters skip the category filter.
        if (int.TryParse(val, out int cat))
        {
            selectedCategory = cat;
            ApplyFilters();
        }
    }

    private void ClearSearch()
    {
        // Setting an empty string removes the search filter and hides the clear button on the next
        // render.
        searchQuery = "";
        ApplyFilters();
    }

    /// <summary>
    /// Resets every prefill field so a previous based-on or employee prefill cannot leak into a
    /// plain new document.
    /// </summary>
    private void OpenCreateModal()
    {
        editingDoc = null;
        pendingInitialEmployeeId = null;
        pendingInitialDocType = null;
        pendingBasedOnDoc = null;
        showCreateModal = true;
    }

    /// <summary>
    /// Editing uses only editingDoc; the prefill fields are reset so the modal takes its values
    /// from the existing document.
    /// </summary>
    private void EditDoc(GeneratedDocument doc)
    {
        editingDoc = doc;
        pendingInitialEmployeeId = null;
        pendingInitialDocType = null;
        pendingBasedOnDoc = null;
        showCreateModal = true;
    }

    /// <summary>
    /// editingDoc is left as it is here; each path that opens the modal sets it again before use.
    /// </summary>
    private void CloseCreateModal()
    {
        showCreateModal = false;
        pendingInitialEmployeeId = null;
        pendingInitialDocType = null;
        pendingBasedOnDoc = null;
    }

    /// <summary>
    /// Starts a new document for the source document's employee with the chosen target type, and
    /// passes the source so the modal can fill from it.
    /// </summary>
    private void HandleCreateBasedOn((GeneratedDocument Doc, DocumentType TargetType) args)
    {
        editingDoc = null; // Новий документ
        pendingInitialEmployeeId = args.Doc.EmployeeId;
        pendingInitialDocType = args.TargetType;
        pendingBasedOnDoc = args.Doc;
        showCreateModal = true;
    }

    private async Task SaveDoc((
        int CompanyId,
        int EmployeeId,
        DocumentType DocType,
        string DocNumber,
        string Details,
        DateTime DateFrom,
        DateTime DateTo,
        (string? TakenPosition, decimal? TakenRate, string? TakenDeptName, string? TakenPositionName, int? TakenOccupancyPositionId) ExtraData) data)
    {
        // The stored document name comes from the type metadata's display name, not from anything
        // typed in the modal.
        var docMeta = HrDocumentTypes.Get(data.DocType);
        string docName = docMeta.DisplayName;

        try
        {
            // editingDoc?.Id is null for a new document and the edited document's Id when editing.
            await DocRegistryService.SaveOrUpdateDocumentAsync(
                data.CompanyId,
                data.EmployeeId,
                data.DocType,
                docName,
                data.DocNumber,
                data.Details,
                editingDoc?.Id,
                data.ExtraData.TakenPosition,
                data.DateFrom,
                data.DateTo,
                data.ExtraData.TakenRate,
                data.ExtraData.TakenDeptName,
                data.ExtraData.TakenPositionName,
                data.ExtraData.TakenOccupancyPositionId);

            // The modal closes and the prefill fields are cleared only after a successful save; on
            // failure they stay so the user can retry with the same input.
            showCreateModal = false;
            pendingInitialEmployeeId = null;
            pendingInitialDocType = null;
            pendingBasedOnDoc = null;
            // The list is reloaded before the success toast, so the saved document is already in
            // the table when the message appears.
            await LoadData();
            Toast.ShowSuccess($"Документ «{docName} № {data.DocNumber}» збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// Resolves the company, checks the employee link and reloads the employee before handing off
    /// to the print service; each failed check shows a warning and stops.
    /// </summary>
    private async Task HandlePrintDoc((GeneratedDocument Doc, bool IsPdf) args)
    {
        var doc = args.Doc;
        // The document's own company is preferred over the one currently selected, with the
        // current company as a fallback when it is not in the available list.
        var tenant = CompanyContext.AvailableCompanies.FirstOrDefault(c => c.Id == doc.CompanyId) ?? CompanyContext.CurrentCompany;
        
        if (tenant == null)
        {
            Toast.ShowWarning("Не знайдено підприємство для друку.", "Увага");
            return;
        }

        if (doc.EmployeeId == null)
        {
            Toast.ShowWarning("У документі не прив'язано працівника для друку.", "Увага");
            return;
        }

        // The employee is fetched fresh by id instead of using the document's loaded navigation,
        // so printing uses the employee's current stored data.
        var emp = await EmployeeService.GetEmployeeByIdAsync(doc.EmployeeId.Value);
        if (emp == null)
        {
            Toast.ShowWarning("Працівника не знайдено в базі даних.", "Увага");
            return;
        }

        try
        {
            string formatName = args.IsPdf ? "PDF" : "Word";
            // The info toast is shown before the print call, so the user gets feedback while the
            // document is being generated.
            Toast.ShowInfo($"Формування {formatName}-документа: {doc.DocumentName}...", "Інформація");
            await PrintService.PrintDocumentAsync(doc, tenant, emp, args.IsPdf);
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка друку: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// Only stores the document and opens the confirmation; nothing is deleted until
    /// ConfirmDeleteDoc runs.
    /// </summary>
    private void AskDeleteDoc(GeneratedDocument doc)
    {
        docToDelete = doc;
        showDeleteModal = true;
    }

    private void CloseDeleteModal()
    {
        showDeleteModal = false;
        docToDelete = null;
    }

    private async Task ConfirmDeleteDoc()
    {
        if (docToDelete == null) return;
        try
        {
            // The Id is read before CloseDeleteModal clears docToDelete; on failure the modal
            // stays open with the same document.
            await DocRegistryService.DeleteDocumentAsync(docToDelete.Id);
            CloseDeleteModal();
            await LoadData();
            Toast.ShowSuccess("Документ успішно видалено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
        }
    }

    /// <summary>
    /// Removes both handlers so the services no longer call into this page after it is disposed.
    /// </summary>
    public void Dispose()
    {
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        DocRegistryService.OnOpenCreateModalRequested -= HandlePendingDocRequested;
    }
}

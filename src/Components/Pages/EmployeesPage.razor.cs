/*
 * Renders the employee page for the current company and drives adding, editing, deleting and
 * printing its staff. LoadEmployees fills employeesList and the two tab counts from
 * EmployeeService. BuildRenderTree then shows either EmployeeForm, or the toolbar plus a table fed
 * by FilteredEmployees, which applies the tab and the search text each time it is read. Both
 * modals are rendered after either branch and open only through their show flags.
 * OnInitializedAsync subscribes to company switches and data-change notifications, which reload
 * the list through InvokeAsync, and Dispose detaches them. After a new employee is saved, the page
 * can hand the new id to DocRegistryService and navigate to the HR documents page.
 */
using ElbeDor.Components.Features.Employees;
using ElbeDor.Components.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.PdfTemplates;
using ElbeDor.Services.Export;

namespace ElbeDor.Components.Pages;

/// <summary>
/// The page is routed at /employees and its render tree is built by hand in code. IDisposable is
/// needed so Dispose can detach the two service event handlers attached in OnInitializedAsync.
/// </summary>
[Route("/employees")]
public class EmployeesPage : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; }
    [Inject] private NavigationManager NavManager { get; set; }
    [Inject] private IDocumentConverterService DocConverter { get; set; }
    [Inject] private AppNotifierService Notifier { get; set; }
    [Inject] private DocumentRegistryService DocRegistryService { get; set; }
    [Inject] private CompanyContextService CompanyContext { get; set; }
    [Inject] private EmployeeService EmployeeService { get; set; }

    /// <summary>
    /// When true, BuildRenderTree replaces the whole list view with EmployeeForm, while the modals
    /// below still render.
    /// </summary>
    private bool isFormVisible;
    /// <summary>
    /// Selects the tab. False lists rows whose StatusText is exactly "Працює", and true lists every
    /// other row.
    /// </summary>
    private bool showDismissed;
    /// <summary>
    /// Tab badge counts are set only in LoadEmployees from the whole list, so typing a search never
    /// changes them.
    /// </summary>
    private int activeCount;
    private int dismissedCount;
    private bool showDeleteModal;
    /// <summary>
    /// The row chosen for deletion. The delete modal opens only while this is non-null and
    /// showDeleteModal is true.
    /// </summary>
    private Employee employeeToDelete;
    private bool showOfferHireStatementModal;
    /// <summary>
    /// The id and name of the just-saved new employee, kept while the hire-statement offer is open
    /// and reset to 0 and empty by CloseOfferModal.
    /// </summary>
    private int newlyCreatedEmployeeId;
    /// <summary>
    /// Starts empty, which means no filtering. ClearSearch and a null input value both return it to
    /// empty.
    /// </summary>
    private string searchQuery = "";
    /// <summary>
    /// Starts true, so the first render shows the spinner and a disabled search box until the first
    /// load in OnInitializedAsync finishes.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Holds the whole list for the current company, both tabs together. Each reload replaces or
    /// clears it rather than appending to it.
    /// </summary>
    private List<Employee> employeesList = new List<Employee>();
    /// <summary>
    /// The object bound to EmployeeForm: either a fresh default Employee from ShowAddForm or the
    /// table's own instance from EditEmployee.
    /// </summary>
    private Employee currentEmployee = new Employee();
    private string newlyCreatedEmployeeName = "";

    /// <summary>
    /// True only when a company is selected, it is an Fop and its tax system is SingleTaxGroup1;
    /// with no company both comparisons are false. It shows the warning banner, blocks ShowAddForm
    /// and suppresses the hire-statement offer.
    /// </summary>
    private bool IsGroup1Fop =>
        CompanyContext.CurrentCompany?.CompanyType == CompanyType.Fop &&
        CompanyContext.CurrentCompany?.TaxSystem == TaxSystemType.SingleTaxGroup1;

    /// <summary>
    /// A lazy query that runs again on every enumeration, so the Any check and EmployeeTable each
    /// apply the current tab and search text. Example: with showDismissed false and the query
    /// "бух", an employee with StatusText "Працює", no Person and Position "Бухгалтер" passes the
    /// tab filter and then matches Position regardless of case.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Employee> FilteredEmployees
    {
        get
        {
            // A null list yields an empty sequence instead of throwing, which leads to the
            // empty-state message.
            if (employeesList == null) return Enumerable.Empty<Employee>();

            // Null entries are dropped first. A blank or whitespace query keeps every row of the
            // tab. Otherwise a row stays if the query occurs, ignoring case, in Person.FullName,
            // the employee's own FullName, Person.TaxId, Position or Person.Phone, with any null
            // field skipped.
            return employeesList
                .Where(e => e != null && (showDismissed ? e.StatusText != "Працює" : e.StatusText == "Працює"))
                .Where(e =>
                    string.IsNullOrWhiteSpace(searchQuery) ||
                    (e.Person?.FullName != null && e.Person.FullName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(e.FullName) && e.FullName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (e.Person?.TaxId != null && e.Person.TaxId.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (e.Position != null && e.Position.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    (e.Person?.Phone != null && e.Person.Phone.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Sequence numbers are fixed constants the renderer uses to match frames between renders, so
    /// each must stay unique and in a stable order when markup is added or moved. The output is
    /// either the form or the list view, followed in both cases by the two modals.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While the form is shown, the toolbar, counts and table are not rendered at all.
        if (isFormVisible)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-container p-0");
            builder.OpenComponent<EmployeeForm>(2);
            builder.AddComponentParameter(3, "Employee", currentEmployee);
            // With no company selected, the form receives id 0.
            builder.AddComponentParameter(4, "SelectedCompanyId", CompanyContext.CurrentCompanyId ?? 0);
            builder.AddComponentParameter(5, "Companies", CompanyContext.AvailableCompanies);
            // EmployeeForm reports back a tuple of new-flag, saved id and full name, which OnSaved
            // handles.
            builder.AddComponentParameter(6, "OnSaved", EventCallback.Factory.Create<(bool, int, string)>(this, OnSaved));
            builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, HideForm));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "page-container d-flex flex-column h-100 w-100 p-3 gap-2");
            builder.AddAttribute(10, "style", "min-height: 0; overflow: hidden;");

            // Верхня панель із заголовком та кнопкою додавання
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "page-top-bar flex-shrink-0");
            builder.AddMarkupContent(13,
                "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-people-fill fs-5\"></i></div>\n" +
                "<div><h3 class=\"page-title\">База працівників</h3>\n" +
                "<p class=\"page-subtitle\">Кадровий склад, умови праці, посади, оклади та особові картки</p></div></div>\n");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-primary d-inline-flex align-items-center gap-2");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
            // The button stays disabled until a company is selected, so it cannot open a new
            // employee with CompanyId 0.
            builder.AddAttribute(17, "disabled", !CompanyContext.CurrentCompanyId.HasValue);
            builder.AddMarkupContent(18, "<i class=\"bi bi-plus-lg\"></i>\n");
            builder.AddMarkupContent(19, "<span>Додати працівника</span>");
            builder.CloseElement();
            builder.CloseElement();

            // This banner only informs. ShowAddForm enforces the same rule separately with an
            // error toast.
            if (IsGroup1Fop)
            {
                builder.AddMarkupContent(20,
                    "<div class=\"p-3 rounded-3 border d-flex align-items-center flex-shrink-0\" style=\"background-color: var(--warning-subtle, rgba(251, 188, 4, 0.1)); border-color: rgba(251, 188, 4, 0.35) !important; border-left: 4px solid var(--warning, #fbbc04) !important; gap: 16px;\">" +
                    "<i class=\"bi bi-exclamation-triangle-fill text-warning fs-4 flex-shrink-0\"></i>\n" +
                    "<div class=\"small text-secondary\" style=\"font-size: 0.85rem; line-height: 1.45;\"><strong class=\"text-main d-block mb-0.5\">Увага! Заборона найманої праці (пп. 1 п. 291.4 ПКУ):</strong>\n" +
                    "ФОП на 1 групі єдиного податку не має права використовувати працю найманих осіб.\n" +
                    "</div></div>");
            }

            // Панель інструментів: перемикач вкладок та пошук
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "page-toolbar-card flex-shrink-0");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "segmented-control");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            // Each tab button only sets showDismissed, and the next render reapplies
            // FilteredEmployees with the new tab.
            builder.AddAttribute(27, "class", "segment-btn " + (!showDismissed ? "active" : ""));
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDismissedView(false)));
            builder.AddMarkupContent(29, "<i class=\"bi bi-person-check\"></i>\n");
            builder.AddMarkupContent(30, "<span>Працюють</span>\n");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "count-pill");
            builder.AddContent(33, activeCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "segment-btn " + (showDismissed ? "active" : ""));
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDismissedView(true)));
            builder.AddMarkupContent(39, "<i class=\"bi bi-person-dash\"></i>\n");
            builder.AddMarkupContent(40, "<span>Звільнені</span>\n");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "count-pill");
            builder.AddContent(43, dismissedCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n");

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "search-box-wrapper");
            builder.AddMarkupContent(47, "<i class=\"bi bi-search search-icon\"></i>\n");
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "type", "text");
            builder.AddAttribute(50, "class", "form-control search-input");
            builder.AddAttribute(51, "placeholder", "Пошук за ПІБ, РНОКПП, посадою або телефоном...");
            builder.AddAttribute(52, "value", searchQuery);
            // oninput fires on each keystroke, so the filter reruns for every character typed.
            builder.AddAttribute(53, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
            // The box is disabled during loading, so no query is typed while the list is being
            // replaced.
            builder.AddAttribute(54, "disabled", isLoading);
            builder.CloseElement();
            // The clear button exists only while there is non-blank text. Its sequence numbers
            // stay reserved whether or not this block renders.
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "class", "btn-clear-search");
                builder.AddAttribute(57, "type", "button");
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                builder.AddAttribute(59, "title", "Очистити");
                builder.AddMarkupContent(60, "<i class=\"bi bi-x-circle-fill fs-6\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n");

            // Таблиця працівників або стан порожнього списку
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "page-table-card flex-grow-1 min-h-0 m-0 overflow-hidden");
            builder.AddAttribute(64, "style", "display: flex; flex-direction: column;");
            // The order of states matters: spinner first, then no company, then empty result, then
            // table. With no company, LoadEmployees has already cleared the list, and this branch
            // explains why instead of showing the generic empty message.
            if (isLoading)
            {
                builder.AddMarkupContent(65,
                    "<div class=\"page-state-container h-100\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\n" +
                    "<div class=\"text-muted fw-medium small\">Завантаження бази працівників...</div></div>");
            }
            else if (!CompanyContext.CurrentCompanyId.HasValue)
            {
                builder.AddMarkupContent(66,
                    "<div class=\"page-state-container h-100\"><i class=\"bi bi-building-exclamation empty-state-icon\"></i>\n" +
                    "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\n" +
                    "<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство у верхній панелі, щоб переглянути список працівників.</p></div>");
            }
            else if (!FilteredEmployees.Any())
            {
                // When choosing the message, a non-blank search wins over the tab; otherwise the
                // dismissed tab and the active tab get their own text.
                var hasSearch = !string.IsNullOrWhiteSpace(searchQuery);
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "page-state-container h-100");
                builder.AddMarkupContent(69, "<i class=\"bi bi-people empty-state-icon\"></i>\n");
                builder.OpenElement(70, "h5");
                builder.AddAttribute(71, "class", "mt-3 fw-semibold text-main fs-6");
                builder.AddContent(72, hasSearch
                    ? "Нічого не знайдено"
                    : showDismissed ? "Немає звільнених працівників" : "Список працівників порожній");
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n");
                builder.OpenElement(74, "p");
                builder.AddAttribute(75, "class", "page-subtitle max-w-sm mx-auto");
                builder.AddContent(76, hasSearch
                    ? "За запитом «" + searchQuery + "» результатів не знайдено."
                    : showDismissed
                        ? "Сюди потрапляють співробітники після оформлення наказу про звільнення."
                        : "У поточному підприємстві ще немає оформлених працівників. Натисніть «Додати працівника».");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<EmployeeTable>(77);
                // The lazy FilteredEmployees sequence itself is passed, so the table runs the
                // query again when it enumerates it.
                builder.AddComponentParameter(78, "Employees", FilteredEmployees);
                builder.AddComponentParameter(79, "ShowDismissed", showDismissed);
                builder.AddComponentParameter(80, "OnEdit", EventCallback.Factory.Create<Employee>(this, EditEmployee));
                builder.AddComponentParameter(81, "OnDelete", EventCallback.Factory.Create<Employee>(this, AskDeleteEmployee));
                // The table raises a tuple of the employee and an openAsPdf flag, which is
                // unpacked into PrintP2Card.
                builder.AddComponentParameter(82, "OnPrintP2", EventCallback.Factory.Create<(Employee, bool)>(this, args => PrintP2Card(args.Item1, args.Item2)));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Пропозиція створити заяву про прийняття на роботу
        builder.OpenComponent<AppModal>(83);
        // OnSaved opens this modal for a new employee. Both its own close event and the "later"
        // button close it through CloseOfferModal.
        builder.AddComponentParameter(84, "IsOpen", showOfferHireStatementModal);
        builder.AddComponentParameter(85, "Title", "Оформлення працівника");
        builder.AddComponentParameter(86, "Icon", "bi-file-earmark-person-fill");
        builder.AddComponentParameter(87, "IconColorClass", "text-primary");
        builder.AddComponentParameter(88, "MaxWidth", "480px");
        builder.AddComponentParameter(89, "OnClose", EventCallback.Factory.Create(this, CloseOfferModal));
        builder.AddAttribute(90, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(91, "div");
            content.AddAttribute(92, "class", "text-center py-2");
            content.AddMarkupContent(93,
                "<div class=\"mb-3 d-inline-flex align-items-center justify-content-center\" style=\"width: 52px; height: 52px; border-radius: 14px; background-color: var(--primary-subtle); color: var(--primary-accent, #4285f4);\"><i class=\"bi bi-file-earmark-text fs-3\"></i></div>\n");
            content.OpenElement(94, "h6");
            content.AddAttribute(95, "class", "fw-semibold mb-2 text-main");
            content.AddAttribute(96, "style", "font-size: 0.98rem;");
            content.AddMarkupContent(97, "\nПрацівника «");
            // AddContent writes the name as encoded text, unlike the surrounding AddMarkupContent
            // strings.
            content.AddContent(98, newlyCreatedEmployeeName);
            content.AddMarkupContent(99, "» успішно додано!\n");
            content.CloseElement();
            content.AddMarkupContent(100, "\n");
            content.AddMarkupContent(101,
                "<p class=\"text-secondary small mb-3\" style=\"font-size: 0.84rem; line-height: 1.45;\">\n" +
                "Бажаєте одразу перейти до створення <strong>Заяви про прийняття на роботу</strong> для цього працівника?\n" +
                "</p>\n");
            content.AddMarkupContent(102,
                "<div class=\"p-2.5 rounded-3 border text-start d-flex align-items-center gap-2\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\"><i class=\"bi bi-info-circle text-primary flex-shrink-0\"></i>\n" +
                "<span class=\"text-secondary small\" style=\"font-size: 0.78rem; line-height: 1.35;\">\n" +
                "У формі документа дані працівника та обов'язкові реквізити заповняться автоматично.\n" +
                "</span></div>");
            content.CloseElement();
        }));
        builder.AddAttribute(103, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(104, "button");
            footer.AddAttribute(105, "type", "button");
            footer.AddAttribute(106, "class", "btn btn-secondary px-3");
            footer.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseOfferModal));
            footer.AddMarkupContent(108, "\nНі, пізніше\n");
            footer.CloseElement();
            footer.AddMarkupContent(109, "\n");
            footer.OpenElement(110, "button");
            footer.AddAttribute(111, "type", "button");
            footer.AddAttribute(112, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-1.5");
            // GoToCreateHireStatement closes this modal itself before navigating.
            footer.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToCreateHireStatement));
            footer.AddMarkupContent(114, "<i class=\"bi bi-file-earmark-plus\"></i>\n");
            footer.AddMarkupContent(115, "<span>Так, створити заяву</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(116, "\n");

        // Підтвердження видалення працівника
        builder.OpenComponent<AppModal>(117);
        // Both conditions are required, so the modal never opens without a row to describe.
        builder.AddComponentParameter(118, "IsOpen", showDeleteModal && employeeToDelete != null);
        builder.AddComponentParameter(119, "Title", "Підтвердження видалення");
        builder.AddComponentParameter(120, "Icon", "bi-exclamation-triangle-fill");
        builder.AddComponentParameter(121, "IconColorClass", "text-danger");
        builder.AddComponentParameter(122, "MaxWidth", "460px");
        builder.AddComponentParameter(123, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
        builder.AddAttribute(124, "ChildContent", (RenderFragment)(content =>
        {
            // Renders nothing when no row is set, since every field below is read from it.
            if (employeeToDelete == null) return;

            content.OpenElement(125, "p");
            content.AddAttribute(126, "class", "mb-3 text-secondary");
            content.AddAttribute(127, "style", "font-size: 0.88rem; line-height: 1.45;");
            content.AddMarkupContent(128, "\nВи дійсно бажаєте видалити працівника ");
            content.OpenElement(129, "strong");
            content.AddAttribute(130, "class", "text-main");
            content.AddMarkupContent(131, "«");
            // Falls back to the employee's own FullName when there is no Person or its name is
            // null.
            content.AddContent(132, employeeToDelete.Person?.FullName ?? employeeToDelete.FullName);
            content.AddMarkupContent(133, "»");
            content.CloseElement();
            content.AddMarkupContent(134, "?\n");
            content.CloseElement();

            content.OpenElement(135, "div");
            content.AddAttribute(136, "class", "p-3 rounded-3 mb-3 border");
            content.AddAttribute(137, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            content.OpenElement(138, "div");
            content.AddAttribute(139, "class", "d-flex justify-content-between align-items-center mb-2");
            content.AddMarkupContent(140, "<span class=\"text-secondary small\">Посада:</span>\n");
            content.OpenElement(141, "strong");
            content.AddAttribute(142, "class", "text-main small");
            content.AddContent(143, employeeToDelete.Position);
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(144, "\n");
            content.OpenElement(145, "div");
            content.AddAttribute(146, "class", "d-flex justify-content-between align-items-center");
            content.AddMarkupContent(147, "<span class=\"text-secondary small\">РНОКПП:</span>\n");
            content.OpenElement(148, "strong");
            content.AddAttribute(149, "class", "text-main font-monospace small");
            // Shows a dash when there is no Person or no tax id.
            content.AddContent(150, employeeToDelete.Person?.TaxId ?? "—");
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(151,
                "<p class=\"text-secondary small mb-0\" style=\"font-size: 0.78rem; line-height: 1.4;\">\n" +
                "Якщо за працівником нараховувалась зарплата або створювались табелі, рекомендовано змінити його стан на <span class=\"text-main fw-medium\">«Звільнений»</span> замість повного видалення.\n" +
                "</p>");
        }));
        builder.AddAttribute(152, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(153, "button");
            footer.AddAttribute(154, "type", "button");
            footer.AddAttribute(155, "class", "btn btn-secondary px-3");
            footer.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
            footer.AddMarkupContent(157, "\nСкасувати\n");
            footer.CloseElement();
            footer.AddMarkupContent(158, "\n");
            footer.OpenElement(159, "button");
            footer.AddAttribute(160, "type", "button");
            footer.AddAttribute(161, "class", "btn btn-danger px-3 d-inline-flex align-items-center gap-1.5");
            // Deletion happens only from this confirm button, because AskDeleteEmployee just opens
            // the modal.
            footer.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteEmployee));
            footer.AddMarkupContent(163, "<i class=\"bi bi-trash\"></i>\n");
            footer.AddMarkupContent(164, "<span>Так, видалити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Handlers are attached before the first load, and Dispose detaches the same two.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
        Notifier.OnDataChangedAsync += HandleDataChangedAsync;
        await LoadEmployees();
    }

    /// <summary>
    /// A null or empty entity name counts as a change to everything. "Employees" and "HrDocuments"
    /// also trigger a reload, and any other name is ignored. InvokeAsync runs the reload and
    /// StateHasChanged on the component's dispatcher, whichever context raised the event.
    /// </summary>
    private async Task HandleDataChangedAsync(string entityName)
    {
        if (string.IsNullOrEmpty(entityName) || entityName == "Employees" || entityName == "HrDocuments")
        {
            await InvokeAsync(async () =>
            {
                await LoadEmployees();
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// Hiding the form and the offer modal drops any edit or offer belonging to the previous
    /// company. The reload then fetches the new company's staff, or clears the list when no company
    /// is selected.
    /// </summary>
    private async void HandleGlobalCompanyChanged()
    {
        // Ховаємо форму та модалку при зміні підприємства
        isFormVisible = false;
        showOfferHireStatementModal = false;

        await InvokeAsync(async () =>
        {
            await LoadEmployees();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A null company id becomes 0 and is treated as no company: the list and counts are cleared
    /// and loading ends without calling the service.
    /// </summary>
    private async Task LoadEmployees()
    {
        var companyId = CompanyContext.CurrentCompanyId ?? 0;

        if (companyId == 0)
        {
            employeesList.Clear();
            activeCount = 0;
            dismissedCount = 0;
            isLoading = false;
            return;
        }

        // The spinner flag is set before the await, and the finally block resets it even when the
        // service throws.
        isLoading = true;

        try
        {
            var employees = await EmployeeService.GetEmployeesWithDetailsAsync(companyId);
            // A null result becomes an empty list, so this method never leaves the list null.
            employeesList = employees ?? new List<Employee>();

            // Рахуємо кількість одразу під час завантаження, щоб вона була точною під час відмальовування табів
            activeCount = employeesList.Count(e => e.StatusText == "Працює");
            // Both counts use the same "Працює" test as FilteredEmployees, so they split the list
            // into two parts whose sum equals its size.
            dismissedCount = employeesList.Count(e => e.StatusText != "Працює");
        }
        catch (Exception ex)
        {
            employeesList = new List<Employee>();
            // The exception is shown in a toast and not rethrown, so callers such as OnSaved and
            // ConfirmDeleteEmployee carry on after it.
            Toast.ShowError($"Помилка завантаження працівників: {ex.Message}", "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    private void ToggleDismissedView(bool dismissed)
    {
        showDismissed = dismissed;
    }

    private void OnSearchInput(ChangeEventArgs e)
    {
        // A null event value becomes an empty string, which FilteredEmployees treats as no search.
        searchQuery = e.Value?.ToString() ?? "";
    }

    private void ClearSearch()
    {
        searchQuery = "";
    }

    private void ShowAddForm()
    {
        // This check runs in addition to the banner, so the form never opens for a group-1 Fop.
        if (IsGroup1Fop)
        {
            Toast.ShowError("ФОП на 1 групі єдиного податку не має права мати найманих працівників (пп. 1 п. 291.4 ПКУ).", "Дія заборонена законом");
            return;
        }

        // Defaults for a new hire are a full rate of 1.0, main job, cash payment and a Person with
        // an ID card passport type. CompanyId falls back to 0 when no company is selected.
        currentEmployee = new Employee
        {
            CompanyId = CompanyContext.CurrentCompanyId ?? 0,
            WorkRate = 1.0m,
            IsMainJob = true,
            IsDisabled = false,
            PaymentType = SalaryPaymentType.Cash,
            Person = new Person
            {
                PassportType = ElbeDor.Domain.Enums.PassportType.IdCard
            }
        };

        isFormVisible = true;
    }

    private void EditEmployee(Employee emp)
    {
        // The table's instance is used directly, and a missing Person is filled in so the form
        // always has one to bind to.
        currentEmployee = emp;
        if (currentEmployee.Person == null)
            currentEmployee.Person = new Person { PassportType = ElbeDor.Domain.Enums.PassportType.IdCard };

        isFormVisible = true;
    }

    private void HideForm()
    {
        isFormVisible = false;
    }

    /// <summary>
    /// The list is reloaded before the toast, so the table and tab counts already include the saved
    /// row. The hire-statement offer appears only for a new employee with a positive id and never
    /// for a group-1 Fop; an edit just returns to the list.
    /// </summary>
    private async Task OnSaved((bool IsNew, int SavedEmployeeId, string FullName) args)
    {
        isFormVisible = false;
        await LoadEmployees();
        Toast.ShowSuccess("Дані працівника успішно збережено!", "Успішно");

        // Якщо створено нового працівника — пропонуємо створити Заяву про прийняття на роботу
        if (args.IsNew && !IsGroup1Fop && args.SavedEmployeeId > 0)
        {
            newlyCreatedEmployeeId = args.SavedEmployeeId;
            newlyCreatedEmployeeName = args.FullName;
            showOfferHireStatementModal = true;
        }
    }

    private void CloseOfferModal()
    {
        // Resetting the id and name along with the flag keeps a later opening from showing old
        // values.
        showOfferHireStatementModal = false;
        newlyCreatedEmployeeId = 0;
        newlyCreatedEmployeeName = "";
    }

    /// <summary>
    /// The id is copied first because CloseOfferModal resets newlyCreatedEmployeeId. With id 42,
    /// the field becomes 0, but 42 still reaches RequestCreateDocumentForEmployee before the
    /// navigation to /hr-documents.
    /// </summary>
    private void GoToCreateHireStatement()
    {
        var id = newlyCreatedEmployeeId;
        CloseOfferModal();

        // Зберігаємо ID працівника у сховищі реєстру
        DocRegistryService.RequestCreateDocumentForEmployee(id);

        // Переходимо на сторінку кадрових документів
        NavManager.NavigateTo("/hr-documents", forceLoad: false, replace: false);
    }

    /// <summary>
    /// This only records the row and opens the confirmation; nothing is deleted until
    /// ConfirmDeleteEmployee runs.
    /// </summary>
    private void AskDeleteEmployee(Employee emp)
    {
        employeeToDelete = emp;
        showDeleteModal = true;
    }

    private void CloseDeleteModal()
    {
        showDeleteModal = false;
        employeeToDelete = null;
    }

    /// <summary>
    /// The name is captured before CloseDeleteModal clears employeeToDelete, so the success toast
    /// can still show it. If the service throws, the modal stays open on the same row and only an
    /// error toast appears. The reload runs only after a successful delete.
    /// </summary>
    private async Task ConfirmDeleteEmployee()
    {
        if (employeeToDelete != null)
        {
            var empName = employeeToDelete.Person?.FullName ?? employeeToDelete.FullName;
            try
            {
                await EmployeeService.DeleteEmployeeAsync(employeeToDelete.Id);
                CloseDeleteModal();
                await LoadEmployees();
                Toast.ShowSuccess($"Працівника «{empName}» успішно видалено!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка видалення: {ex.Message}", "Помилка");
            }
        }
    }

    /// <summary>
    /// Full details are fetched by id rather than taken from the table row, and nothing is
    /// generated unless both company and detailed employee are non-null. openAsPdf picks the label
    /// and is passed to the generator with the converter, and the returned bytes are opened under a
    /// title carrying that label. Any exception from fetching, generating or opening ends in an
    /// error toast.
    /// </summary>
    private async Task PrintP2Card(Employee emp, bool openAsPdf)
    {
        try
        {
            var company = CompanyContext.CurrentCompany;
            var detailedEmployee = await EmployeeService.GetFullEmployeeDetailsAsync(emp.Id);
            if (company != null && detailedEmployee != null)
            {
                var formatLabel = openAsPdf ? "PDF" : "Word";
                Toast.ShowInfo($"Формування особової картки П-2 ({formatLabel})...", "Інформація");

                var bytes = EmployeeP2DocxService.Generate(company, detailedEmployee, null, openAsPdf, DocConverter);
                await FileLauncherService.OpenAsync(bytes, $"Особова картка П-2 ({formatLabel})");
            }
            else
            {
                Toast.ShowWarning("Не вдалося знайти повні дані підприємства або працівника для друку.", "Увага");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка формування картки П-2: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Removes the two handlers added in OnInitializedAsync, so these services stop calling into
    /// the page once it is disposed.
    /// </summary>
    public void Dispose()
    {
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        Notifier.OnDataChangedAsync -= HandleDataChangedAsync;
    }
}

/*
 * Shows the companies page as a hand-built Blazor render tree: a list split into active and
 * archived companies and filtered by search text, plus the company form and a delete dialog.
 * BuildRenderTree shows either CompanyForm or the list view, and it emits the delete modal in both
 * cases. LoadData fetches every company, archived ones included, recomputes both counts and passes
 * the active subset to CompanyContext. It runs at startup and again after each save, archive, hard
 * delete or restore. The delete flow loads dependencies first, and from them and the IsArchived
 * flag the modal's title, icon, colour, body and footer each pick one of three cases.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.Companies;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Pages
{
    [Route("/companies")]
    public class CompaniesPage : ComponentBase, IDisposable
    {
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private BillingService Billing { get; set; } = default!;
        [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
        [Inject] private ElbeDor.Services.CompanyService CompanyService { get; set; } = default!;

        /// <summary>
        /// Starts as true so that the first render, which happens before OnInitializedAsync's fetch
        /// completes, shows the spinner rather than an empty-list message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// When true, the whole page body is replaced by CompanyForm; the delete modal is still
        /// emitted after the container either way.
        /// </summary>
        private bool isFormVisible = false;
        /// <summary>
        /// Written on every keystroke by OnSearchInput; an empty or whitespace-only value means no
        /// text filter in FilteredCompanies.
        /// </summary>
        private string searchTerm = "";

        /// <summary>
        /// Chooses which partition of allCompanies is listed; both partitions are already in
        /// memory, so toggling needs no reload.
        /// </summary>
        private bool showArchived = false;
        /// <summary>
        /// Counted by LoadData over all companies, not over FilteredCompanies, so the segment pills
        /// ignore the search term; the active count also feeds the billing limit check in
        /// ShowAddForm.
        /// </summary>
        private int activeCompaniesCount = 0;
        private int archivedCompaniesCount = 0;

        // Стан модальної видалення/архівації
        private bool showDeleteModal = false;
        /// <summary>
        /// Set by AskDeleteCompany and reset to null by CloseDeleteModal; while it is null the
        /// modal body renders nothing.
        /// </summary>
        private Company? companyToDelete = null;

        /// <summary>
        /// The object handed to CompanyForm: ShowAddForm replaces it with a new company with
        /// defaults, and EditCompany replaces it with the fetched record.
        /// </summary>
        private Company currentCompany = new Company();
        private List<Company> allCompanies = new List<Company>();
        /// <summary>
        /// Filled the first time the form opens, and after that reused for the page's lifetime;
        /// LoadData does not reload it.
        /// </summary>
        private List<Kved> allKveds = new List<Kved>();
        /// <summary>
        /// Cleared in place for a new company and replaced with the service's list when editing.
        /// </summary>
        private List<CompanyKved> companyKveds = new List<CompanyKved>();
        /// <summary>
        /// Related-data descriptions for companyToDelete; a non-empty list turns hard delete into
        /// archiving, or into a refusal if the company is already archived.
        /// </summary>
        private List<string> companyDependencies = new List<string>();

        /// <summary>
        /// Deferred LINQ, so the query runs again on each access. BuildTableCard runs it for Any(),
        /// and CompanyTable enumerates it again. It keeps the current archive partition, then does
        /// a case-insensitive substring match on Name or TaxId, where null fields never match; for
        /// example, "123" matches a tax id of 41234567.
        /// </summary>
        private IEnumerable<Company> FilteredCompanies => allCompanies
            .Where(c => c.IsArchived == showArchived)
            .Where(c => string.IsNullOrWhiteSpace(searchTerm) ||
                        (c.Name != null && c.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)) ||
                        (c.TaxId != null && c.TaxId.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Each helper opens a region, which restarts its sequence numbers at 0 without colliding
        /// with the literals used here, so the numbers only have to be unique within each method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-container p-0");
            if (isFormVisible)
            {
                // OnSaved routes to OnCompanySaved, which hides the form and reloads the list;
                // OnCancel only hides it.
                builder.OpenComponent<CompanyForm>(2);
                builder.AddComponentParameter(3, "Company", currentCompany);
                builder.AddComponentParameter(4, "AllKveds", allKveds);
                builder.AddComponentParameter(5, "CompanyKveds", companyKveds);
                builder.AddComponentParameter(6, "OnSaved", EventCallback.Factory.Create(this, OnCompanySaved));
                builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, HideForm));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "d-flex flex-column h-100 w-100 p-3 gap-2");
                builder.AddAttribute(10, "style", "min-height: 0;");
                BuildTopBar(builder, 11);
                BuildToolbar(builder, 12);
                BuildTableCard(builder, 13);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Emitted outside the page container, so the modal exists whether or not the form is
            // showing; AppModal's IsOpen decides visibility.
            BuildDeleteModal(builder, 14);
        }

        // ЕЛЕМЕНТ 1: Заголовок і кнопка додавання
        private void BuildTopBar(RenderTreeBuilder builder, int sequence)
        {
            // The region scopes the numbers 0–7 below, so the caller's sequence argument is the
            // only value that must stay unique in the parent.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-top-bar");
            builder.AddMarkupContent(2,
                "<div class=\"page-title-group\">" +
                "<div class=\"page-icon-box\"><i class=\"bi bi-buildings fs-4\"></i></div>" +
                "<div><h3 class=\"page-title\">База підприємств</h3>" +
                "<p class=\"page-subtitle\">Управління власними компаніями, ФОП та юридичними особами</p></div>" +
                "</div>");

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", "btn btn-primary px-3 py-2 shadow-sm");
            // ShowAddForm is async; EventCallback awaits it and then re-renders, which is how
            // isFormVisible takes effect.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
            builder.AddMarkupContent(6, "<i class=\"bi bi-plus-lg me-1\"></i>");
            builder.AddMarkupContent(7, "<span>Додати підприємство</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        // ЕЛЕМЕНТ 2: Сегмент 'Активні / Архів' + ПОШУКОВИЙ РЯДОК
        private void BuildToolbar(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-toolbar-card");

            // Сегментований перемикач
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "segmented-control");

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            // The active segment gets the "active" class, and the archive segment adds "warning"
            // when selected.
            builder.AddAttribute(6, "class", "segment-btn " + (!showArchived ? "active" : ""));
            // ToggleArchiveView only sets the flag; the re-render after the callback re-evaluates
            // FilteredCompanies with the new partition.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveView(false)));
            builder.AddMarkupContent(8, "<i class=\"bi bi-building me-1\"></i>");
            builder.AddMarkupContent(9, "<span>Активні</span>");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "count-pill");
            builder.AddContent(12, activeCompaniesCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "segment-btn " + (showArchived ? "active warning" : ""));
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveView(true)));
            builder.AddMarkupContent(17, "<i class=\"bi bi-archive me-1\"></i>");
            builder.AddMarkupContent(18, "<span>Архів</span>");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "count-pill");
            builder.AddContent(21, archivedCompaniesCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Пошукове поле
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "search-box-wrapper");
            builder.AddMarkupContent(24, "<i class=\"bi bi-search search-icon\"></i>");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "type", "text");
            builder.AddAttribute(27, "class", "form-control search-input");
            builder.AddAttribute(28, "placeholder", "Пошук за назвою чи ЄДРПОУ...");
            // The value is bound one way; oninput writes searchTerm back on each keystroke, so the
            // table filters live as the user types.
            builder.AddAttribute(29, "value", searchTerm);
            builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
            builder.CloseElement();
            // This checks IsNullOrEmpty while the filter uses IsNullOrWhiteSpace, so a term of
            // only spaces shows the clear button but filters nothing.
            if (!string.IsNullOrEmpty(searchTerm))
            {
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "btn-clear-search");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                builder.AddAttribute(35, "title", "Очистити");
                builder.AddMarkupContent(36, "<i class=\"bi bi-x-circle-fill\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }

        // ЕЛЕМЕНТ 3: Таблиця
        private void BuildTableCard(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-table-card");
            // The loading state wins over everything else; EditCompany also sets isLoading, so the
            // table turns into the spinner while a company is fetched.
            if (isLoading)
            {
                builder.AddMarkupContent(2,
                    "<div class=\"page-state-container\">" +
                    "<div class=\"spinner-border text-primary mb-3\" style=\"width: 2.5rem; height: 2.5rem;\" role=\"status\"></div>" +
                    "<span class=\"text-muted fw-bold\">Завантаження підприємств...</span>" +
                    "</div>");
            }
            else if (!FilteredCompanies.Any())
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "page-state-container");
                builder.AddMarkupContent(5, "<i class=\"bi bi-inbox empty-state-icon\"></i>");
                builder.OpenElement(6, "h5");
                builder.AddAttribute(7, "class", "empty-state-title");
                builder.AddContent(8, string.IsNullOrEmpty(searchTerm) ? (showArchived ? "В архіві немає підприємств" : "Список підприємств порожній") : "Нічого не знайдено");
                builder.CloseElement();
                builder.OpenElement(9, "p");
                builder.AddAttribute(10, "class", "empty-state-subtitle");
                builder.AddContent(11, string.IsNullOrEmpty(searchTerm) ? (showArchived ? "Сюди потрапляють компанії після видалення." : "Натисніть кнопку вгорі, щоб додати перше підприємство.") : $"За запитом «{searchTerm}» результатів не знайдено.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<CompanyTable>(12);
                // The deferred query itself is passed, not a materialized list.
                builder.AddComponentParameter(13, "Companies", FilteredCompanies);
                builder.AddComponentParameter(14, "ShowArchived", showArchived);
                // Edit passes only the id, and EditCompany fetches the full company again; delete
                // and restore pass the row's Company object.
                builder.AddComponentParameter(15, "OnEdit", EventCallback.Factory.Create<int>(this, EditCompany));
                builder.AddComponentParameter(16, "OnDelete", EventCallback.Factory.Create<Company>(this, AskDeleteCompany));
                builder.AddComponentParameter(17, "OnRestore", EventCallback.Factory.Create<Company>(this, RestoreCompany));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Модальне вікно архівації та видалення
        private void BuildDeleteModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // Title, icon and colour are recomputed on every render from companyToDelete and
            // companyDependencies, so they always match the body's case.
            builder.OpenComponent<AppModal>(0);
            builder.AddComponentParameter(1, "IsOpen", showDeleteModal);
            builder.AddComponentParameter(2, "Title", GetDeleteModalTitle());
            builder.AddComponentParameter(3, "Icon", GetDeleteModalIcon());
            builder.AddComponentParameter(4, "IconColorClass", GetDeleteModalIconColor());
            builder.AddComponentParameter(5, "MaxWidth", "500px");
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
            // The fragments are delegates over this component's fields, so they read the current
            // state whenever AppModal renders them.
            builder.AddComponentParameter(7, "ChildContent", new RenderFragment(BuildDeleteModalBody));
            builder.AddComponentParameter(8, "FooterContent", new RenderFragment(BuildDeleteModalFooter));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Three cases. An archived company with dependencies cannot be removed. A company with
        /// dependencies will be archived. With no dependencies the record is deleted for good,
        /// which also covers an archived company whose dependencies are gone.
        /// </summary>
        private void BuildDeleteModalBody(RenderTreeBuilder builder)
        {
            if (companyToDelete == null)
                return;

            if (companyToDelete.IsArchived && companyDependencies.Any())
            {
                // Each branch passes its own sequence number to the region helpers, so the three
                // mutually exclusive branches never share a number.
                BuildNameParagraph(builder, 0, "mb-2 text-secondary", "Підприємство ", " не може бути видалене з бази даних, оскільки містить збережені облікові записи:");
                BuildDependencyList(builder, 1, "Пов'язані дані в системі:");
                builder.AddMarkupContent(2,
                    "<p class=\"text-secondary small mb-0\" style=\"line-height: 1.4;\">" +
                    "Податкове законодавство вимагає зберігати первинні документи та історію доходів. Підприємство залишається заблокованим в архіві для збереження звітності." +
                    "</p>");
            }
            else if (companyDependencies.Any())
            {
                BuildNameParagraph(builder, 3, "mb-2 text-secondary", "Підприємство ", " неможливо видалити остаточно, оскільки за ним зафіксовано пов'язані дані:");
                BuildDependencyList(builder, 4, "Знайдені зв'язки в системі:");
                builder.AddMarkupContent(5,
                    "<p class=\"text-secondary small mb-0\" style=\"line-height: 1.4;\">" +
                    "Його буде відправлено в <strong class=\"text-main\">Архів</strong>. Воно збережеться у звітах, але буде приховано із загального активного списку." +
                    "</p>");
            }
            else
            {
                BuildNameParagraph(builder, 6, "mb-3 text-secondary", "Ви дійсно бажаєте безповоротно видалити підприємство ", "?");
                builder.AddMarkupContent(7,
                    "<div class=\"p-2.5 rounded-3 border small\" style=\"background-color: var(--success-subtle); color: var(--success); border-color: transparent !important;\">" +
                    "<i class=\"bi bi-check-circle-fill me-1\"></i> Пов'язаних даних не знайдено. Запис буде видалено повністю." +
                    "</div>");
            }
        }

        /// <summary>
        /// Wraps the company name in quotes and bold between the two text pieces; a null name
        /// renders as an empty pair of quotes.
        /// </summary>
        private void BuildNameParagraph(RenderTreeBuilder builder, int sequence, string cssClass, string textBefore, string textAfter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "style", "line-height: 1.45;");
            builder.AddContent(3, textBefore);
            builder.OpenElement(4, "strong");
            builder.AddAttribute(5, "class", "text-main");
            builder.AddContent(6, $"\"{companyToDelete?.Name}\"");
            builder.CloseElement();
            builder.AddContent(7, textAfter);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every dependency string becomes an li with the same sequence numbers; Blazor matches
        /// these repeated siblings by position because no keys are given.
        /// </summary>
        private void BuildDependencyList(RenderTreeBuilder builder, int sequence, string header)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-3 rounded-3 border mb-3");
            builder.AddAttribute(2, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "fw-bold text-secondary mb-1 small");
            builder.AddContent(5, header);
            builder.CloseElement();
            builder.OpenElement(6, "ul");
            builder.AddAttribute(7, "class", "mb-0 ps-3 text-danger fw-semibold small");
            foreach (var dep in companyDependencies)
            {
                builder.OpenElement(8, "li");
                builder.AddContent(9, dep);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Mirrors the body's three cases: only an acknowledge button for an archived company with
        /// dependencies, Cancel plus Archive when there are dependencies, and Cancel plus Delete
        /// otherwise.
        /// </summary>
        private void BuildDeleteModalFooter(RenderTreeBuilder builder)
        {
            // The comparison is "== true" because companyToDelete may be null, which makes
            // IsArchived null rather than false.
            if (companyToDelete?.IsArchived == true && companyDependencies.Any())
            {
                builder.OpenElement(0, "button");
                builder.AddAttribute(1, "type", "button");
                builder.AddAttribute(2, "class", "btn btn-secondary px-4");
                builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
                builder.AddContent(4, "Зрозуміло");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "btn btn-secondary px-3");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
            builder.AddContent(9, "Скасувати");
            builder.CloseElement();

            if (companyDependencies.Any())
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "type", "button");
                builder.AddAttribute(12, "class", "btn btn-warning px-3 fw-bold text-dark");
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmArchiveCompany));
                builder.AddMarkupContent(14, "<i class=\"bi bi-archive me-1\"></i> Перенести в архів");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "class", "btn btn-danger px-3 fw-bold");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmHardDeleteCompany));
                builder.AddMarkupContent(19, "<i class=\"bi bi-trash me-1\"></i> Так, видалити");
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Blazor renders once while this await is pending, so the spinner shows until LoadData
        /// finishes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        /// <summary>
        /// The finally resets isLoading even when the fetch throws; the exception still reaches the
        /// caller, where the archive, delete and restore handlers catch it inside their try blocks.
        /// </summary>
        private async Task LoadData()
        {
            isLoading = true;
            try
            {
                // Archived companies are fetched too, so the archive view and both counts work
                // from one request.
                allCompanies = await CompanyService.GetCompaniesAsync(includeArchived: true);
                var active = allCompanies.Where(c => !c.IsArchived).ToList();

                activeCompaniesCount = active.Count;
                archivedCompaniesCount = allCompanies.Count(c => c.IsArchived);

                // CompanyContext receives only active companies, never archived ones.
                CompanyContext.RefreshList(active);
            }
            finally { isLoading = false; }
        }

        private void ToggleArchiveView(bool isArchived)
        {
            showArchived = isArchived;
        }

        private void OnSearchInput(ChangeEventArgs e)
        {
            // A null event value becomes an empty string, so searchTerm is never null.
            searchTerm = e.Value?.ToString() ?? "";
        }

        private void ClearSearch()
        {
            searchTerm = "";
        }

        /// <summary>
        /// The plan limit is checked against the active count only; archived companies do not use
        /// up a slot, so restoring one is the way past the limit without this check.
        /// </summary>
        private async Task ShowAddForm()
        {
            if (!Billing.CanAddCompany(activeCompaniesCount))
            {
                Toast.ShowWarning($"За вашим поточним тарифом доступно максимум {Billing.GetMaxAllowedCompanies()} підприємств. Для створення додаткових розширте тариф у Налаштуваннях.", "Увага");
                return;
            }

            // A new company starts as a FOP on single-tax group 2 with its own document prefix and
            // an empty bank account list, so the form never sees a null collection.
            currentCompany = new Company
            {
                CompanyType = CompanyType.Fop,
                TaxSystem = TaxSystemType.SingleTaxGroup2,
                DocumentPrefix = "ФО",
                BankAccounts = new List<BankAccount>()
            };
            companyKveds.Clear();
            // The KVED catalogue is fetched only while the cached list is empty.
            if (!allKveds.Any()) { allKveds = await CompanyService.GetAllKvedsAsync(); }
            isFormVisible = true;
        }

        /// <summary>
        /// If the company is not found, a toast is shown and the form stays closed; the finally
        /// still clears isLoading on that early return.
        /// </summary>
        private async Task EditCompany(int companyId)
        {
            isLoading = true;
            try
            {
                var fullDtoCompany = await CompanyService.GetCompanyByIdAsync(companyId);
                if (fullDtoCompany == null)
                {
                    Toast.ShowError("Підприємство не знайдено.", "Помилка");
                    return;
                }

                currentCompany = fullDtoCompany;
                // The company's KVED links are fetched separately from the company record.
                companyKveds = await CompanyService.GetCompanyKvedsAsync(companyId);
                if (!allKveds.Any()) { allKveds = await CompanyService.GetAllKvedsAsync(); }
                isFormVisible = true;
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// currentCompany is left as it is; the next add or edit replaces it.
        /// </summary>
        private void HideForm() => isFormVisible = false;

        /// <summary>
        /// The form is hidden before the reload, so the spinner and then the refreshed list and
        /// counts appear in place of the form.
        /// </summary>
        private async Task OnCompanySaved()
        {
            isFormVisible = false;
            await LoadData();
        }

        // Виклик модального вікна видалення
        private async Task AskDeleteCompany(Company comp)
        {
            // Dependencies are fetched before showingDeleteModal becomes true, so the modal's
            // first open render already shows the right case.
            companyToDelete = comp;
            companyDependencies = await CompanyService.GetCompanyDependenciesAsync(comp.Id);
            showDeleteModal = true;
        }

        /// <summary>
        /// Clears companyDependencies in place, which also resets the modal helpers to the
        /// no-dependency case while the modal is closed.
        /// </summary>
        private void CloseDeleteModal()
        {
            showDeleteModal = false;
            companyToDelete = null;
            companyDependencies.Clear();
        }

        // Перенесення в архів
        private async Task ConfirmArchiveCompany()
        {
            // Clicks with no selected company do nothing.
            if (companyToDelete != null)
            {
                try
                {
                    // The name is captured first because CloseDeleteModal sets companyToDelete to
                    // null before the toast is built.
                    string compName = companyToDelete.Name;
                    // Archiving is by id, while hard delete passes the whole entity; if the call
                    // throws, the modal stays open and an error toast is shown.
                    await CompanyService.ArchiveCompanyAsync(companyToDelete.Id);
                    CloseDeleteModal();
                    await LoadData();
                    Toast.ShowWarning($"Підприємство «{compName}» перенесено в архів.", "Увага");
                }
                catch (Exception ex)
                {
                    Toast.ShowError($"Помилка архівації: {ex.Message}", "Помилка");
                }
            }
        }

        // Остаточне видалення запису з БД
        private async Task ConfirmHardDeleteCompany()
        {
            if (companyToDelete != null)
            {
                try
                {
                    string compName = companyToDelete.Name;
                    // The modal offers this path only when no dependencies were found.
                    await CompanyService.DeleteCompanyAsync(companyToDelete);
                    CloseDeleteModal();
                    await LoadData();
                    Toast.ShowSuccess($"Підприємство «{compName}» остаточно видалено!", "Успішно");
                }
                catch (Exception ex)
                {
                    Toast.ShowError($"Помилка видалення: {ex.Message}", "Помилка");
                }
            }
        }

        // Відновлення із архіву
        private async Task RestoreCompany(Company comp)
        {
            try
            {
                await CompanyService.RestoreCompanyAsync(comp.Id);
                await LoadData();
                // Falls back to a generic word when the name is null.
                Toast.ShowSuccess($"Підприємство «{comp.Name ?? "Підприємство"}» відновлено з архіву!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка відновлення: {ex.Message}", "Помилка");
            }
        }

        // ==========================================
        // ДИНАМІЧНІ ПАРАМЕТРИ ДЛЯ МОДАЛЬНОГО ВІКНА
        // ==========================================

        private string GetDeleteModalTitle()
        {
            // Each of the three getters repeats the body's condition order. Archived with
            // dependencies gives a no-deletion title, a slash icon and red. Dependencies alone
            // give an archive title, an archive icon and amber. No dependencies give a
            // permanent-delete title, a warning triangle and red.
            if (companyToDelete?.IsArchived == true && companyDependencies.Any())
                return "Остаточне видалення неможливе";

            return companyDependencies.Any() ? "Перенесення в архів" : "Остаточне видалення";
        }

        private string GetDeleteModalIcon()
        {
            if (companyToDelete?.IsArchived == true && companyDependencies.Any())
                return "bi-slash-circle-fill";

            return companyDependencies.Any() ? "bi-archive-fill" : "bi-exclamation-triangle-fill";
        }

        private string GetDeleteModalIconColor()
        {
            if (companyToDelete?.IsArchived == true && companyDependencies.Any())
                return "text-danger";

            return companyDependencies.Any() ? "text-warning" : "text-danger";
        }

        public void Dispose() { }
    }
}

/*
 * Blazor page that lists counterparties and manages them, with its markup built by hand in
 * BuildRenderTree rather than from a template. The root shows either CounterpartyForm or the list
 * view. The list view draws the active/archive toggle with counts, a search box, and a table fed
 * by FilteredCounterparties. Deleting takes two steps: AskDeleteCounterparty loads the record's
 * dependencies, then one shared modal picks one of three variants from counterpartyToDelete and
 * dependenciesList: an information-only refusal, archiving, or hard deletion. Each save, archive,
 * hard delete or restore ends with LoadData, which refetches the whole list and recomputes both
 * counts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Components.Features.Counterparties;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using System.Linq;

namespace ElbeDor.Components.Pages
{
    [Route("/counterparties")]
    public class CounterpartiesPage : ComponentBase, IDisposable
    {
        /// <summary>
        /// Shows the success, warning and error notices after each mutating action; these handlers
        /// have no other error reporting.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = null!;
        [Inject] private CounterpartyService CounterpartyService { get; set; } = null!;

        /// <summary>
        /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner
        /// instead of an empty-state message.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// When true, the root renders only the form and skips the list view.
        /// </summary>
        private bool isFormVisible = false;
        /// <summary>
        /// Picks which half of allCounterparties is shown: false shows non-archived records, true
        /// shows archived ones.
        /// </summary>
        private bool showArchived = false;

        private string searchTerm = "";

        /// <summary>
        /// The instance handed to CounterpartyForm. ShowAddForm replaces it with a fresh object
        /// carrying defaults; EditCounterparty points it at the list's own object.
        /// </summary>
        private Counterparty currentCounterparty = new Counterparty();
        /// <summary>
        /// Holds every record the service returned, both archived and active, because both counts
        /// and both views are derived from this one list.
        /// </summary>
        private List<Counterparty> allCounterparties = new();

        /// <summary>
        /// Both counts are recomputed only in LoadData. They reflect the last fetch and ignore the
        /// search term.
        /// </summary>
        private int activeCount = 0;
        private int archivedCount = 0;

        /// <summary>
        /// Together with counterpartyToDelete and dependenciesList, this field forms the modal's
        /// state. The body, footer, title, icon and colour are all read from these three fields.
        /// </summary>
        private bool showDeleteModal = false;
        private Counterparty? counterpartyToDelete = null;
        private List<string> dependenciesList = new();

        /// <summary>
        /// Evaluated lazily on every access, so one render runs the filter at least twice: once for
        /// Any() and again when the table enumerates it. Whitespace-only search text counts as no
        /// search here and matches everything. Matching is a case-insensitive substring test on
        /// Name or TaxId, with null fields skipped. For example, "ab" matches a Name of "TAB Ltd".
        /// </summary>
        private IEnumerable<Counterparty> FilteredCounterparties =>
            allCounterparties.Where(c => c.IsArchived == showArchived)
                             .Where(c => string.IsNullOrWhiteSpace(searchTerm) ||
                                           (c.Name != null && c.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)) ||
                                           (c.TaxId != null && c.TaxId.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Sequence numbers are hard-coded literals that Blazor uses to match elements between
        /// renders. Each source position needs its own fixed number, so new markup must use numbers
        /// not already taken.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-container p-0");
            if (isFormVisible)
            {
                builder.OpenComponent<CounterpartyForm>(2);
                builder.AddComponentParameter(3, "Counterparty", currentCounterparty);
                builder.AddComponentParameter(4, "OnSaved", EventCallback.Factory.Create(this, OnCounterpartySaved));
                builder.AddComponentParameter(5, "OnCancel", EventCallback.Factory.Create(this, HideForm));
                builder.CloseComponent();
            }
            else
            {
                BuildListView(builder);
            }
            builder.CloseElement();

            // The modal is always part of the tree, and IsOpen decides whether it shows. Its
            // title, icon and colour are computed on every render from the current delete state.
            builder.OpenComponent<AppModal>(79);
            builder.AddComponentParameter(80, "IsOpen", showDeleteModal);
            builder.AddComponentParameter(81, "Title", GetDeleteModalTitle());
            builder.AddComponentParameter(82, "Icon", GetDeleteModalIcon());
            builder.AddComponentParameter(83, "IconColorClass", GetDeleteModalIconColor());
            builder.AddComponentParameter(84, "MaxWidth", "500px");
            builder.AddComponentParameter(85, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
            // Body and footer are passed as RenderFragment delegates, so they are built when the
            // modal renders its content and read the fields at that moment.
            builder.AddAttribute(86, "ChildContent", (RenderFragment)BuildDeleteModalBody);
            builder.AddAttribute(141, "FooterContent", (RenderFragment)BuildDeleteModalFooter);
            builder.CloseComponent();
        }

        private void BuildListView(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex flex-column h-100 w-100 p-3 gap-2");
            builder.AddAttribute(8, "style", "min-height: 0; overflow: hidden;");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "page-top-bar flex-shrink-0");
            builder.AddMarkupContent(11,
                "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-people-fill fs-4\"></i></div>" +
                "<div><h3 class=\"page-title\">База контрагентів</h3>" +
                "<p class=\"page-subtitle\">Управління покупцями, постачальниками та партнерами</p></div></div>");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn btn-primary px-3 py-2 shadow-sm");
            // The handler is created with this component as receiver, so Blazor re-renders the
            // page after ShowAddForm returns. The other EventCallback.Factory.Create calls work
            // the same way.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddForm));
            builder.AddMarkupContent(15, "<i class=\"bi bi-plus-lg me-1\"></i> ");
            builder.AddMarkupContent(16, "<span>Додати контрагента</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "page-toolbar-card flex-shrink-0");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "segmented-control");

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            // The class string ends in a trailing space when the button is inactive; only the
            // active button gets extra classes.
            builder.AddAttribute(24, "class", "segment-btn " + (!showArchived ? "active" : ""));
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveView(false)));
            builder.AddMarkupContent(26, "<i class=\"bi bi-person-check me-1\"></i> ");
            builder.AddMarkupContent(27, "<span>Активні</span> ");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "count-pill");
            builder.AddContent(30, activeCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(31, " ");

            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "segment-btn " + (showArchived ? "active warning" : ""));
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleArchiveView(true)));
            builder.AddMarkupContent(36, "<i class=\"bi bi-archive me-1\"></i> ");
            builder.AddMarkupContent(37, "<span>Архів</span> ");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "count-pill");
            builder.AddContent(40, archivedCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "search-box-wrapper");
            builder.AddMarkupContent(44, "<i class=\"bi bi-search search-icon\"></i> ");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "text");
            builder.AddAttribute(47, "class", "form-control search-input");
            builder.AddAttribute(48, "placeholder", "Пошук за назвою чи ЄДРПОУ/ІПН...");
            builder.AddAttribute(49, "value", searchTerm);
            // Updates searchTerm on every keystroke rather than on change. The table therefore
            // refilters while the user types.
            builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
            builder.CloseElement();
            // This check uses IsNullOrEmpty, while FilteredCounterparties uses IsNullOrWhiteSpace.
            // With "  " typed, the clear button shows and the full list is still listed.
            if (!string.IsNullOrEmpty(searchTerm))
            {
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", "btn-clear-search");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                builder.AddAttribute(55, "title", "Очистити");
                builder.AddMarkupContent(56, "<i class=\"bi bi-x-circle-fill\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "page-table-card flex-grow-1 min-h-0 m-0 overflow-hidden");
            builder.AddAttribute(60, "style", "display: flex; flex-direction: column;");
            // Checked before the empty test, so the spinner wins while a load is in progress even
            // if an old list is still held.
            if (isLoading)
            {
                builder.AddMarkupContent(61,
                    "<div class=\"page-state-container h-100\"><div class=\"spinner-border text-primary mb-3\" style=\"width: 2.5rem; height: 2.5rem;\" role=\"status\"></div>" +
                    "<span class=\"text-muted fw-bold\">Завантаження контрагентів...</span></div>");
            }
            else if (!FilteredCounterparties.Any())
            {
                // Chooses the empty-state wording. With no search text, the message depends on
                // which view is shown; otherwise it echoes the search term back.
                bool noSearch = string.IsNullOrEmpty(searchTerm);

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "page-state-container h-100");
                builder.AddMarkupContent(64, "<i class=\"bi bi-inbox empty-state-icon\"></i>");
                builder.OpenElement(65, "h5");
                builder.AddAttribute(66, "class", "empty-state-title");
                builder.AddContent(67, noSearch
                    ? (showArchived ? "В архіві немає контрагентів" : "Список контрагентів порожній")
                    : "Нічого не знайдено");
                builder.CloseElement();
                builder.OpenElement(69, "p");
                builder.AddAttribute(70, "class", "empty-state-subtitle");
                builder.AddContent(71, noSearch
                    ? (showArchived ? "Сюди потрапляють контрагенти після видалення." : "Натисніть кнопку вгорі, щоб додати першого контрагента.")
                    : $"За запитом «{searchTerm}» результатів не знайдено.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<CounterpartyTable>(72);
                // Passes the lazy query itself, not a materialized list, so the table runs the
                // filter again whenever it enumerates.
                builder.AddComponentParameter(73, "Counterparties", FilteredCounterparties);
                builder.AddComponentParameter(74, "ShowArchived", showArchived);
                builder.AddComponentParameter(75, "OnEdit", EventCallback.Factory.Create<Counterparty>(this, EditCounterparty));
                builder.AddComponentParameter(76, "OnDelete", EventCallback.Factory.Create<Counterparty>(this, AskDeleteCounterparty));
                builder.AddComponentParameter(77, "OnRestore", EventCallback.Factory.Create<Counterparty>(this, RestoreCounterparty));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Chooses one of three bodies, and the same conditions appear in the footer and the three
        /// Get* helpers, so all four must change together. An archived record with dependencies
        /// gets an information-only refusal. Any other record with dependencies gets an archive
        /// proposal. A record with no dependencies, archived or not, gets a hard-delete
        /// confirmation.
        /// </summary>
        private void BuildDeleteModalBody(RenderTreeBuilder builder)
        {
            // Renders nothing once CloseDeleteModal has cleared the target.
            if (counterpartyToDelete == null)
            {
                return;
            }

            if (counterpartyToDelete.IsArchived && dependenciesList.Any())
            {
                builder.OpenElement(87, "p");
                builder.AddAttribute(88, "class", "mb-2 text-secondary");
                builder.AddAttribute(89, "style", "line-height: 1.45;");
                builder.AddMarkupContent(90, "Контрагента ");
                builder.OpenElement(91, "strong");
                builder.AddAttribute(92, "class", "text-main");
                // The name goes through AddContent, so Blazor encodes it as text. The quotes are
                // separate text nodes around it.
                builder.AddContent(93, "\"");
                builder.AddContent(94, counterpartyToDelete.Name);
                builder.AddContent(95, "\"");
                builder.CloseElement();
                builder.AddMarkupContent(96, " не можна видалити остаточно, оскільки за ним зафіксовано операції:");
                builder.CloseElement();

                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "p-3 rounded-3 border mb-3");
                builder.AddAttribute(100, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
                builder.AddMarkupContent(101, "<div class=\"fw-bold text-secondary mb-1 small\">Пов'язані документи та операції:</div>");
                builder.OpenElement(102, "ul");
                builder.AddAttribute(103, "class", "mb-0 ps-3 text-danger fw-semibold small");
                // Reusing sequence numbers inside a loop is correct, because every item comes from
                // the same source position.
                foreach (string dependency in dependenciesList)
                {
                    builder.OpenElement(104, "li");
                    builder.AddContent(105, dependency);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(107,
                    "<p class=\"text-secondary small mb-0\" style=\"line-height: 1.4;\">" +
                    "Видалення неможливе, оскільки порушить цілісність бухгалтерських звітів. Контрагент залишається заблокованим в архіві." +
                    "</p>");
                return;
            }

            // Reached only for a record that is not archived, because the
            // archived-with-dependencies case returned above.
            if (dependenciesList.Any())
            {
                builder.OpenElement(108, "p");
                builder.AddAttribute(109, "class", "mb-2 text-secondary");
                builder.AddAttribute(110, "style", "line-height: 1.45;");
                builder.AddMarkupContent(111, "Контрагента ");
                builder.OpenElement(112, "strong");
                builder.AddAttribute(113, "class", "text-main");
                builder.AddContent(114, "\"");
                builder.AddContent(115, counterpartyToDelete.Name);
                builder.AddContent(116, "\"");
                builder.CloseElement();
                builder.AddMarkupContent(117, " неможливо видалити остаточно, оскільки за ним зафіксовано пов'язані дані:");
                builder.CloseElement();

                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "p-3 rounded-3 border mb-3");
                builder.AddAttribute(121, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
                builder.AddMarkupContent(122, "<div class=\"fw-bold text-secondary mb-1 small\">Знайдені зв'язки в системі:</div>");
                builder.OpenElement(123, "ul");
                builder.AddAttribute(124, "class", "mb-0 ps-3 text-danger fw-semibold small");
                foreach (string dependency in dependenciesList)
                {
                    builder.OpenElement(125, "li");
                    builder.AddContent(126, dependency);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(128,
                    "<p class=\"text-secondary small mb-0\" style=\"line-height: 1.4;\">" +
                    "Його буде перенесено в <strong class=\"text-main\">Архів</strong>. Він збережеться в існуючих документах, але буде прихований зі списків при виборі в нових операціях." +
                    "</p>");
                return;
            }

            builder.OpenElement(129, "p");
            builder.AddAttribute(130, "class", "mb-3 text-secondary");
            builder.AddAttribute(131, "style", "line-height: 1.45;");
            builder.AddMarkupContent(132, "Ви дійсно бажаєте безповоротно видалити контрагента ");
            builder.OpenElement(133, "strong");
            builder.AddAttribute(134, "class", "text-main");
            builder.AddContent(135, "\"");
            builder.AddContent(136, counterpartyToDelete.Name);
            builder.AddContent(137, "\"");
            builder.CloseElement();
            builder.AddMarkupContent(138, "?");
            builder.CloseElement();

            builder.AddMarkupContent(140,
                "<div class=\"p-2.5 rounded-3 border small\" style=\"background-color: var(--success-subtle); color: var(--success); border-color: transparent !important;\">" +
                "<i class=\"bi bi-check-circle-fill me-1\"></i> Пов'язаних документів чи транзакцій не знайдено. Запис буде видалено повністю." +
                "</div>");
        }

        /// <summary>
        /// Renders only a dismiss button in the refusal case. Otherwise it renders Cancel plus
        /// exactly one action button, archive or hard delete, depending on whether dependencies
        /// were found.
        /// </summary>
        private void BuildDeleteModalFooter(RenderTreeBuilder builder)
        {
            // The comparison with true treats a null counterpartyToDelete as not archived, so an
            // empty footer state falls through to Cancel plus the hard-delete button.
            if (counterpartyToDelete?.IsArchived == true && dependenciesList.Any())
            {
                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "type", "button");
                builder.AddAttribute(144, "class", "btn btn-secondary px-4");
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
                builder.AddMarkupContent(146, "Зрозуміло");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "type", "button");
            builder.AddAttribute(149, "class", "btn btn-secondary px-3");
            builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
            builder.AddMarkupContent(151, "Скасувати");
            builder.CloseElement();

            if (dependenciesList.Any())
            {
                builder.OpenElement(152, "button");
                builder.AddAttribute(153, "type", "button");
                builder.AddAttribute(154, "class", "btn btn-warning px-3 fw-bold text-dark");
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmArchiveCounterparty));
                builder.AddMarkupContent(156, "<i class=\"bi bi-archive me-1\"></i> Перенести в архів");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "type", "button");
            builder.AddAttribute(159, "class", "btn btn-danger px-3 fw-bold");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmHardDeleteCounterparty));
            builder.AddMarkupContent(161, "<i class=\"bi bi-trash me-1\"></i> Так, видалити");
            builder.CloseElement();
        }

        /// <summary>
        /// An exception from LoadData is not caught here. The finally block in LoadData still
        /// clears isLoading before the exception escapes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        /// <summary>
        /// Sets isLoading before the await. When called from an event handler, Blazor renders once
        /// when the handler first yields, so the spinner appears during the fetch.
        /// </summary>
        private async Task LoadData()
        {
            isLoading = true;
            try
            {
                // Replaces the list object outright, so references to old records (for example a
                // previous currentCounterparty) stop matching the list.
                allCounterparties = await CounterpartyService.GetCounterpartiesAsync(false, true);
                activeCount = allCounterparties.Count(c => !c.IsArchived);
                archivedCount = allCounterparties.Count(c => c.IsArchived);
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Only flips the view; the search term is kept, so the same filter applies to the other
        /// half of the data.
        /// </summary>
        private void ToggleArchiveView(bool isArchived)
        {
            showArchived = isArchived;
        }

        private void OnSearchInput(ChangeEventArgs e)
        {
            // A null value from the event becomes an empty string, which keeps searchTerm non-null
            // for the filter and for the Contains calls.
            searchTerm = e.Value?.ToString() ?? "";
        }

        private void ClearSearch()
        {
            searchTerm = "";
        }

        /// <summary>
        /// A new object is created on each call, so a cancelled add leaves nothing behind. These
        /// enum values are what the form starts with.
        /// </summary>
        private void ShowAddForm()
        {
            currentCounterparty = new Counterparty
            {
                Type = CounterpartyType.Fop,
                TaxSystem = TaxSystemType.SingleTaxGroup3_5Pct,
                Role = CounterpartyRole.Universal
            };
            isFormVisible = true;
        }

        /// <summary>
        /// Hands the form the same object stored in allCounterparties, not a copy. Any change the
        /// form makes to it shows in the list until LoadData replaces the list.
        /// </summary>
        private void EditCounterparty(Counterparty c)
        {
            currentCounterparty = c;
            isFormVisible = true;
        }

        /// <summary>
        /// Hides the form without reloading, so unsaved changes made to a shared list object stay
        /// visible.
        /// </summary>
        private void HideForm()
        {
            isFormVisible = false;
        }

        /// <summary>
        /// The form is hidden before the reload so the list view (with spinner) renders while data
        /// is fetched. The toast follows only if LoadData completes without throwing.
        /// </summary>
        private async Task OnCounterpartySaved()
        {
            isFormVisible = false;
            await LoadData();
            Toast.ShowSuccess("Контрагента успішно збережено!", "Успішно");
        }

        /// <summary>
        /// The target is set and dependencies are loaded before showDeleteModal turns on. This way
        /// the first render of the open modal already has the correct variant. If
        /// GetDependenciesAsync throws, the modal does not open.
        /// </summary>
        private async Task AskDeleteCounterparty(Counterparty c)
        {
            counterpartyToDelete = c;
            dependenciesList = await CounterpartyService.GetDependenciesAsync(c.Id);
            showDeleteModal = true;
        }

        /// <summary>
        /// Resets all three pieces of modal state. With an empty list and a null target, the Get*
        /// helpers fall back to their hard-delete defaults.
        /// </summary>
        private void CloseDeleteModal()
        {
            showDeleteModal = false;
            counterpartyToDelete = null;
            dependenciesList.Clear();
        }

        /// <summary>
        /// The name is copied before archiving because CloseDeleteModal clears counterpartyToDelete
        /// before the toast is built. On any exception, including one from LoadData, the modal
        /// stays open and an error toast is shown.
        /// </summary>
        private async Task ConfirmArchiveCounterparty()
        {
            if (counterpartyToDelete != null)
            {
                try
                {
                    string cName = counterpartyToDelete.Name;
                    await CounterpartyService.ArchiveAsync(counterpartyToDelete.Id);
                    CloseDeleteModal();
                    await LoadData();
                    Toast.ShowWarning($"Контрагента «{cName}» перенесено в архів.", "Увага");
                }
                catch (Exception ex)
                {
                    Toast.ShowError($"Помилка архівації: {ex.Message}", "Помилка");
                }
            }
        }

        /// <summary>
        /// Passes the whole object rather than its Id, unlike ArchiveAsync and RestoreAsync. The
        /// name is captured first for the same reason as in ConfirmArchiveCounterparty.
        /// </summary>
        private async Task ConfirmHardDeleteCounterparty()
        {
            if (counterpartyToDelete != null)
            {
                try
                {
                    string cName = counterpartyToDelete.Name;
                    await CounterpartyService.HardDeleteAsync(counterpartyToDelete);
                    CloseDeleteModal();
                    await LoadData();
                    Toast.ShowSuccess($"Контрагента «{cName}» остаточно видалено!", "Успішно");
                }
                catch (Exception ex)
                {
                    Toast.ShowError($"Помилка видалення: {ex.Message}", "Помилка");
                }
            }
        }

        /// <summary>
        /// Called directly from a table row, so no modal is involved. The reload moves the record
        /// back into the active count and view.
        /// </summary>
        private async Task RestoreCounterparty(Counterparty c)
        {
            try
            {
                await CounterpartyService.RestoreAsync(c.Id);
                await LoadData();
                Toast.ShowSuccess($"Контрагента «{c.Name}» відновлено з архіву!", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError($"Помилка відновлення: {ex.Message}", "Помилка");
            }
        }

        /// <summary>
        /// The three Get* helpers follow the same decision. An archived record with dependencies
        /// gives refusal, slash icon and red. Dependencies on a record that is not archived give
        /// archive, archive icon and amber. No dependencies gives hard delete, warning triangle and
        /// red.
        /// </summary>
        private string GetDeleteModalTitle()
        {
            if (counterpartyToDelete?.IsArchived == true && dependenciesList.Any())
            {
                return "Остаточне видалення неможливе";
            }
            return dependenciesList.Any() ? "Перенесення в архів" : "Остаточне видалення";
        }

        private string GetDeleteModalIcon()
        {
            if (counterpartyToDelete?.IsArchived == true && dependenciesList.Any())
            {
                return "bi-slash-circle-fill";
            }
            return dependenciesList.Any() ? "bi-archive-fill" : "bi-exclamation-triangle-fill";
        }

        private string GetDeleteModalIconColor()
        {
            if (counterpartyToDelete?.IsArchived == true && dependenciesList.Any())
            {
                return "text-danger";
            }
            return dependenciesList.Any() ? "text-warning" : "text-danger";
        }

        public void Dispose()
        {
        }
    }
}

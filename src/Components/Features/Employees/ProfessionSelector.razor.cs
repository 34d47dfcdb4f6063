/*
 * Provides a type-ahead picker over the professions held by ProfessionService. Typing at least two
 * non-blank characters runs a search capped at 40 results and opens a dropdown, and picking an
 * item reports its name and code through OnSelected. The input text (searchTerm) belongs to the
 * component; the parent's SelectedPosition and SelectedCode only seed it while it is blank. Each
 * handler updates searchTerm, searchResults and isOpen together, and the next render draws the
 * menu from them.
 */
using ElbeDor.Domain;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Employees
{
    public class ProfessionSelector : ComponentBase
    {
        #region Injects & Parameters
        [Inject] private ProfessionService ProfessionService { get; set; } = null!;

        [Parameter] public string SelectedPosition { get; set; } = "";
        [Parameter] public string SelectedCode { get; set; } = "";
        /// <summary>
        /// A selection sends the profession's name and code. Clear sends a pair of empty strings.
        /// </summary>
        [Parameter] public EventCallback<(string Position, string Code)> OnSelected { get; set; }
        #endregion

        #region State Fields
        private string searchTerm = "";
        private List<Profession> searchResults = [];
        /// <summary>
        /// The menu renders only while this flag is true and searchResults is not empty.
        /// </summary>
        private bool isOpen = false;

        #endregion

        #region Computed Properties
        /// <summary>
        /// Reflects the parent's position parameter rather than the typed text. It only affects the
        /// input's font weight.
        /// </summary>
        private bool HasSelection => !string.IsNullOrWhiteSpace(SelectedPosition);
        #endregion

        #region Lifecycle Methods

        protected override async Task OnInitializedAsync()
        {
            await ProfessionService.EnsureLoadedAsync();
        }

        protected override void OnParametersSet()
        {
            // Seeds the box only while it is blank, so parent re-renders do not overwrite text the
            // user is typing. For example, a position "X" with code "2411" gives "X (Код: 2411)".
            if (!string.IsNullOrWhiteSpace(SelectedPosition) && string.IsNullOrWhiteSpace(searchTerm))
            {
                searchTerm = string.IsNullOrWhiteSpace(SelectedCode)
                    ? SelectedPosition
                    : $"{SelectedPosition} (Код: {SelectedCode})";
            }
        }
        #endregion

        #region Search and Interaction Handlers

        private void OnInputChanged(ChangeEventArgs e)
        {
            // A null event value becomes an empty string, and PerformSearch then closes the menu.
            searchTerm = e.Value?.ToString() ?? "";
            PerformSearch();
        }

        private void OnFocus()
        {
            // This length check counts surrounding spaces. PerformSearch re-checks the trimmed
            // length, so input like " a" gets through here and then just closes the menu.
            if (!string.IsNullOrWhiteSpace(searchTerm) && searchTerm.Length >= 2)
            {
                PerformSearch();
            }
        }

        private void OnBlur()
        {
            // Blur closes the menu but keeps the results, so a later focus with enough text runs
            // the search again.
            isOpen = false;
        }

        private void PerformSearch()
        {
            // For example, " a " trims to one character and clears the results, while "Бу" runs a
            // search.
            if (string.IsNullOrWhiteSpace(searchTerm) || searchTerm.Trim().Length < 2)
            {
                searchResults.Clear();
                isOpen = false;
                return;
            }

            searchResults = ProfessionService.Search(searchTerm, 40);
            // An empty result list leaves the menu closed, so an empty dropdown is never shown.
            isOpen = searchResults.Count > 0;
        }

        private async Task SelectProfession(Profession p)
        {
            // The box shows the name, with the code in parentheses only when the code is not
            // blank.
            searchTerm = !string.IsNullOrWhiteSpace(p.Code)
                ? $"{p.Name} (Код: {p.Code})"
                : p.Name;

            isOpen = false;
            searchResults.Clear();

            // Local state is reset before the callback, so the menu is already closed when the
            // parent reacts.
            await OnSelected.InvokeAsync((p.Name, p.Code));
        }

        private async Task Clear()
        {
            searchTerm = "";
            searchResults.Clear();
            isOpen = false;
            // The parent receives empty strings. If it then passes empty parameters,
            // OnParametersSet leaves the box empty.
            await OnSelected.InvokeAsync(("", ""));
        }
        #endregion

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "position-relative mb-3");
            builder.AddMarkupContent(2, "<label class=\"form-label d-flex align-items-center gap-1.5 mb-1.5\"><i class=\"bi bi-search\" style=\"color: var(--primary-accent, #4285f4);\"></i>\r\n        <span>Пошук за Класифікатором Професій (КП)</span></label>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "input-group");
            builder.AddMarkupContent(5, "<span class=\"input-group-text\"><i class=\"bi bi-briefcase text-secondary\"></i></span>");

            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "text");
            builder.AddAttribute(8, "class", "form-control " + (HasSelection ? "fw-medium" : ""));
            builder.AddAttribute(9, "placeholder", "Введіть перші літери посади або код (наприклад: Бухгал або 2411)...");
            builder.AddAttribute(10, "value", searchTerm);
            builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputChanged));
            builder.AddAttribute(12, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocus));
            builder.AddAttribute(13, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
            builder.CloseElement();

            // The clear button appears only while the box holds non-blank text.
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "class", "btn btn-secondary border-start-0 py-0 px-3 d-flex align-items-center");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
                builder.AddAttribute(18, "title", "Очистити поле");
                builder.AddMarkupContent(19, "<i class=\"bi bi-x-lg text-muted\" style=\"font-size: 0.85rem;\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (isOpen && searchResults.Count > 0)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "autocomplete-menu shadow-lg");
                foreach (var p in searchResults)
                {
                    RenderResultItem(builder, p);
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderResultItem(RenderTreeBuilder builder, Profession p)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "autocomplete-item align-items-center");
            // Blocking the mousedown default keeps focus in the input. Without it, OnBlur would
            // close the menu and remove this button before its click fired.
            builder.AddEventPreventDefaultAttribute(25, "onmousedown", true);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectProfession(p)));

            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "fw-medium text-truncate me-3 text-start text-main");
            builder.AddAttribute(29, "style", "font-size: 0.9rem;");
            builder.AddContent(30, p.Name);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(p.Code))
            {
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "badge-custom-pill font-monospace flex-shrink-0");
                builder.AddMarkupContent(33, "КП: ");
                builder.AddContent(34, p.Code);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        #endregion
    }
}

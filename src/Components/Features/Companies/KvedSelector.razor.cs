/*
 * A Blazor component that lets the user search a classifier list, attach codes to a company, mark
 * one of them as primary and remove them. It edits the CompanyKveds list passed in by the parent
 * in place, so the parent sees the changes through that same list instance. Typing sets
 * SearchText, whose setter runs FilterKveds to rebuild the suggestions, and picking a suggestion
 * appends a new CompanyKved and clears the search. Changing the primary code and deleting a code
 * each take two steps. A row button stores its target in kvedToSetPrimary or kvedToDelete, which
 * opens the matching AppModal, and the confirm handler applies the change and clears the field,
 * which closes the modal.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain; 
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;

namespace ElbeDor.Components.Features.Companies;

public class KvedSelector : ComponentBase
{
    /// <summary>
    /// Row waiting for delete confirmation. While it is non-null the delete modal is open, because
    /// IsOpen is computed from it. RequestDeleteKved sets it, and CancelDelete or ConfirmDelete
    /// resets it to null.
    /// </summary>
    private CompanyKved? kvedToDelete;
    /// <summary>
    /// Row waiting for primary-change confirmation. While it is non-null the primary modal is open.
    /// It is reset by the modal's OnClose, by the cancel button and by ConfirmSetPrimary.
    /// </summary>
    private CompanyKved? kvedToSetPrimary;

    /// <summary>
    /// Full classifier list. It is the source for search results and the fallback used to resolve a
    /// code and name by KvedId when a CompanyKved has no Kved object attached.
    /// </summary>
    [Parameter] public List<Kved> AllKveds { get; set; } = new();
    /// <summary>
    /// Owned by the parent and changed directly here: Add in SelectKved, Remove in ConfirmDelete
    /// and IsPrimary updates. The component raises no callback, so the parent must read this same
    /// instance to see the edits.
    /// </summary>
    [Parameter] public List<CompanyKved> CompanyKveds { get; set; } = new();

    /// <summary>
    /// Current autocomplete suggestions, at most 25. FilterKveds replaces this list with a new one
    /// when a query qualifies and empties it in place otherwise.
    /// </summary>
    private List<Kved> filteredKveds = new();
    /// <summary>
    /// Every assignment re-runs FilterKveds right away. This covers the input binder on each
    /// keystroke and the reset in ClearKvedSearch, so the suggestions always match the text that
    /// was just set.
    /// </summary>
    private string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            FilterKveds(_searchText);
        }
    }
    private string _searchText = "";

    /// <summary>
    /// The sequence numbers are fixed per call site, so rows built in loops reuse the same numbers
    /// (31–44 for suggestions, 55–88 for table rows) and the renderer matches those rows by
    /// position. The two modals are always rendered and are shown or hidden only through IsOpen.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column h-100");

        // Header with the counter of added codes
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3");
        builder.AddMarkupContent(4, "<div><h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main); font-size: 1rem;\">Види економічної діяльності (КВЕД)</h6>\r\n            <div class=\"page-subtitle\">Додавання та вибір основного виду діяльності з класифікатора</div></div>\r\n        ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "badge-custom-pill font-monospace");
        builder.AddMarkupContent(7, "Додано: ");
        // The badge counts every attached row, primary or not.
        builder.AddContent(8, CompanyKveds.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n\r\n    \r\n    ");

        // Search with autocomplete
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "position-relative mb-3");
        builder.AddMarkupContent(12, "<label class=\"form-label fw-medium small mb-1\">Пошук КВЕД за кодом або назвою:</label>\r\n        ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "input-group");
        builder.AddMarkupContent(15, "<span class=\"input-group-text\"><i class=\"bi bi-search\"></i></span>\r\n            ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "class", "form-control");
        builder.AddAttribute(19, "placeholder", "Введіть код або назву (наприклад: 62.01 або Комп'ютерне)...");
        // The value is formatted from SearchText on every render, so a programmatic reset to an
        // empty string also empties the box.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(SearchText));
        // The binder is attached to oninput rather than onchange, so SearchText (and with it the
        // filtering) updates on every keystroke instead of when the input loses focus.
        // SetUpdatesAttributeName tells the renderer that this event changes "value", which keeps
        // the DOM value and the rendered value in step.
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => SearchText = value, SearchText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // The clear button appears only while the box holds non-whitespace text.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn-secondary d-flex align-items-center px-3");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearKvedSearch));
            builder.AddAttribute(26, "title", "Очистити пошук");
            builder.AddMarkupContent(27, "<i class=\"bi bi-x-lg\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Both conditions must hold. Because FilterKveds empties the list for queries shorter than
        // two characters, typing "6" shows no menu and "62" can.
        if (filteredKveds.Any() && !string.IsNullOrWhiteSpace(SearchText))
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "autocomplete-menu mt-1");
            builder.AddAttribute(30, "style", "max-height: 250px;");
            foreach (var kved in filteredKveds)
            {
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "class", "autocomplete-item align-items-center");
                // The handler is bound to mousedown, and preventDefault on that event keeps the
                // button from taking focus away from the input. Each foreach iteration has its own
                // kved variable, so every button adds its own item.
                builder.AddAttribute(34, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectKved(kved)));
                builder.AddEventPreventDefaultAttribute(35, "onmousedown", true);
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "badge-custom-pill font-monospace flex-shrink-0 me-2");
                builder.AddContent(38, kved.Code);
                builder.CloseElement();
                builder.AddMarkupContent(39, "\r\n                        ");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "fw-medium text-truncate text-start flex-grow-1");
                builder.AddAttribute(42, "style", "color: var(--text-main);");
                builder.AddContent(43, kved.Name);
                builder.CloseElement();
                builder.AddMarkupContent(44, "\r\n                        <i class=\"bi bi-plus-lg text-primary ms-2\"></i>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // List of added codes
        if (!CompanyKveds.Any())
        {
            builder.AddMarkupContent(45, "<div class=\"card p-5 text-center d-flex flex-column align-items-center justify-content-center\"><i class=\"bi bi-tags empty-state-icon mb-3\"></i>\r\n            <h5 class=\"fw-semibold mb-1\" style=\"color: var(--text-main);\">Немає доданих КВЕДів</h5>\r\n            <p class=\"page-subtitle mb-0\">Скористайтеся рядком пошуку вище, щоб додати види діяльності.</p></div>");
        }
        else
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "page-table-card");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "table-scroll-area");
            builder.OpenElement(50, "table");
            builder.AddAttribute(51, "class", "custom-table");
            builder.AddAttribute(52, "style", "min-width: 100%;");
            builder.AddMarkupContent(53, "<thead><tr><th style=\"width: 100px;\">Код</th>\r\n                            <th>Назва виду діяльності</th>\r\n                            <th style=\"width: 150px;\" class=\"text-center\">Статус</th>\r\n                            <th style=\"width: 70px;\" class=\"text-end pe-3\">Дія</th></tr></thead>\r\n                    ");
            builder.OpenElement(54, "tbody");
            foreach (var ck in CompanyKveds)
            {
                // The attached Kved object is preferred, with a lookup by KvedId in AllKveds as
                // the fallback. If both fail, kved is null: the code cell stays empty and the name
                // cell shows the generic fallback label.
                var kved = ck.Kved ?? AllKveds.FirstOrDefault(k => k.Id == ck.KvedId);

                builder.OpenElement(55, "tr");
                builder.OpenElement(56, "td");
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "tax-id-code text-primary fs-6");
                builder.AddContent(59, kved?.Code);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(60, "\r\n                                ");

                builder.OpenElement(61, "td");
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "fw-medium");
                builder.AddAttribute(64, "style", "color: var(--text-main); line-height: 1.35;");
                builder.AddAttribute(65, "title", kved?.Name);
                builder.AddContent(66, kved?.Name ?? "Вид діяльності");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                                ");

                builder.OpenElement(68, "td");
                builder.AddAttribute(69, "class", "text-center");
                // The primary row shows a static badge. Every other row gets a button that only
                // opens the confirmation dialog, so no row changes until the user confirms.
                if (ck.IsPrimary)
                {
                    builder.AddMarkupContent(70, "<span class=\"badge-custom-vat vat-yes\"><i class=\"bi bi-check-circle-fill me-1\"></i> Основний\r\n                                        </span>");
                }
                else
                {
                    builder.OpenElement(71, "button");
                    builder.AddAttribute(72, "type", "button");
                    builder.AddAttribute(73, "class", "btn-make-primary");
                    builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestSetPrimary(ck)));
                    builder.AddAttribute(75, "title", "Зробити основним КВЕД");
                    builder.AddMarkupContent(76, "<i class=\"bi bi-star\"></i>\r\n                                            ");
                    builder.AddMarkupContent(77, "<span>Зробити осн.</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n                                ");

                builder.OpenElement(79, "td");
                builder.AddAttribute(80, "class", "text-end pe-3");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "actions-group");
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "type", "button");
                builder.AddAttribute(85, "class", "btn-action delete");
                // Delete only records the row; ConfirmDelete removes it later.
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestDeleteKved(ck)));
                builder.AddAttribute(87, "title", "Видалити КВЕД");
                builder.AddMarkupContent(88, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n\r\n\r\n");

        // Confirmation of the primary code change
        builder.OpenComponent<AppModal>(90);
        // Visibility depends only on this field, so clearing it anywhere closes the dialog on the
        // next render.
        builder.AddComponentParameter(91, "IsOpen", kvedToSetPrimary != null);
        builder.AddComponentParameter(92, "Title", "Зміна основного КВЕД");
        builder.AddComponentParameter(93, "Icon", "bi-star-fill");
        builder.AddComponentParameter(94, "IconColorClass", "text-primary");
        builder.AddComponentParameter(95, "MaxWidth", "440px");
        // Closing the modal only discards the pending row; IsPrimary flags are left as they were.
        builder.AddComponentParameter(96, "OnClose", EventCallback.Factory.Create(this, () => kvedToSetPrimary = null));
        builder.AddAttribute(97, "ChildContent", (RenderFragment)(content =>
        {
            // The guard makes the body render nothing when no row is pending, so kvedToSetPrimary
            // is never dereferenced while it is null.
            if (kvedToSetPrimary != null)
            {
                // The code and name are resolved the same way as in the table: attached object
                // first, then a lookup by id.
                var kved = kvedToSetPrimary.Kved ?? AllKveds.FirstOrDefault(k => k.Id == kvedToSetPrimary.KvedId);

                content.AddMarkupContent(98, "<p class=\"small text-secondary mb-2\">Встановити цей вид діяльності як <strong>основний</strong> для підприємства?</p>");
                content.OpenElement(99, "div");
                content.AddAttribute(100, "class", "p-2 rounded-3 border text-start d-flex align-items-center gap-2");
                content.AddAttribute(101, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
                content.OpenElement(102, "span");
                content.AddAttribute(103, "class", "badge-custom-pill font-monospace flex-shrink-0");
                content.AddContent(104, kved?.Code);
                content.CloseElement();
                content.AddMarkupContent(105, "\r\n                ");
                content.OpenElement(106, "span");
                content.AddAttribute(107, "class", "fw-medium small text-truncate");
                content.AddAttribute(108, "style", "color: var(--text-main);");
                content.AddContent(109, kved?.Name);
                content.CloseElement();
                content.CloseElement();
            }
        }));
        builder.AddAttribute(110, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(111, "button");
            footer.AddAttribute(112, "type", "button");
            footer.AddAttribute(113, "class", "btn btn-sm btn-secondary px-3");
            footer.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => kvedToSetPrimary = null));
            footer.AddMarkupContent(115, "\r\n            Скасувати\r\n        ");
            footer.CloseElement();
            footer.AddMarkupContent(116, "\r\n        ");
            footer.OpenElement(117, "button");
            footer.AddAttribute(118, "type", "button");
            footer.AddAttribute(119, "class", "btn btn-sm btn-primary px-3 d-flex align-items-center gap-1");
            // Confirm applies the change through ConfirmSetPrimary, which also closes the dialog.
            footer.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSetPrimary));
            footer.AddMarkupContent(121, "<i class=\"bi bi-check2\"></i>\r\n            ");
            footer.AddMarkupContent(122, "<span>Встановити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(123, "\r\n\r\n\r\n");

        // Confirmation of the code removal
        builder.OpenComponent<AppModal>(124);
        builder.AddComponentParameter(125, "IsOpen", kvedToDelete != null);
        builder.AddComponentParameter(126, "Title", "Видалення КВЕД");
        builder.AddComponentParameter(127, "Icon", "bi-exclamation-triangle-fill");
        builder.AddComponentParameter(128, "IconColorClass", "text-danger");
        builder.AddComponentParameter(129, "MaxWidth", "440px");
        // Closing the modal and pressing Cancel both go through CancelDelete, so they have the
        // same effect.
        builder.AddComponentParameter(130, "OnClose", EventCallback.Factory.Create(this, CancelDelete));
        builder.AddAttribute(131, "ChildContent", (RenderFragment)(content =>
        {
            if (kvedToDelete != null)
            {
                var kved = kvedToDelete.Kved ?? AllKveds.FirstOrDefault(k => k.Id == kvedToDelete.KvedId);

                content.AddMarkupContent(132, "<p class=\"small text-secondary mb-2\">Ви дійсно бажаєте видалити вид діяльності?</p>");
                content.OpenElement(133, "div");
                content.AddAttribute(134, "class", "p-2 rounded-3 border text-start d-flex align-items-center gap-2 mb-2");
                content.AddAttribute(135, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
                content.OpenElement(136, "span");
                content.AddAttribute(137, "class", "badge-custom-pill font-monospace flex-shrink-0");
                content.AddContent(138, kved?.Code);
                content.CloseElement();
                content.AddMarkupContent(139, "\r\n                ");
                content.OpenElement(140, "span");
                content.AddAttribute(141, "class", "fw-medium small text-truncate");
                content.AddAttribute(142, "style", "color: var(--text-main);");
                content.AddContent(143, kved?.Name);
                content.CloseElement();
                content.CloseElement();

                // The warning matches ConfirmDelete, which passes primary status to the first
                // remaining row. With 3 rows and the primary one pending, the warning shows. With
                // a single row, nothing can inherit the status, so no warning appears.
                if (kvedToDelete.IsPrimary && CompanyKveds.Count > 1)
                {
                    content.AddMarkupContent(144, "<div class=\"p-2 rounded-3 text-start small mt-2 d-flex align-items-center gap-2\" style=\"background-color: var(--warning-subtle); color: var(--warning); border: 1px solid rgba(253, 214, 99, 0.3);\"><i class=\"bi bi-exclamation-circle-fill flex-shrink-0\"></i>\r\n                    <span>Це <strong>основний</strong> КВЕД. Після видалення статус перейде до наступного.</span></div>");
                }
            }
        }));
        builder.AddAttribute(145, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(146, "button");
            footer.AddAttribute(147, "type", "button");
            footer.AddAttribute(148, "class", "btn btn-sm btn-secondary px-3");
            footer.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            footer.AddMarkupContent(150, "\r\n            Скасувати\r\n        ");
            footer.CloseElement();
            footer.AddMarkupContent(151, "\r\n        ");
            footer.OpenElement(152, "button");
            footer.AddAttribute(153, "type", "button");
            footer.AddAttribute(154, "class", "btn btn-sm btn-danger px-3 d-flex align-items-center gap-1");
            footer.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            footer.AddMarkupContent(156, "<i class=\"bi bi-trash\"></i>\r\n            ");
            footer.AddMarkupContent(157, "<span>Видалити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Rebuilds filteredKveds from AllKveds for a trimmed query. A blank query or one shorter than
    /// 2 characters empties the list. Both sides are lowercased and dots are removed from the query
    /// and from codes, so "6201", "62.01" and "62.0" (normalised to "620") all match code "62.01".
    /// Codes already attached, compared by KvedId, are left out, and only the first 25 matches in
    /// AllKveds order are kept.
    /// </summary>
    private void FilterKveds(string query)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
        {
            filteredKveds.Clear();
            return;
        }

        // Dots are removed from the query before it is also compared with names, so a query like
        // "Ком." matches names by "ком". Names keep their own dots.
        var q = query.Trim().ToLower().Replace(".", "");

        filteredKveds = AllKveds
            .Where(k =>
            {
                // Null entries are skipped, and a null Code or Name counts as an empty string, so
                // such entries can only match through the other field.
                if (k == null) return false;
                var code = (k.Code ?? "").ToLower().Replace(".", "");
                var name = (k.Name ?? "").ToLower();
                return (code.Contains(q) || name.Contains(q)) &&
                       !CompanyKveds.Any(ck => ck.KvedId == k.Id);
            })
            .Take(25)
            .ToList();
    }

    /// <summary>
    /// Appends the chosen classifier entry as a new row. The first row added to an empty list
    /// becomes primary, and later rows do not. Duplicates do not come through here, because
    /// FilterKveds leaves already attached ids out of the suggestions that call this method.
    /// </summary>
    private void SelectKved(Kved kved)
    {
        bool isPrimary = !CompanyKveds.Any();
        var ck = new CompanyKved
        {
            KvedId = kved.Id,
            Kved = kved,
            IsPrimary = isPrimary
        };
        
        CompanyKveds.Add(ck);
        // Resetting the search closes the menu and hides the code that was just added from any
        // later search results.
        ClearKvedSearch();
    }

    /// <summary>
    /// Only records the target; the flags change in ConfirmSetPrimary.
    /// </summary>
    private void RequestSetPrimary(CompanyKved ck)
    {
        kvedToSetPrimary = ck;
    }

    /// <summary>
    /// Sets IsPrimary to true on the pending row and false on every other row in CompanyKveds, so
    /// afterwards no more than one row in the list is primary. It then clears the pending field,
    /// which closes the dialog.
    /// </summary>
    private void ConfirmSetPrimary()
    {
        if (kvedToSetPrimary != null)
        {
            foreach (var item in CompanyKveds)
            {
                // Casting to object forces a reference comparison, so only the exact instance the
                // user clicked is matched, even if CompanyKved defines its own ==.
                item.IsPrimary = ((object)item == kvedToSetPrimary);
            }
            kvedToSetPrimary = null;
        }
    }

    private void RequestDeleteKved(CompanyKved ck)
    {
        kvedToDelete = ck;
    }

    private void CancelDelete()
    {
        kvedToDelete = null;
    }

    /// <summary>
    /// Removes the pending row and keeps one primary while rows remain. If the removed row was
    /// primary, the first remaining row takes over. For example, deleting A from [A(primary), B, C]
    /// makes B primary. Deleting a non-primary row leaves the flags unchanged.
    /// </summary>
    private void ConfirmDelete()
    {
        if (kvedToDelete != null)
        {
            // The flag is read before Remove, because the row is no longer in the list afterwards.
            bool wasPrimary = kvedToDelete.IsPrimary;
            CompanyKveds.Remove(kvedToDelete);

            if (wasPrimary && CompanyKveds.Any())
            {
                CompanyKveds[0].IsPrimary = true;
            }
            
            kvedToDelete = null;
        }
    }

    /// <summary>
    /// Used by the clear button and after a selection. Assigning SearchText goes through the
    /// setter, which refilters an empty query and so already empties the suggestions; the explicit
    /// Clear leaves the same result.
    /// </summary>
    private void ClearKvedSearch()
    {
        SearchText = "";
        filteredKveds.Clear();
    }
}

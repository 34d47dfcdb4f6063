/*
 * Renders a modal for managing rules that map either a keyword or a counterparty to one of the
 * supplied Categories, plus a second modal that confirms deleting a rule. The form input lives in
 * private fields: event handlers change those fields, and BuildRenderTree reads them on each
 * render. Rules are neither stored nor removed here. AddRule and ConfirmDelete only validate, then
 * pass a new CategoryRule or a rule Id to the parent's callbacks, and the grid shows whatever
 * Rules list the parent supplies. Counterparties for the search menu are fetched from
 * CounterpartyService once parameters arrive while the modal is open, and are then filtered in
 * memory.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Common;
using ElbeDor.Helpers;
using ElbeDor.Services;
using Syncfusion.Blazor.Grids;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System;

namespace ElbeDor.Components.Features.BankStatements;

/// <summary>
/// The UI is built with RenderTreeBuilder in BuildRenderTree below. The parent owns the open flag
/// and the rule list, and this class keeps only the unsaved form input and the pending deletion.
/// </summary>
public class BankRulesModal : ComponentBase
{
    // ------------------------------------------------------------------------------------------------
    // 1. ПАРАМЕТРИ (Дані з батьківської сторінки)
    // ------------------------------------------------------------------------------------------------
    [Parameter] public bool IsOpen { get; set; }
    /// <summary>
    /// Read but never modified here. It feeds the duplicate checks in AddRule and is the grid's
    /// data source; an empty list shows the empty-state block instead of the grid.
    /// </summary>
    [Parameter] public List<CategoryRule> Rules { get; set; } = new();
    /// <summary>
    /// Supplies the options of the category select; each option's value is the category Id, which
    /// the select binds into selectedCategoryId.
    /// </summary>
    [Parameter] public List<CashFlowCategory> Categories { get; set; } = new();
    /// <summary>
    /// Raised by Close after the form fields are reset, both from the modal's own OnClose and from
    /// the footer button.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Receives a built but not yet saved CategoryRule; only AddRule invokes it, and only after
    /// validation and the duplicate check pass.
    /// </summary>
    [Parameter] public EventCallback<CategoryRule> OnRuleAdded { get; set; }
    /// <summary>
    /// Receives the Id of the rule confirmed in the delete dialog.
    /// </summary>
    [Parameter] public EventCallback<int> OnRuleDeleted { get; set; }

    [Inject] private ToastService Toast { get; set; }
    [Inject] private CounterpartyService CounterpartyService { get; set; }

    // ------------------------------------------------------------------------------------------------
    // 2. СТАН КОМПОНЕНТА
    // ------------------------------------------------------------------------------------------------
    private CategoryRuleType newRuleType = CategoryRuleType.ByKeyword;
    /// <summary>
    /// Updated on every keystroke through the oninput binder, so Enter in HandleKeyDown sees the
    /// text typed so far.
    /// </summary>
    private string newKeyword = "";
    
    // Для контрагента
    private int selectedCpId = 0;
    /// <summary>
    /// Raw text of the search box. It is cleared whenever a counterparty is picked or cleared, a
    /// counterparty rule is added, or the modal is closed.
    /// </summary>
    private string cpSearchQuery = "";
    /// <summary>
    /// Cache of all counterparties, filled in OnParametersSetAsync and kept across Close, so
    /// reopening the modal does not fetch again unless the list is still empty.
    /// </summary>
    private List<Counterparty> counterpartiesList = new();
    /// <summary>
    /// Decides whether the suggestion menu is rendered under the search box. Input, focus and
    /// clearing a selection set it; selection and the delayed blur handler clear it.
    /// </summary>
    private bool isCpDropdownOpen = false;

    // Обрана стаття класифікації
    private int selectedCategoryId = 0;

    // Видалення правила
    private bool showDeleteConfirm = false;
    /// <summary>
    /// The rule shown in the confirmation dialog; the dialog opens only while this is non-null and
    /// showDeleteConfirm is true.
    /// </summary>
    private CategoryRule? ruleToDelete;

    /// <summary>
    /// Looked up in the cache on each access, so it is null while the cache is empty, or when
    /// selectedCpId is 0 and no counterparty has Id 0.
    /// </summary>
    private Counterparty? SelectedCounterparty => counterpartiesList.FirstOrDefault(c => c.Id == selectedCpId);

    /// <summary>
    /// Runs on every parameter update, but fetches only while IsOpen is true and the cache is
    /// empty. If the service returns null or an empty list, the cache stays empty and the fetch
    /// repeats at the next parameter update while open.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (IsOpen && !counterpartiesList.Any())
        {
            var cps = await CounterpartyService.GetAllAsync(false);
            // A null result becomes an empty list, so the Any and FirstOrDefault calls elsewhere
            // never see null.
            counterpartiesList = cps ?? new List<Counterparty>();
        }
    }

    /// <summary>
    /// Returns at most eight counterparties. A blank query gives the first eight cached ones.
    /// Otherwise the trimmed, lower-cased query is matched as a substring of the lower-cased name
    /// or of the tax id. Example: input " Бета " becomes "бета" and matches a name containing
    /// "БЕТА"; input "345" matches tax id "12345678". The tax id itself is not lower-cased before
    /// matching.
    /// </summary>
    private IEnumerable<Counterparty> GetFilteredCounterparties()
    {
        if (string.IsNullOrWhiteSpace(cpSearchQuery))
            return counterpartiesList.Take(8);

        var q = cpSearchQuery.Trim().ToLowerInvariant();
        return counterpartiesList
            .Where(c =>
                (c.Name != null && c.Name.ToLowerInvariant().Contains(q)) ||
                (!string.IsNullOrEmpty(c.TaxId) && c.TaxId.Contains(q)))
            .Take(8);
    }

    /// <summary>
    /// Handles the search box's oninput. Reopening the menu here means typing after a delayed close
    /// shows suggestions again.
    /// </summary>
    private void OnCpSearchInput(ChangeEventArgs e)
    {
        cpSearchQuery = e.Value?.ToString() ?? "";
        isCpDropdownOpen = true;
    }

    /// <summary>
    /// Runs on blur. The 200 ms wait keeps the menu rendered briefly after focus leaves the input.
    /// Because it is wired through EventCallback, the component re-renders once the delay ends and
    /// the menu disappears.
    /// </summary>
    private async Task CloseCpDropdownDelayed()
    {
        await Task.Delay(200);
        isCpDropdownOpen = false;
    }

    /// <summary>
    /// Stores only the Id; the name shown afterwards comes from SelectedCounterparty. Clearing the
    /// query and closing the menu switch the render to the chosen-counterparty block.
    /// </summary>
    private void SelectCounterparty(Counterparty cp)
    {
        selectedCpId = cp.Id;
        cpSearchQuery = "";
        isCpDropdownOpen = false;
    }

    /// <summary>
    /// Returns to the search state and opens the menu at once, so the first eight counterparties
    /// are listed without typing.
    /// </summary>
    private void ClearSelectedCounterparty()
    {
        selectedCpId = 0;
        cpSearchQuery = "";
        isCpDropdownOpen = true;
    }

    /// <summary>
    /// Validates in a fixed order: category first, then the input of the active rule type, then
    /// duplicates. The first failure shows a warning toast and returns without calling the parent.
    /// On success the fields of that type and the category are reset, while newRuleType keeps its
    /// value, so several rules of one kind can be entered in a row.
    /// </summary>
    private async Task AddRule()
    {
        // Id 0 is the placeholder option of the select, so this also catches the case where
        // nothing was chosen.
        if (selectedCategoryId <= 0)
        {
            Toast.ShowWarning("Оберіть статтю, яка буде призначатись.", "Увага");
            return;
        }

        if (newRuleType == CategoryRuleType.ByKeyword)
        {
            // Trimmed before both the duplicate check and the new rule, so leading or trailing
            // spaces never reach Keyword.
            var cleanKeyword = newKeyword?.Trim();
            if (string.IsNullOrWhiteSpace(cleanKeyword))
            {
                Toast.ShowWarning("Вкажіть ключове слово для правила.", "Увага");
                return;
            }

            // Перевірка дублікатів за ключовим словом
            var exists = Rules.Any(r => r.RuleType == CategoryRuleType.ByKeyword && 
                                        r.Keyword.Equals(cleanKeyword, StringComparison.OrdinalIgnoreCase));
            // Case is ignored. With an existing keyword rule "Оренда", typing " оренда " trims to
            // "оренда" and is rejected. Counterparty rules are skipped in this check.
            if (exists)
            {
                Toast.ShowWarning($"Правило для слова «{cleanKeyword}» вже існує в списку.", "Увага");
                return;
            }

            // Rules is not updated by this component, so the new rule counts as a duplicate only
            // once the parent passes back a list containing it. The keyword is cleared only after
            // the callback completes; if the callback throws, the input keeps its text.
            await OnRuleAdded.InvokeAsync(new CategoryRule
            {
                RuleType = CategoryRuleType.ByKeyword,
                Keyword = cleanKeyword,
                CategoryId = selectedCategoryId
            });
            newKeyword = "";
        }
        else
        {
            if (selectedCpId <= 0)
            {
                Toast.ShowWarning("Оберіть контрагента зі списку.", "Увага");
                return;
            }

            // selectedCpId can hold an Id that is not in the cache; in that case the method
            // returns with no toast.
            var cp = counterpartiesList.FirstOrDefault(c => c.Id == selectedCpId);
            if (cp == null) return;

            // Перевірка дублікатів контрагента
            var exists = Rules.Any(r => r.RuleType == CategoryRuleType.ByCounterparty &&
                                        (r.CounterpartyId == cp.Id || (!string.IsNullOrEmpty(cp.TaxId) && r.CounterpartyTaxId == cp.TaxId)));
            // A rule is a duplicate when it has the same counterparty Id, or the same stored tax
            // id if the chosen counterparty has one. Example: a rule stored for Id 5 with tax id
            // "12345678" also blocks a counterparty with Id 9 and that tax id. A counterparty
            // without a tax id is matched by Id alone.
            if (exists)
            {
                Toast.ShowWarning($"Правило для контрагента «{cp.Name}» вже існує.", "Увага");
                return;
            }

            // Name and tax id are copied into the rule alongside the Id; the grid and the delete
            // dialog fall back to them when the Counterparty navigation is not filled.
            await OnRuleAdded.InvokeAsync(new CategoryRule
            {
                RuleType = CategoryRuleType.ByCounterparty,
                CounterpartyId = cp.Id,
                CounterpartyTaxId = cp.TaxId,
                CounterpartyName = cp.Name,
                CategoryId = selectedCategoryId
            });

            // Clearing the Id switches the form back to the search box for the next rule.
            selectedCpId = 0;
            cpSearchQuery = "";
        }

        // Скидаємо вибір категорії
        selectedCategoryId = 0;
    }

    /// <summary>
    /// Attached only to the keyword input, so Enter submits keyword rules; other keys do nothing
    /// here.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await AddRule();
        }
    }

    /// <summary>
    /// Only opens the dialog; nothing is deleted until ConfirmDelete.
    /// </summary>
    private void AskDeleteRule(CategoryRule rule)
    {
        ruleToDelete = rule;
        showDeleteConfirm = true;
    }

    /// <summary>
    /// Used by the dialog's Cancel button and by its OnClose, so dismissing the dialog either way
    /// drops the pending rule.
    /// </summary>
    private void CancelDelete()
    {
        ruleToDelete = null;
        showDeleteConfirm = false;
    }

    /// <summary>
    /// Copies the Id and closes the dialog before awaiting the parent, so the dialog is gone while
    /// the deletion runs, and a repeated call finds ruleToDelete null and does nothing.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (ruleToDelete != null)
        {
            var id = ruleToDelete.Id;
            ruleToDelete = null;
            showDeleteConfirm = false;
            await OnRuleDeleted.InvokeAsync(id);
        }
    }

    /// <summary>
    /// Resets the keyword, counterparty, query and category, hides the delete dialog, then notifies
    /// the parent, which owns IsOpen. The rule type, ruleToDelete and the counterparty cache are
    /// left as they are, so the modal reopens on the last chosen rule type.
    /// </summary>
    private async Task Close()
    {
        // Скидання форми при закритті
        newKeyword = "";
        selectedCpId = 0;
        cpSearchQuery = "";
        selectedCategoryId = 0;
        showDeleteConfirm = false;

        await OnClose.InvokeAsync();
    }

    // ------------------------------------------------------------------------------------------------
    // 3. РОЗМІТКА
    // ------------------------------------------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Основне вікно з правилами
        builder.OpenComponent<AppModal>(0);
        // The integers passed to each builder call are sequence numbers that Blazor's diff uses to
        // match nodes between renders. Each call site keeps its own fixed number, reused on every
        // loop iteration. New calls need fresh literal numbers, not values computed at run time.
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Правила авто-розпізнавання статей");
        builder.AddComponentParameter(3, "Icon", "bi-magic");
        builder.AddComponentParameter(4, "IconColorClass", "text-warning");
        builder.AddComponentParameter(5, "MaxWidth", "820px");
        // Whatever the modal raises as OnClose runs Close, so closing it by its own means also
        // resets the form.
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, new Func<Task>(Close)));
        // ChildContent holds the rule form followed by the rules table; both are rebuilt on every
        // render from the current fields.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            // Форма створення правила
            content.OpenElement(8, "div");
            content.AddAttribute(9, "class", "p-3 mb-3 rounded-3 border flex-shrink-0");
            content.AddAttribute(10, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "d-flex align-items-center justify-content-between mb-2.5 flex-wrap gap-2");
            content.AddMarkupContent(13, "<span class=\"text-secondary small fw-bold text-uppercase font-monospace\" style=\"font-size: 0.72rem; letter-spacing: 0.4px;\">Створити правило за:</span> ");

            content.OpenElement(14, "div");
            content.AddAttribute(15, "class", "segmented-control");

            content.OpenElement(16, "button");
            content.AddAttribute(17, "type", "button");
            // The two segment buttons set newRuleType directly; the active class marks the current
            // type, and the branch below swaps the input that is shown. Switching type keeps the
            // typed keyword and the chosen counterparty, since neither is cleared here.
            content.AddAttribute(18, "class", "segment-btn " + (newRuleType == CategoryRuleType.ByKeyword ? "active" : ""));
            content.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => newRuleType = CategoryRuleType.ByKeyword));
            content.AddMarkupContent(20, "<i class=\"bi bi-key me-1\"></i> ");
            content.AddMarkupContent(21, "<span>Ключовим словом</span>");
            content.CloseElement();
            content.AddMarkupContent(22, " ");

            content.OpenElement(23, "button");
            content.AddAttribute(24, "type", "button");
            content.AddAttribute(25, "class", "segment-btn " + (newRuleType == CategoryRuleType.ByCounterparty ? "active" : ""));
            content.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => newRuleType = CategoryRuleType.ByCounterparty));
            content.AddMarkupContent(27, "<i class=\"bi bi-person-badge me-1\"></i> ");
            content.AddMarkupContent(28, "<span>Контрагентом</span>");
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(29, " ");

            content.OpenElement(30, "div");
            content.AddAttribute(31, "class", "d-flex flex-column flex-md-row align-items-md-end gap-2 w-100");

            // Keyword mode renders one text input. Counterparty mode renders either the chosen
            // counterparty or the search box with its menu.
            if (newRuleType == CategoryRuleType.ByKeyword)
            {
                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "flex-grow-1");
                content.AddAttribute(34, "style", "min-width: 200px;");
                content.AddMarkupContent(35, "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-key text-muted\"></i> <span>Слово у призначенні:</span></label> ");
                content.OpenElement(36, "input");
                content.AddAttribute(37, "class", "form-control font-monospace");
                content.AddAttribute(38, "style", "height: 38px;");
                content.AddAttribute(39, "placeholder", "напр. оренда, комісія, єсв");
                // onkeydown goes to HandleKeyDown, while the oninput binder just below keeps
                // newKeyword current.
                content.AddAttribute(40, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, new Func<KeyboardEventArgs, Task>(HandleKeyDown)));
                content.AddAttribute(41, "value", BindConverter.FormatValue(newKeyword));
                content.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => newKeyword = value, newKeyword));
                // Together with FormatValue and CreateBinder, this forms a two-way binding updated
                // on input rather than on change. SetUpdatesAttributeName tells the renderer that
                // the browser changes the value attribute.
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
            }
            else
            {
                content.OpenElement(43, "div");
                content.AddAttribute(44, "class", "flex-grow-1 position-relative");
                content.AddAttribute(45, "style", "min-width: 240px;");
                content.AddMarkupContent(46, "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-person-lines-fill text-muted\"></i> <span>Контрагент:</span></label>");

                // The Id check keeps a counterparty with Id 0 from showing as selected; if the Id
                // is not in the cache, the search box is shown instead.
                if (SelectedCounterparty != null && selectedCpId > 0)
                {
                    // Обраний контрагент
                    content.OpenElement(47, "div");
                    content.AddAttribute(48, "class", "p-1.5 px-2.5 rounded-2 border d-flex align-items-center justify-content-between gap-2");
                    content.AddAttribute(49, "style", "height: 38px; background-color: var(--card-bg); border-color: var(--card-border) !important;");
                    content.OpenElement(50, "span");
                    content.AddAttribute(51, "class", "fw-semibold text-main small text-truncate");
                    content.AddContent(52, SelectedCounterparty.Name);
                    content.CloseElement();
                    content.AddMarkupContent(53, " ");
                    content.OpenElement(54, "button");
                    content.AddAttribute(55, "type", "button");
                    content.AddAttribute(56, "class", "btn btn-secondary btn-sm p-1 d-inline-flex align-items-center");
                    content.AddAttribute(57, "style", "width: 22px; height: 22px;");
                    // The clear button returns to the search state through
                    // ClearSelectedCounterparty.
                    content.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ClearSelectedCounterparty)));
                    content.AddAttribute(59, "title", "Змінити");
                    content.AddMarkupContent(60, "<i class=\"bi bi-x-lg\" style=\"font-size: 0.65rem;\"></i>");
                    content.CloseElement();
                    content.CloseElement();
                }
                else
                {
                    // Пошук контрагента
                    content.OpenElement(61, "div");
                    content.AddAttribute(62, "class", "input-group");
                    content.OpenElement(63, "input");
                    content.AddAttribute(64, "type", "text");
                    content.AddAttribute(65, "class", "form-control");
                    content.AddAttribute(66, "style", "height: 38px;");
                    content.AddAttribute(67, "placeholder", "Пошук за назвою або ЄДРПОУ...");
                    // The value is set one way only; OnCpSearchInput both stores the text and
                    // opens the menu.
                    content.AddAttribute(68, "value", cpSearchQuery);
                    content.AddAttribute(69, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, new Action<ChangeEventArgs>(OnCpSearchInput)));
                    content.AddAttribute(70, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => isCpDropdownOpen = true));
                    // Blur closes the menu through CloseCpDropdownDelayed, after its 200 ms delay.
                    content.AddAttribute(71, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, new Func<Task>(CloseCpDropdownDelayed)));
                    content.CloseElement();
                    content.CloseElement();

                    if (isCpDropdownOpen)
                    {
                        // Materialised once per render, so the Any check and the loop do not run
                        // the filter twice.
                        var filtered = GetFilteredCounterparties().ToList();

                        content.OpenElement(72, "div");
                        content.AddAttribute(73, "class", "autocomplete-menu shadow-lg p-1");
                        content.AddAttribute(74, "style", "position: absolute; top: calc(100% + 4px); left: 0; width: 100%; min-width: 280px; max-height: 220px; z-index: 1060; border-radius: 8px;");

                        if (filtered.Any())
                        {
                            foreach (var cp in filtered)
                            {
                                content.OpenElement(75, "button");
                                content.AddAttribute(76, "type", "button");
                                content.AddAttribute(77, "class", "autocomplete-item align-items-center justify-content-between py-1.5 px-2 text-start w-100 rounded-2");
                                // Preventing the default mousedown keeps focus in the search
                                // input, so the blur handler does not close the menu before the
                                // click reaches SelectCounterparty.
                                content.AddEventPreventDefaultAttribute(78, "onmousedown", true);
                                // Each foreach iteration has its own cp variable, so every button
                                // selects its own counterparty.
                                content.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCounterparty(cp)));
                                content.OpenElement(80, "span");
                                content.AddAttribute(81, "class", "fw-semibold text-main text-truncate me-2 small");
                                content.AddContent(82, cp.Name);
                                content.CloseElement();
                                if (!string.IsNullOrEmpty(cp.TaxId))
                                {
                                    content.OpenElement(83, "span");
                                    content.AddAttribute(84, "class", "tax-id-code text-muted small font-monospace flex-shrink-0");
                                    content.AddContent(85, cp.TaxId);
                                    content.CloseElement();
                                }
                                content.CloseElement();
                            }
                        }
                        else
                        {
                            // Shown both when the cache is empty and when nothing matches the
                            // query.
                            content.AddMarkupContent(86, "<div class=\"p-2 text-center text-muted small\" style=\"font-size: 0.78rem;\">Контрагентів не знайдено</div>");
                        }

                        content.CloseElement();
                    }
                }

                content.CloseElement();
            }

            // Вибір статті
            content.OpenElement(87, "div");
            content.AddAttribute(88, "class", "flex-grow-1");
            content.AddAttribute(89, "style", "min-width: 220px;");
            content.AddMarkupContent(90, "<label class=\"form-label d-flex align-items-center gap-1 mb-1.5 text-secondary\" style=\"font-size: 0.74rem; text-transform: uppercase; font-weight: 600; letter-spacing: 0.4px;\"><i class=\"bi bi-tag text-muted\"></i> <span>Призначати статтю:</span></label> ");
            content.OpenElement(91, "select");
            content.AddAttribute(92, "class", "form-select");
            content.AddAttribute(93, "style", "height: 38px;");
            content.AddAttribute(94, "value", BindConverter.FormatValue(selectedCategoryId));
            // Bound on change and converted to int; the placeholder option below has value 0,
            // which AddRule rejects.
            content.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => selectedCategoryId = value, selectedCategoryId));
            content.SetUpdatesAttributeName("value");
            content.OpenElement(96, "option");
            content.AddAttribute(97, "value", "0");
            content.AddMarkupContent(98, "-- Оберіть статтю --");
            content.CloseElement();
            foreach (var category in Categories)
            {
                content.OpenElement(99, "option");
                content.AddAttribute(100, "value", category.Id);
                content.AddContent(101, category.Name);
                content.AddContent(102, " (");
                content.AddContent(103, category.Type.ToCategoryTypeName());
                content.AddContent(104, ")");
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(105, " ");

            content.OpenElement(106, "div");
            content.AddAttribute(107, "class", "flex-shrink-0 mt-2 mt-md-0");
            content.OpenElement(108, "button");
            content.AddAttribute(109, "type", "button");
            content.AddAttribute(110, "class", "btn btn-primary d-inline-flex align-items-center justify-content-center gap-2 px-3.5");
            content.AddAttribute(111, "style", "height: 38px; min-width: 110px;");
            // Runs the same AddRule as the Enter key; for counterparty rules this button is the
            // only way to submit.
            content.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(AddRule)));
            content.AddMarkupContent(113, "<i class=\"bi bi-plus-lg\"></i> ");
            content.AddMarkupContent(114, "<span>Додати</span>");
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(115, " ");

            // Таблиця правил
            content.OpenElement(116, "div");
            content.AddAttribute(117, "class", "page-table-card border");
            content.AddAttribute(118, "style", "height: 340px; min-height: 200px; display: flex; flex-direction: column; overflow: hidden;");

            // An empty Rules list shows an empty-state message instead of the grid.
            if (!Rules.Any())
            {
                content.AddMarkupContent(119, "<div class=\"d-flex align-items-center justify-content-center h-100 p-4\"><div class=\"page-state-container p-2 text-center\"><i class=\"bi bi-inbox empty-state-icon\" style=\"font-size: 2.2rem; color: var(--text-muted);\"></i> <div class=\"text-main fw-medium mt-2 small\">Правил авто-розпізнавання ще немає</div> <p class=\"page-subtitle small mb-0 text-secondary\">Створіть правило за ключовим словом або контрагентом у формі вище.</p></div></div>");
            }
            else
            {
                // The grid receives Rules as it is; each template below casts its context object
                // back to CategoryRule.
                content.OpenComponent<AppDataGrid<CategoryRule>>(120);
                content.AddComponentParameter(121, "DataSource", (IEnumerable<CategoryRule>)Rules);
                content.AddComponentParameter(122, "AllowSorting", true);
                content.AddAttribute(123, "ChildContent", (RenderFragment)(columns =>
                {
                    // Тип правила
                    columns.OpenComponent<GridColumn>(124);
                    // Field names the property the column is bound to; the template replaces the
                    // raw enum text with a badge.
                    columns.AddComponentParameter(125, "Field", "RuleType");
                    columns.AddComponentParameter(126, "HeaderText", "Тип");
                    columns.AddComponentParameter(127, "Width", "120px");
                    columns.AddComponentParameter(128, "TextAlign", TextAlign.Justify);
                    columns.AddAttribute(129, "Template", (RenderFragment<object>)(context => cell =>
                    {
                        // Any type other than ByCounterparty is shown as a keyword rule.
                        var isCounterparty = ((CategoryRule)context).RuleType == CategoryRuleType.ByCounterparty;
                        cell.OpenElement(130, "span");
                        cell.AddAttribute(131, "class", "badge-custom-pill " + (isCounterparty ? "badge-pill-info" : "badge-pill-primary"));
                        cell.AddAttribute(132, "style", "font-size: 0.7rem;");
                        cell.OpenElement(133, "i");
                        cell.AddAttribute(134, "class", "bi " + (isCounterparty ? "bi-person-badge" : "bi-key") + " me-1");
                        cell.CloseElement();
                        cell.AddMarkupContent(135, " ");
                        cell.AddContent(136, isCounterparty ? "Контрагент" : "Слово");
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                    columns.AddMarkupContent(137, " ");

                    // Умова спрацьовування
                    columns.OpenComponent<GridColumn>(138);
                    // This column has no Field; its content comes only from the template.
                    columns.AddComponentParameter(139, "HeaderText", "Умова спрацьовування");
                    columns.AddComponentParameter(140, "Width", "40%");
                    columns.AddComponentParameter(141, "MinWidth", "180");
                    columns.AddAttribute(142, "Template", (RenderFragment<object>)(context => cell =>
                    {
                        var rule = (CategoryRule)context;
                        if (rule.RuleType == CategoryRuleType.ByCounterparty)
                        {
                            cell.OpenElement(143, "div");
                            cell.OpenElement(144, "div");
                            cell.AddAttribute(145, "class", "fw-semibold text-main text-truncate");
                            // The name falls back from the loaded Counterparty to the name stored
                            // in the rule, then to a fixed label.
                            cell.AddContent(146, rule.Counterparty?.Name ?? rule.CounterpartyName ?? "Контрагент");
                            cell.CloseElement();
                            // Here the stored tax id is tried first, the reverse of the name's
                            // order; the code line is skipped when neither is set.
                            var taxId = rule.CounterpartyTaxId ?? rule.Counterparty?.TaxId;
                            if (!string.IsNullOrEmpty(taxId))
                            {
                                cell.OpenElement(147, "span");
                                cell.AddAttribute(148, "class", "tax-id-code text-muted small");
                                cell.AddAttribute(149, "style", "font-size: 0.72rem;");
                                cell.AddMarkupContent(150, " Код: ");
                                cell.AddContent(151, taxId);
                                cell.CloseElement();
                            }
                            cell.CloseElement();
                            // Returning here keeps the keyword badge below from also being
                            // rendered for counterparty rules.
                            return;
                        }

                        cell.OpenElement(152, "span");
                        cell.AddAttribute(153, "class", "badge-custom-pill font-monospace fw-semibold text-main");
                        cell.AddAttribute(154, "style", "font-size: 0.8rem; background-color: var(--control-bg); border: 1px solid var(--card-border);");
                        cell.AddMarkupContent(155, "<i class=\"bi bi-search me-1 text-muted\"></i>");
                        cell.AddContent(156, rule.Keyword);
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                    columns.AddMarkupContent(157, " ");

                    // Автоматична стаття
                    columns.OpenComponent<GridColumn>(158);
                    // Field points at the nested category name, while the template draws the cell
                    // itself.
                    columns.AddComponentParameter(159, "Field", "Category.Name");
                    columns.AddComponentParameter(160, "HeaderText", "Автоматична стаття");
                    columns.AddComponentParameter(161, "Width", "60%");
                    columns.AddComponentParameter(162, "MinWidth", "180");
                    columns.AddAttribute(163, "Template", (RenderFragment<object>)(context => cell =>
                    {
                        var rule = (CategoryRule)context;
                        cell.OpenElement(164, "div");
                        cell.AddAttribute(165, "class", "d-flex align-items-center gap-2");
                        cell.OpenElement(166, "span");
                        // Only Income gets the success style; every other type, and a rule without
                        // a loaded Category, gets the danger style, the latter with the fallback
                        // label.
                        cell.AddAttribute(167, "class", "badge-custom-pill " + (rule.Category?.Type == TransactionDirection.Income ? "badge-pill-success" : "badge-pill-danger"));
                        cell.AddAttribute(168, "style", "font-size: 0.68rem;");
                        cell.AddContent(169, rule.Category?.Type.ToCategoryTypeName() ?? "Операція");
                        cell.CloseElement();
                        cell.AddMarkupContent(170, " ");
                        cell.OpenElement(171, "span");
                        cell.AddAttribute(172, "class", "fw-medium text-main");
                        cell.AddAttribute(173, "style", "font-size: 0.84rem;");
                        cell.AddContent(174, rule.Category?.Name ?? "—");
                        cell.CloseElement();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                    columns.AddMarkupContent(175, " ");

                    // Дії
                    columns.OpenComponent<GridColumn>(176);
                    columns.AddComponentParameter(177, "HeaderText", "Дії");
                    columns.AddComponentParameter(178, "Width", "54px");
                    columns.AddComponentParameter(179, "MinWidth", "54px");
                    columns.AddComponentParameter(180, "TextAlign", TextAlign.Center);
                    columns.AddComponentParameter(181, "AllowSorting", false);
                    columns.AddAttribute(182, "Template", (RenderFragment<object>)(context => cell =>
                    {
                        var rule = (CategoryRule)context;
                        cell.OpenElement(183, "div");
                        cell.AddAttribute(184, "class", "actions-group justify-content-end pe-1");
                        cell.OpenElement(185, "button");
                        cell.AddAttribute(186, "type", "button");
                        cell.AddAttribute(187, "class", "btn-action delete");
                        // The rule is captured per row and handed to AskDeleteRule, which opens
                        // the confirmation dialog.
                        cell.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDeleteRule(rule)));
                        cell.AddAttribute(189, "title", "Видалити правило");
                        cell.AddMarkupContent(190, "<i class=\"bi bi-trash\"></i>");
                        cell.CloseElement();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                }));
                content.CloseComponent();
            }

            content.CloseElement();
        }));
        builder.AddAttribute(191, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(192, "button");
            footer.AddAttribute(193, "type", "button");
            footer.AddAttribute(194, "class", "btn btn-secondary px-4");
            // The footer button runs the same Close as the modal's OnClose.
            footer.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Close)));
            footer.AddMarkupContent(196, " Закрити ");
            footer.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(197, " ");

        // Підтвердження видалення
        builder.OpenComponent<AppModal>(198);
        // A second AppModal rendered after the first. It opens only when a rule is pending and the
        // flag is set; AskDeleteRule sets both together.
        builder.AddComponentParameter(199, "IsOpen", showDeleteConfirm && ruleToDelete != null);
        builder.AddComponentParameter(200, "Title", "Підтвердження видалення");
        builder.AddComponentParameter(201, "Icon", "bi-exclamation-triangle-fill");
        builder.AddComponentParameter(202, "IconColorClass", "text-danger");
        builder.AddComponentParameter(203, "MaxWidth", "450px");
        // Closing the dialog by any means runs CancelDelete.
        builder.AddComponentParameter(204, "OnClose", EventCallback.Factory.Create(this, new Action(CancelDelete)));
        builder.AddAttribute(205, "ChildContent", (RenderFragment)(content =>
        {
            // With no pending rule the body stays empty, so ruleToDelete is non-null in all the
            // lines below.
            if (ruleToDelete == null)
                return;

            content.AddMarkupContent(206, "<p class=\"mb-3 text-secondary\" style=\"font-size: 0.88rem; line-height: 1.45;\">Ви дійсно бажаєте видалити правило авто-призначення статті?</p>");
            content.OpenElement(207, "div");
            content.AddAttribute(208, "class", "p-3 rounded-3 mb-2 border");
            content.AddAttribute(209, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

            content.OpenElement(210, "div");
            content.AddAttribute(211, "class", "d-flex justify-content-between align-items-center mb-2");
            content.AddMarkupContent(212, "<span class=\"text-secondary small\">Умова правила:</span> ");
            content.OpenElement(213, "strong");
            content.AddAttribute(214, "class", "text-main small");
            // Keyword rules show their keyword; counterparty rules use the same name fallbacks as
            // the grid.
            content.AddContent(215, ruleToDelete.RuleType != CategoryRuleType.ByCounterparty
                ? ruleToDelete.Keyword
                : ruleToDelete.Counterparty?.Name ?? ruleToDelete.CounterpartyName ?? "Контрагент");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(216, " ");

            content.OpenElement(217, "div");
            content.AddAttribute(218, "class", "d-flex justify-content-between align-items-center");
            content.AddMarkupContent(219, "<span class=\"text-secondary small\">Призначена стаття:</span> ");
            content.OpenElement(220, "strong");
            content.AddAttribute(221, "class", "text-main small");
            // Shows a dash when the rule's Category is not loaded.
            content.AddContent(222, ruleToDelete.Category?.Name ?? "—");
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();
        }));
        builder.AddAttribute(223, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(224, "button");
            footer.AddAttribute(225, "type", "button");
            footer.AddAttribute(226, "class", "btn btn-secondary px-3.5");
            footer.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(CancelDelete)));
            footer.AddMarkupContent(228, " Скасувати ");
            footer.CloseElement();
            footer.AddMarkupContent(229, " ");
            footer.OpenElement(230, "button");
            footer.AddAttribute(231, "type", "button");
            footer.AddAttribute(232, "class", "btn btn-danger px-3.5 d-inline-flex align-items-center gap-1.5");
            // Only this button deletes: ConfirmDelete passes the Id to the parent.
            footer.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ConfirmDelete)));
            footer.AddMarkupContent(234, "<i class=\"bi bi-trash\"></i> ");
            footer.AddMarkupContent(235, "<span>Так, видалити</span>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}

/*
 * Hand-built Blazor settings tab where the user picks a company and enters opening balances in
 * three sub-tabs: year-to-date income and taxes, per-employee vacation days used before the start
 * date, and a month-by-month income history for one chosen employee. OnInitializedAsync loads the
 * company list, preselects the first company and calls LoadAllDataAsync. LoadAllDataAsync fills
 * the employees, the company balance and the vacation rows, plus the salary history when an
 * employee is already picked. Inputs write straight into those in-memory objects through binders,
 * and nothing is persisted until one of the three save handlers passes the edited objects to
 * OpeningBalanceService. selectedCompanyId, isLoading, activeSubTab and selectedSalaryEmployeeId
 * together decide which branch BuildRenderTree draws.
 */
using System.Globalization;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Settings;

/// <summary>
/// There is no markup file: all UI comes from the BuildRenderTree override. Every element gets a
/// fixed literal sequence number, and the diffing relies on the same source position keeping the
/// same number on every render.
/// </summary>
public class OpeningBalancesTab : ComponentBase
{
    /// <summary>
    /// Services arrive through property injection after construction; null! only silences the
    /// nullability warning until then.
    /// </summary>
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private OpeningBalanceService OpeningBalanceService { get; set; } = null!;
    [Inject] private EmployeeService EmployeeService { get; set; } = null!;
    [Inject] private CompanyService CompanyService { get; set; } = null!;

    /// <summary>
    /// Filled only in OnInitializedAsync and feeds the company select; it is not reloaded
    /// afterwards.
    /// </summary>
    private List<Company> companies = [];
    /// <summary>
    /// Employees of the selected company. The salary search, SelectedSalaryEmployee and the
    /// auto-fill all look people up here, so this list must be reloaded whenever the company
    /// changes.
    /// </summary>
    private List<Employee> employees = [];
    
    /// <summary>
    /// 0 means no company. BuildRenderTree then shows the empty state, and LoadAllDataAsync returns
    /// at once.
    /// </summary>
    private int selectedCompanyId = 0;
    /// <summary>
    /// Only "income", "vacation" and "salary" draw a panel; any other value leaves just the header
    /// and the sub-tab buttons.
    /// </summary>
    private string activeSubTab = "income";
    /// <summary>
    /// True while LoadAllDataAsync awaits the services; the spinner replaces the active panel while
    /// the header and sub-tabs stay visible.
    /// </summary>
    private bool isLoading = false;

    /// <summary>
    /// Replaced by the service result on each load. The income inputs edit this instance directly,
    /// and its TransitionDate is also the reference date passed with every salary history request.
    /// </summary>
    private CompanyOpeningBalance companyBalance = new();
    /// <summary>
    /// Rows of the vacation table, edited in place and sent back as a whole by
    /// SaveVacationBalances.
    /// </summary>
    private List<EmployeeVacationBalanceItem> vacationBalances = [];

    /// <summary>
    /// 0 means no employee is picked on the salary tab; OnCompanyChanged resets it so
    /// LoadAllDataAsync does not request history for an employee of the previous company.
    /// </summary>
    private int selectedSalaryEmployeeId = 0;
    private string empSalarySearchQuery = "";
    /// <summary>
    /// Opened on focus or typing; closed by the delayed blur handler or by picking an employee.
    /// </summary>
    private bool isEmpSalaryDropdownOpen = false;
    /// <summary>
    /// Month rows for the picked employee, as returned by the service. The table shows however many
    /// rows it holds, and the auto-fill, the totals and the save all act on this same list.
    /// </summary>
    private List<EmployeeSalaryHistory> salaryHistory = [];

    /// <summary>
    /// Null when no id is selected or when the id is not in the current employees list.
    /// </summary>
    private Employee? SelectedSalaryEmployee => employees.FirstOrDefault(e => e.Id == selectedSalaryEmployeeId);

    /// <summary>
    /// The header always renders first; then comes either the no-company state, or the sub-tabs
    /// followed by the spinner or exactly one panel. For example, company 5 selected, isLoading
    /// false and activeSubTab "vacation" give header, sub-tabs and the vacation table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column h-100 w-100 gap-3");

        RenderHeader(builder);

        if (selectedCompanyId == 0)
        {
            // The literal numbers are kept in separate ranges per branch: header 2–19, this state
            // 20, sub-tabs 21–42, spinner 43, panels from 44 upward.
            builder.AddMarkupContent(20,
                "<div class=\"page-state-container p-5\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\">" +
                "<i class=\"bi bi-buildings empty-state-icon mb-2\"></i> " +
                "<h5 class=\"empty-state-title\">Підприємство не обрано</h5> " +
                "<p class=\"empty-state-subtitle\">Оберіть підприємство у випадаючому списку вгорі для налаштування початкових залишків.</p></div>");
        }
        else
        {
            RenderSubTabs(builder);

            // While loading, no panel renders, so the inputs never show the half-replaced fields
            // while LoadAllDataAsync swaps them one after another.
            if (isLoading)
            {
                builder.AddMarkupContent(43,
                    "<div class=\"page-state-container p-5\">" +
                    "<div class=\"spinner-border text-primary mb-3\" style=\"width: 2.5rem; height: 2.5rem;\" role=\"status\"></div> " +
                    "<span class=\"text-muted fw-bold\">Завантаження залишків...</span></div>");
            }
            else if (activeSubTab == "income")
            {
                RenderIncomeTab(builder);
            }
            else if (activeSubTab == "vacation")
            {
                RenderVacationTab(builder);
            }
            else if (activeSubTab == "salary")
            {
                RenderSalaryTab(builder);
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the page title and the company select; changing the select is the only way
    /// selectedCompanyId changes after initialisation.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-top-bar pb-2 border-bottom flex-wrap gap-3");
        builder.AddMarkupContent(4,
            "<div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-box-arrow-in-right fs-4\"></i></div> " +
            "<div><h5 class=\"page-title fs-6 mb-0\">Введення початкових залишків</h5> " +
            "<p class=\"page-subtitle mb-0\">Вхідні дані при переході на NextОблік (доходи ФОП, залишки відпусток, середня ЗП за 12 міс.)</p></div></div> ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "min-width: 300px;");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "class", "form-select fw-semibold");
        // One-way value without a binder; selectedCompanyId changes only through the parsing in
        // OnCompanyChanged.
        builder.AddAttribute(9, "value", selectedCompanyId);
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCompanyChanged));

        builder.OpenElement(11, "option");
        // Value "0" parses to id 0 in OnCompanyChanged, which leads back to the no-company state.
        builder.AddAttribute(12, "value", "0");
        builder.AddContent(13, "-- Оберіть підприємство --");
        builder.CloseElement();

        // Each option's value is the company id, which OnCompanyChanged parses back to int.
        foreach (var company in companies)
        {
            builder.OpenElement(14, "option");
            builder.AddAttribute(15, "value", company.Id);
            builder.AddContent(16, company.Name);
            builder.AddContent(17, " (ІПН: ");
            builder.AddContent(18, company.TaxId);
            builder.AddContent(19, ")");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// RenderSegmentButton uses seq through seq+5, so the bases are spaced seven apart (23, 30,
    /// 37), with the separators at 29 and 36 filling the gaps.
    /// </summary>
    private void RenderSubTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "segmented-control");
        RenderSegmentButton(builder, 23, "income", "bi-graph-up", "1. Доходи ФОП з початку року");
        builder.AddMarkupContent(29, " ");
        RenderSegmentButton(builder, 30, "vacation", "bi-sun", "2. Залишки відпусток");
        builder.AddMarkupContent(36, " ");
        RenderSegmentButton(builder, 37, "salary", "bi-calculator", "3. Доходи для середньої ЗП (12 міс)");
        builder.CloseElement();
    }

    /// <summary>
    /// Clicking only sets activeSubTab; the component re-renders after the event callback and
    /// switches the panel without reloading any data.
    /// </summary>
    private void RenderSegmentButton(RenderTreeBuilder builder, int seq, string tab, string icon, string label)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "type", "button");
        // For example, with activeSubTab "salary" the third button gets class "segment-btn active"
        // and the other two get "segment-btn " with a trailing space.
        builder.AddAttribute(seq + 2, "class", "segment-btn " + (activeSubTab == tab ? "active" : ""));
        // The tab parameter is captured per call, so each button's closure sets its own value.
        builder.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeSubTab = tab; }));
        builder.AddMarkupContent(seq + 4, $"<i class=\"bi {icon} me-1\"></i> ");
        builder.OpenElement(seq + 5, "span");
        builder.AddContent(seq + 5, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Edits the three fields of companyBalance in place; the changes stay in memory until
    /// SaveCompanyBalance runs.
    /// </summary>
    private void RenderIncomeTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "row justify-content-center pt-2 m-0");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-lg-8 p-0");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "card p-4 border");
        builder.AddAttribute(50, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");
        builder.AddMarkupContent(51,
            "<div class=\"d-flex align-items-center gap-2 mb-3 pb-2 border-bottom\"><i class=\"bi bi-calendar-range text-primary fs-6\"></i> " +
            "<h6 class=\"fw-semibold mb-0\" style=\"color: var(--text-main);\">Параметри старту в системі</h6></div> ");

        // Дата старту
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "mb-3");
        builder.AddMarkupContent(54, "<label class=\"form-label fw-medium small mb-1\">Дата початку активного обліку в NextОблік:</label> ");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "type", "date");
        builder.AddAttribute(57, "class", "form-control font-monospace");
        // A date input needs its value as yyyy-MM-dd, so the binder below parses with the same
        // invariant pattern.
        builder.AddAttribute(58, "value", BindConverter.FormatValue(companyBalance.TransitionDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder converts the posted string back to DateTime and assigns it to the current
        // companyBalance instance.
        builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime value) => companyBalance.TransitionDate = value,
            companyBalance.TransitionDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that this onchange handler updates the value attribute, so the
        // element's value is reconciled after the setter runs.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(60, " ");
        builder.AddMarkupContent(61, "<small class=\"text-muted d-block mt-1\" style=\"font-size: 0.78rem;\">Місяці до цієї дати вважаються періодом початкових залишків.</small>");
        builder.CloseElement();
        builder.AddMarkupContent(62, " ");

        // Дохід з початку року
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "mb-3");
        builder.AddMarkupContent(65, "<label class=\"form-label fw-medium small mb-1\">Дохід ФОП, отриманий з 1 січня до дати старту (грн):</label> ");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "type", "number");
        builder.AddAttribute(68, "step", "0.01");
        builder.AddAttribute(69, "class", "form-control font-monospace fw-bold");
        // Invariant culture keeps '.' as the decimal separator that number inputs expect, whatever
        // the server culture is; for example, 125000.5 renders as "125000.5".
        builder.AddAttribute(70, "value", BindConverter.FormatValue(companyBalance.PriorIncomeYearToDate, CultureInfo.InvariantCulture));
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this,
            (decimal value) => companyBalance.PriorIncomeYearToDate = value,
            companyBalance.PriorIncomeYearToDate, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(72, " ");
        builder.AddMarkupContent(73, "<small class=\"text-muted d-block mt-1\" style=\"font-size: 0.78rem;\">Враховується у річних лімітах єдиного податку та річній декларації.</small>");
        builder.CloseElement();
        builder.AddMarkupContent(74, " ");

        // Сплачені податки
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "mb-4");
        builder.AddMarkupContent(77, "<label class=\"form-label fw-medium small mb-1\">Сплачені податки (ЄП / ЄСВ) з початку року (грн):</label> ");
        builder.OpenElement(78, "input");
        builder.AddAttribute(79, "type", "number");
        builder.AddAttribute(80, "step", "0.01");
        builder.AddAttribute(81, "class", "form-control font-monospace");
        builder.AddAttribute(82, "value", BindConverter.FormatValue(companyBalance.PriorTaxPaidYearToDate, CultureInfo.InvariantCulture));
        builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this,
            (decimal value) => companyBalance.PriorTaxPaidYearToDate = value,
            companyBalance.PriorTaxPaidYearToDate, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, " ");

        builder.OpenElement(85, "div");
        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-3 py-2");
        // Saves only companyBalance; edits made on the vacation and salary tabs are not included.
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCompanyBalance));
        builder.AddMarkupContent(90, "<i class=\"bi bi-check2\"></i> ");
        builder.AddMarkupContent(91, "<span>Зберегти налаштування ФОП</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Table of vacation rows in which only the days-used-before-start column is editable; the
    /// remainder column is derived on every render.
    /// </summary>
    private void RenderVacationTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "page-table-card");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "table-scroll-area");
        builder.AddAttribute(96, "style", "max-height: 500px;");
        builder.OpenElement(97, "table");
        builder.AddAttribute(98, "class", "custom-table");
        builder.AddMarkupContent(99,
            "<thead><tr><th class=\"ps-3\" style=\"min-width: 240px;\">Працівник / Посада</th> " +
            "<th style=\"width: 150px; white-space: nowrap;\">Дата прийняття</th> " +
            "<th style=\"width: 170px; white-space: nowrap;\" class=\"text-center\">Нараховано за стажем</th> " +
            "<th style=\"width: 220px; white-space: nowrap;\" class=\"text-center\">Використано до старту (к.д.)</th> " +
            "<th style=\"width: 160px; white-space: nowrap;\" class=\"text-center\">Залишок на сьогодні</th></tr></thead> ");
        builder.OpenElement(100, "tbody");

        // An empty list shows one row spanning all five columns, and the save button further down
        // is omitted as well.
        if (!vacationBalances.Any())
        {
            builder.AddMarkupContent(101, "<tr><td colspan=\"5\" class=\"text-center py-4 text-muted\">Працівників для цього підприємства не знайдено</td></tr>");
        }
        else
        {
            // v is a fresh variable on each iteration, so each row's binder writes into its own
            // item.
            foreach (var v in vacationBalances)
            {
                // Remainder is earned days minus days used before the start minus the item's other
                // recorded days, floored at 0. For example, 24 − 10 − 5 gives 9, and 24 − 20 − 10
                // = −6 shows 0. It follows edits to the input only after the change event triggers
                // a re-render.
                int remaining = Math.Max(0, v.EarnedDays - v.PriorUsedDays - v.RegisteredInElbeDor);

                builder.OpenElement(102, "tr");

                builder.OpenElement(103, "td");
                builder.AddAttribute(104, "class", "ps-3");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "fw-semibold");
                builder.AddAttribute(107, "style", "color: var(--text-main); line-height: 1.35;");
                builder.AddContent(108, v.FullName);
                builder.CloseElement();
                builder.AddMarkupContent(109, " ");
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "table-title-sub mt-1");
                builder.AddContent(112, v.Position);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(113, " ");

                builder.OpenElement(114, "td");
                builder.AddAttribute(115, "class", "font-monospace text-secondary");
                builder.AddAttribute(116, "style", "white-space: nowrap;");
                builder.AddContent(117, v.HireDate.ToString("dd.MM.yyyy"));
                builder.CloseElement();
                builder.AddMarkupContent(118, " ");

                builder.OpenElement(119, "td");
                builder.AddAttribute(120, "class", "text-center font-monospace");
                builder.AddAttribute(121, "style", "white-space: nowrap;");
                builder.AddContent(122, v.EarnedDays);
                builder.AddContent(123, " к.д. ");
                builder.CloseElement();
                builder.AddMarkupContent(124, " ");

                builder.OpenElement(125, "td");
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "d-flex justify-content-center");
                builder.OpenElement(128, "input");
                builder.AddAttribute(129, "type", "number");
                builder.AddAttribute(130, "class", "form-control form-control-sm text-center font-monospace fw-bold");
                builder.AddAttribute(131, "style", "max-width: 120px;");
                // min and max are browser hints only. The binder stores any integer that parses,
                // and the Math.Max above keeps the displayed remainder from going below 0.
                builder.AddAttribute(132, "min", "0");
                builder.AddAttribute(133, "max", v.EarnedDays);
                builder.AddAttribute(134, "value", BindConverter.FormatValue(v.PriorUsedDays, CultureInfo.InvariantCulture));
                builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this,
                    (int value) => v.PriorUsedDays = value,
                    v.PriorUsedDays, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(136, " ");

                builder.OpenElement(137, "td");
                builder.AddAttribute(138, "class", "text-center font-monospace fw-bold");
                builder.AddAttribute(139, "style", "color: var(--success); font-size: 0.95rem; white-space: nowrap;");
                builder.AddContent(140, remaining);
                builder.AddContent(141, " к.д. ");
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The save button appears only when there are rows, because SaveVacationBalances sends the
        // whole list.
        if (vacationBalances.Any())
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "pt-2");
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "type", "button");
            builder.AddAttribute(146, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-3 py-2");
            builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveVacationBalances));
            builder.AddMarkupContent(148, "<i class=\"bi bi-check2\"></i> ");
            builder.AddMarkupContent(149, "<span>Зберегти залишки відпусток</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The employee area shows either the selected-employee chip or the search box. The auto-fill
    /// button and the history table appear only when an id is set.
    /// </summary>
    private void RenderSalaryTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2 pt-1");
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "d-flex align-items-center gap-2 flex-grow-1");
        builder.AddAttribute(154, "style", "max-width: 480px;");
        builder.AddMarkupContent(155, "<label class=\"form-label text-secondary small fw-medium mb-0 text-nowrap\">Працівник:</label>");

        var selected = SelectedSalaryEmployee;
        // If the id is set but the employee is missing from employees, the search box shows. The
        // auto-fill button and the table still render, because those checks test only the id.
        if (selected != null && selectedSalaryEmployeeId > 0)
        {
            RenderSelectedSalaryEmployee(builder, selected);
        }
        else
        {
            RenderSalaryEmployeeSearch(builder);
        }

        builder.CloseElement();

        if (selectedSalaryEmployeeId > 0)
        {
            builder.OpenElement(209, "button");
            builder.AddAttribute(210, "type", "button");
            builder.AddAttribute(211, "class", "btn btn-secondary btn-sm d-flex align-items-center gap-2");
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoFillSalaryHistory));
            builder.AddMarkupContent(213, "<i class=\"bi bi-magic text-warning\"></i> ");
            builder.AddMarkupContent(214, "<span>Автозаповнити за окладом (12 міс)</span>");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (selectedSalaryEmployeeId > 0)
        {
            RenderSalaryHistoryTable(builder);
        }
        else
        {
            builder.AddMarkupContent(275,
                "<div class=\"page-state-container p-4\" style=\"background-color: var(--control-bg); border-color: var(--card-border) !important;\">" +
                "<i class=\"bi bi-person-lines-fill empty-state-icon mb-2\"></i> " +
                "<h5 class=\"empty-state-title\">Працівника не обрано</h5> " +
                "<p class=\"empty-state-subtitle\">Оберіть працівника для заповнення та коригування помісячної історії доходу за останні 12 місяців.</p></div>");
        }
    }

    /// <summary>
    /// Chip for the chosen employee. The base salary uses the N2 format, whose group and decimal
    /// separators follow the current culture. The X button clears the choice.
    /// </summary>
    private void RenderSelectedSalaryEmployee(RenderTreeBuilder builder, Employee selected)
    {
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "p-1.5 px-3 rounded-2 border d-flex align-items-center justify-content-between flex-grow-1 gap-2");
        builder.AddAttribute(158, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "d-flex align-items-center gap-2 text-truncate");
        builder.AddMarkupContent(161, "<i class=\"bi bi-person text-secondary\"></i> ");
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "fw-semibold text-main small text-truncate");
        builder.AddContent(164, selected.FullName);
        builder.CloseElement();
        builder.AddMarkupContent(165, " ");
        builder.OpenElement(166, "span");
        builder.AddAttribute(167, "class", "text-muted font-monospace small");
        builder.AddContent(168, "(");
        builder.AddContent(169, selected.BaseSalary.ToString("N2"));
        builder.AddContent(170, " ₴)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(171, " ");

        builder.OpenElement(172, "button");
        builder.AddAttribute(173, "type", "button");
        builder.AddAttribute(174, "class", "btn btn-secondary btn-sm p-1 d-inline-flex align-items-center");
        builder.AddAttribute(175, "style", "width: 24px; height: 24px;");
        // ClearSelectedSalaryEmployee reopens the dropdown, so the list is already open when the
        // search box replaces this chip.
        builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelectedSalaryEmployee));
        builder.AddAttribute(177, "title", "Змінити працівника");
        builder.AddMarkupContent(178, "<i class=\"bi bi-x-lg\" style=\"font-size: 0.7rem;\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Search box with a dropdown of at most eight matches; picking one calls SelectSalaryEmployee.
    /// </summary>
    private void RenderSalaryEmployeeSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "position-relative flex-grow-1");

        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "input-group input-group-sm");
        builder.AddMarkupContent(183, "<span class=\"input-group-text\"><i class=\"bi bi-search text-muted\"></i></span> ");
        builder.OpenElement(184, "input");
        builder.AddAttribute(185, "type", "text");
        builder.AddAttribute(186, "class", "form-control");
        builder.AddAttribute(187, "placeholder", "Пошук працівника за ПІБ...");
        builder.AddAttribute(188, "value", empSalarySearchQuery);
        // oninput fires on every keystroke, unlike onchange, so the list filters while the user
        // types.
        builder.AddAttribute(189, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEmpSalarySearchInput));
        builder.AddAttribute(190, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { isEmpSalaryDropdownOpen = true; }));
        // Blur closes the list only after a delay; see CloseEmpSalaryDropdownDelayed.
        builder.AddAttribute(191, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseEmpSalaryDropdownDelayed));
        builder.CloseElement();
        builder.CloseElement();

        if (isEmpSalaryDropdownOpen)
        {
            // Materialised once, so the Any check and the loop do not run the filter twice.
            var matches = GetFilteredSalaryEmployees().ToList();

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "autocomplete-menu shadow-lg p-1");
            builder.AddAttribute(194, "style", "position: absolute; top: calc(100% + 4px); left: 0; width: 100%; min-width: 320px; max-height: 220px; z-index: 1060; border-radius: 8px;");

            if (matches.Any())
            {
                foreach (var emp in matches)
                {
                    builder.OpenElement(195, "button");
                    builder.AddAttribute(196, "type", "button");
                    builder.AddAttribute(197, "class", "autocomplete-item align-items-center justify-content-between py-1.5 px-2.5 text-start w-100 rounded-2");
                    // Cancelling the default mousedown action keeps focus in the search input, so
                    // blur does not start closing the list before the click handler runs.
                    builder.AddEventPreventDefaultAttribute(198, "onmousedown", true);
                    // emp is captured per iteration, so each button selects its own employee.
                    builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSalaryEmployee(emp)));
                    builder.OpenElement(200, "span");
                    builder.AddAttribute(201, "class", "fw-semibold text-main text-truncate me-2 small");
                    builder.AddContent(202, emp.FullName);
                    builder.CloseElement();
                    builder.AddMarkupContent(203, " ");
                    builder.OpenElement(204, "span");
                    builder.AddAttribute(205, "class", "font-monospace text-secondary small flex-shrink-0");
                    builder.AddContent(206, emp.BaseSalary.ToString("N2"));
                    builder.AddContent(207, " ₴");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(208, "<div class=\"p-2 text-center text-muted small\" style=\"font-size: 0.78rem;\">Працівників не знайдено</div>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Editable month rows with day and gross columns, a footer of totals and the save button.
    /// </summary>
    private void RenderSalaryHistoryTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "page-table-card");
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "table-scroll-area");
        builder.AddAttribute(219, "style", "max-height: 480px;");
        builder.OpenElement(220, "table");
        builder.AddAttribute(221, "class", "custom-table");
        builder.AddMarkupContent(222,
            "<thead><tr><th class=\"ps-3\" style=\"min-width: 200px;\">Місяць / Рік</th> " +
            "<th style=\"width: 200px; white-space: nowrap;\" class=\"text-center\">Календарних днів</th> " +
            "<th style=\"width: 240px; white-space: nowrap;\" class=\"text-end pe-3\">Нарахований дохід (Gross, грн)</th></tr></thead> ");

        builder.OpenElement(223, "tbody");
        // item is a per-iteration variable, and each row's two binders write into that item.
        foreach (var item in salaryHistory)
        {
            builder.OpenElement(224, "tr");

            builder.OpenElement(225, "td");
            builder.AddAttribute(226, "class", "ps-3 fw-semibold");
            builder.AddAttribute(227, "style", "color: var(--text-main);");
            // GetMonthName returns an empty string for a month outside 1–12, which leaves only the
            // year in the cell.
            builder.AddContent(228, GetMonthName(item.Month));
            builder.AddContent(229, " ");
            builder.AddContent(230, item.Year);
            builder.CloseElement();
            builder.AddMarkupContent(231, " ");

            builder.OpenElement(232, "td");
            builder.OpenElement(233, "div");
            builder.AddAttribute(234, "class", "d-flex justify-content-center");
            builder.OpenElement(235, "input");
            builder.AddAttribute(236, "type", "number");
            builder.AddAttribute(237, "class", "form-control form-control-sm text-center font-monospace");
            builder.AddAttribute(238, "style", "max-width: 100px;");
            builder.AddAttribute(239, "value", BindConverter.FormatValue(item.CalendarDays, CultureInfo.InvariantCulture));
            builder.AddAttribute(240, "onchange", EventCallback.Factory.CreateBinder(this,
                (int value) => item.CalendarDays = value,
                item.CalendarDays, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(241, " ");

            builder.OpenElement(242, "td");
            builder.AddAttribute(243, "class", "pe-3");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "d-flex justify-content-end");
            builder.OpenElement(246, "input");
            builder.AddAttribute(247, "type", "number");
            builder.AddAttribute(248, "step", "0.01");
            builder.AddAttribute(249, "class", "form-control form-control-sm text-end font-monospace fw-bold");
            builder.AddAttribute(250, "style", "max-width: 160px;");
            builder.AddAttribute(251, "value", BindConverter.FormatValue(item.GrossSalary, CultureInfo.InvariantCulture));
            builder.AddAttribute(252, "onchange", EventCallback.Factory.CreateBinder(this,
                (decimal value) => item.GrossSalary = value,
                item.GrossSalary, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(253, " ");

        builder.OpenElement(254, "tfoot");
        builder.OpenElement(255, "tr");
        builder.AddAttribute(256, "style", "background-color: var(--table-header-bg); font-weight: 700; border-top: 2px solid var(--card-border);");
        builder.AddMarkupContent(257, "<td class=\"ps-3 text-uppercase text-secondary\" style=\"font-size: 0.78rem;\">Разом за 12 місяців:</td> ");
        builder.OpenElement(258, "td");
        builder.AddAttribute(259, "class", "text-center font-monospace");
        // Totals are recomputed from the in-memory rows on every render. For example, rows of 31,
        // 28 and 31 days at 10000 each give 90 days and 30000 shown with N2 formatting.
        builder.AddContent(260, salaryHistory.Sum(s => s.CalendarDays));
        builder.AddContent(261, " дн.");
        builder.CloseElement();
        builder.AddMarkupContent(262, " ");
        builder.OpenElement(263, "td");
        builder.AddAttribute(264, "class", "text-end pe-3 font-monospace");
        builder.AddAttribute(265, "style", "color: var(--primary); font-size: 1rem;");
        builder.AddContent(266, salaryHistory.Sum(s => s.GrossSalary).ToString("N2"));
        builder.AddContent(267, " ₴ ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(268, "div");
        builder.OpenElement(269, "button");
        builder.AddAttribute(270, "type", "button");
        builder.AddAttribute(271, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-3 py-2");
        // Saves the displayed rows for the current selectedCompanyId and selectedSalaryEmployeeId.
        builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSalaryHistory));
        builder.AddMarkupContent(273, "<i class=\"bi bi-check2\"></i> ");
        builder.AddMarkupContent(274, "<span>Зберегти історію доходу</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once at the first incomplete await, while selectedCompanyId is still 0, so
    /// the no-company state can show briefly before the first company is selected and loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            companies = await CompanyService.GetCompaniesAsync(false, false);
            // With no companies, selectedCompanyId stays 0 and the no-company state remains.
            if (companies.Any())
            {
                selectedCompanyId = companies.First().Id;
                await LoadAllDataAsync();
            }
        }
        catch (Exception ex)
        {
            // LoadAllDataAsync handles its own errors, so this catch sees failures from
            // GetCompaniesAsync.
            Toast.ShowError($"Помилка завантаження: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Values that do not parse are ignored. Picking "0" sets id 0, and LoadAllDataAsync then
    /// returns at once, showing the no-company state.
    /// </summary>
    private async Task OnCompanyChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int id))
        {
            selectedCompanyId = id;
            // salaryHistory is not cleared here. With the id at 0, however, the table is hidden
            // and LoadAllDataAsync skips the history request.
            selectedSalaryEmployeeId = 0;
            empSalarySearchQuery = "";
            await LoadAllDataAsync();
        }
    }

    /// <summary>
    /// Loads in a fixed order, and the history must come after the company balance because it uses
    /// the freshly loaded TransitionDate. Each field is replaced as soon as its await completes, so
    /// a failure partway leaves the earlier fields new and the later ones unchanged. The error goes
    /// to a toast, and finally resets isLoading.
    /// </summary>
    private async Task LoadAllDataAsync()
    {
        if (selectedCompanyId <= 0) return;
        // Set before the first await; when the caller is an event handler or OnInitializedAsync,
        // Blazor renders at that await and the spinner shows while the services run.
        isLoading = true;
        try
        {
            employees = await EmployeeService.GetEmployeesByCompanyAsync(selectedCompanyId);
            companyBalance = await OpeningBalanceService.GetCompanyOpeningBalanceAsync(selectedCompanyId);
            vacationBalances = await OpeningBalanceService.GetEmployeeVacationBalancesAsync(selectedCompanyId);
            
            if (selectedSalaryEmployeeId > 0)
            {
                salaryHistory = await OpeningBalanceService.GetEmployeeSalaryHistoryAsync(
                    selectedCompanyId, selectedSalaryEmployeeId, companyBalance.TransitionDate);
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка завантаження даних: {ex.Message}", "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    // --- АВТОКОМПЛІТ ДЛЯ ЗАРПЛАТИ ---

    private IEnumerable<Employee> GetFilteredSalaryEmployees()
    {
        // An empty or whitespace query returns the first eight employees in list order.
        if (string.IsNullOrWhiteSpace(empSalarySearchQuery))
            return employees.Take(8);

        // The match is a case-insensitive substring search on the trimmed query; employees with a
        // null FullName are skipped and at most eight are returned. For example, the query " КО "
        // becomes "ко" and matches any name containing those letters.
        var q = empSalarySearchQuery.Trim().ToLowerInvariant();
        return employees
            .Where(e => e.FullName != null && e.FullName.ToLowerInvariant().Contains(q))
            .Take(8);
    }

    /// <summary>
    /// Any input reopens the list, including after an earlier blur has closed it.
    /// </summary>
    private void OnEmpSalarySearchInput(ChangeEventArgs e)
    {
        empSalarySearchQuery = e.Value?.ToString() ?? "";
        isEmpSalaryDropdownOpen = true;
    }

    /// <summary>
    /// The 200 ms wait gives a click on a list item time to complete before the list is removed;
    /// Blazor re-renders after the awaited task finishes.
    /// </summary>
    private async Task CloseEmpSalaryDropdownDelayed()
    {
        await Task.Delay(200);
        isEmpSalaryDropdownOpen = false;
    }

    /// <summary>
    /// The id is set before the await, so the chip and the table render with whatever salaryHistory
    /// held until the request returns. The request uses the TransitionDate now in companyBalance,
    /// including an edited but unsaved date. On failure the id stays set and the old rows remain.
    /// </summary>
    private async Task SelectSalaryEmployee(Employee emp)
    {
        selectedSalaryEmployeeId = emp.Id;
        empSalarySearchQuery = "";
        isEmpSalaryDropdownOpen = false;

        try
        {
            salaryHistory = await OpeningBalanceService.GetEmployeeSalaryHistoryAsync(
                selectedCompanyId, selectedSalaryEmployeeId, companyBalance.TransitionDate);
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка завантаження даних: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Empties the existing list object in place rather than assigning a new one. Opening the
    /// dropdown shows suggestions as soon as the search box renders.
    /// </summary>
    private void ClearSelectedSalaryEmployee()
    {
        selectedSalaryEmployeeId = 0;
        empSalarySearchQuery = "";
        isEmpSalaryDropdownOpen = true;
        salaryHistory.Clear();
    }

    private async Task SaveCompanyBalance()
    {
        try
        {
            // Stamps the currently selected company id onto the object before saving, tying the
            // saved record to the company on screen.
            companyBalance.CompanyId = selectedCompanyId;
            await OpeningBalanceService.SaveCompanyOpeningBalanceAsync(companyBalance);
            Toast.ShowSuccess("Початкові залишки ФОП успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження: {ex.Message}", "Помилка");
        }
    }

    private async Task SaveVacationBalances()
    {
        try
        {
            // Sends the whole vacationBalances list, with any edited days-used values, for the
            // current company.
            await OpeningBalanceService.SaveEmployeeVacationBalancesAsync(selectedCompanyId, vacationBalances);
            Toast.ShowSuccess("Залишки відпусток успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Overwrites every loaded row in memory; nothing is stored until SaveSalaryHistory runs.
    /// Monthly gross is base salary times work rate, and days are the calendar length of each row's
    /// month. For example, 20000 × 0.5 gives 10000 per row, and a February 2024 row gets 29 days.
    /// </summary>
    private void AutoFillSalaryHistory()
    {
        var emp = employees.FirstOrDefault(e => e.Id == selectedSalaryEmployeeId);
        // Returns without a message if the selected id is not in employees.
        if (emp == null) return;

        decimal grossSalary = emp.BaseSalary * emp.WorkRate;
        foreach (var h in salaryHistory)
        {
            h.GrossSalary = grossSalary;
            // DateTime.DaysInMonth throws ArgumentOutOfRangeException for a month outside 1–12.
            h.CalendarDays = DateTime.DaysInMonth(h.Year, h.Month);
        }
        Toast.ShowSuccess($"Заповнено 12 місяців за окладом {grossSalary:N2} ₴!", "Успішно");
    }

    private async Task SaveSalaryHistory()
    {
        try
        {
            // Sends the in-memory rows, including any auto-filled or hand-edited values, for the
            // current company and employee.
            await OpeningBalanceService.SaveEmployeeSalaryHistoryAsync(selectedCompanyId, selectedSalaryEmployeeId, salaryHistory);
            Toast.ShowSuccess("Історію зарплати збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Maps 1–12 to Ukrainian month names; any other value gives an empty string.
    /// </summary>
    private string GetMonthName(int month) => month switch
    {
        1 => "Січень", 2 => "Лютий", 3 => "Березень", 4 => "Квітень",
        5 => "Травень", 6 => "Червень", 7 => "Липень", 8 => "Серпень",
        9 => "Вересень", 10 => "Жовтень", 11 => "Листопад", 12 => "Грудень",
        _ => ""
    };
}

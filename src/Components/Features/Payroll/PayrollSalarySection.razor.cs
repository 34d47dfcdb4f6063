/*
 * Drives the salary screen: it loads one company's payroll rows for a chosen month or year, shows
 * them in one of three tabs (advance, monthly salary, yearly report), and runs calculations,
 * saving and document printing on those rows through injected services. The render tree is built
 * by hand; toolbar inputs write to the selection fields and then start a reload. Monthly and
 * yearly loads share one version counter and one loading flag, so only the newest request may
 * publish its results or clear the spinner. Company changes arrive through a context event, which
 * is subscribed in OnInitializedAsync and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Export;
using ElbeDor.Services.Payroll;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Components.Features.Payroll.Salary;

namespace ElbeDor.Components.Features.Payroll;

/// <summary>
/// Selection state, employee list and payroll lists live in private fields and are shared by the
/// render methods and every handler. Each handler mutates these fields in place and relies on the
/// component re-rendering afterwards.
/// </summary>
public class PayrollSalarySection : ComponentBase, IDisposable
{
    /// <summary>
    /// Shows every success, info and error message. Load, save and print failures are reported here
    /// instead of being thrown to the caller.
    /// </summary>
    [Inject] private ToastService Toast { get; set; } = null!;
    /// <summary>
    /// Passed through to the cash statement generator, which uses it when a statement is opened as
    /// PDF instead of Word.
    /// </summary>
    [Inject] private IDocumentConverterService DocConverter { get; set; } = null!;
    /// <summary>
    /// Source of the current company id and company entity. Render and load methods read it on
    /// every call rather than caching it, so a company switch shows up on the next render or load.
    /// </summary>
    [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
    /// <summary>
    /// Used only by PrintSettlementSlip to read an employee's remaining vacation days.
    /// </summary>
    [Inject] private VacationCalculationService VacationService { get; set; } = null!;
    /// <summary>
    /// Performs all payroll queries, calculations and saves; this component only holds the
    /// resulting rows and decides when to reload them.
    /// </summary>
    [Inject] private SalaryCalculationService SalaryService { get; set; } = null!;

    [Parameter] public List<Domain.Company> Companies { get; set; } = [];
    
    // Переданий зовні стан прелоаду
    [Parameter] public int InitialCompanyId { get; set; }
    /// <summary>
    /// Values of zero or below are ignored and replaced by today's month in OnInitializedAsync.
    /// </summary>
    [Parameter] public int InitialMonth { get; set; }
    /// <summary>
    /// Values of zero or below are ignored and replaced by today's year in OnInitializedAsync.
    /// </summary>
    [Parameter] public int InitialYear { get; set; }
    
    // Кнопка повернення назад у центральний Хаб документів
    [Parameter] public EventCallback OnBack { get; set; }
    
    // Кнопка переходу на заповнення Табеля
    [Parameter] public EventCallback OnOpenTimesheet { get; set; }
    
    /// <summary>
    /// Picks which tab RenderContent shows and which loader runs after a year or company change.
    /// The screen opens on the advance tab.
    /// </summary>
    private PayrollSalaryMode salaryMode = PayrollSalaryMode.Advance;
    /// <summary>
    /// Expected to be 1 to 12. Any other value gives an empty month name from GetMonthName.
    /// </summary>
    private int selectedMonth;
    /// <summary>
    /// Drives monthly and yearly loads alike. It is bound to a free number input, so any integer
    /// the user types is sent to the services.
    /// </summary>
    private int selectedYear;
    private int selectedYearlyEmployeeId = 0; // 0 = Всі працівники / загальна таблиця

    /// <summary>
    /// True once at least one saved row for the month has non-blank DailyStatuses. It gates both
    /// calculate actions and toggles the warning banner and the saved badge.
    /// </summary>
    private bool isTimesheetReady;
    /// <summary>
    /// While true, RenderContent draws a spinner instead of a tab, and the toolbar inputs are
    /// disabled.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Incremented by every load, so each load can tell afterwards whether a newer one has started.
    /// Example: month change starts load 5, a company change starts load 6, load 5 finishes last
    /// and its results are dropped because 5 differs from 6.
    /// </summary>
    private int _currentLoadVersion;

    /// <summary>
    /// In monthly modes this holds the employees eligible for the month. After a yearly load it
    /// holds all company employees. Print handlers look employees up here first.
    /// </summary>
    private List<Employee> companyEmployees = [];
    /// <summary>
    /// One row per eligible employee. The same list instance is handed to the advance and month
    /// tabs and then saved, so edits made in a tab land on the same objects that get saved.
    /// </summary>
    private List<MonthlyPayroll> monthlyPayrolls = [];
    /// <summary>
    /// Every saved row of the selected year. The list is filtered per employee only at render time.
    /// </summary>
    private List<MonthlyPayroll> yearlyPayrolls = [];

    // --- Розмітка ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in this builder are fixed literals per source position, and the diff
        // relies on them. New elements need new unused numbers, and a number must never be
        // computed at runtime.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-container d-flex flex-column h-100 min-h-0 overflow-hidden");
        builder.AddAttribute(2, "style", "gap: 12px;");

        RenderTopBar(builder);

        // A null or zero company id shows only the empty state. The toolbar, warning and tabs stay
        // hidden until a company is chosen.
        if (CompanyContext.CurrentCompanyId is null or 0)
        {
            builder.AddMarkupContent(17,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\">" +
                "<i class=\"bi bi-building-exclamation empty-state-icon\"></i>\n" +
                "<h5 class=\"mt-3 fw-semibold text-main fs-6\">Підприємство не обрано</h5>\n" +
                "<p class=\"page-subtitle max-w-sm mx-auto\">Оберіть діюче підприємство для проведення розрахунків зарплати.</p>" +
                "</div></div>");
        }
        else
        {
            RenderToolbar(builder);
            RenderTimesheetWarning(builder);
            RenderContent(builder);
        }

        builder.CloseElement();
    }

    private void RenderTopBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-top-bar flex-shrink-0 m-0");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-title-group overflow-hidden");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-secondary d-flex align-items-center gap-2");
        // Wrapping the parent's OnBack in a MouseEventArgs callback lets the parent's handler run
        // on click and re-render the parent.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddAttribute(11, "title", "Повернутися до головного меню");
        builder.AddMarkupContent(12, "<i class=\"bi bi-arrow-left\"></i>\n");
        builder.AddMarkupContent(13, "<span class=\"d-none d-sm-inline\">До меню</span>");
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n<div class=\"vr mx-1\" style=\"color: var(--card-border);\"></div>\n");
        builder.AddMarkupContent(15, "<div class=\"page-icon-box\"><i class=\"bi bi-calculator fs-5\"></i></div>\n");
        builder.AddMarkupContent(16,
            "<div class=\"d-flex flex-column justify-content-center text-truncate\">" +
            "<h3 class=\"page-title text-truncate\" style=\"font-size: 1.15rem;\">Розрахунок зарплати та авансів</h3>\n" +
            "<p class=\"page-subtitle text-truncate\">Нарахування виплат, податки (ПДФО, ВЗ, ЄСВ), індексація та розрахункові листки</p>" +
            "</div>");

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "page-toolbar-card flex-shrink-0 m-0 d-flex justify-content-between align-items-center flex-nowrap gap-2");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex align-items-center gap-2 flex-nowrap");

        // In yearly mode the month picker is replaced by an employee filter. The month value stays
        // as it was and is used again when switching back.
        if (salaryMode != PayrollSalaryMode.Yearly)
        {
            // Вибір місяця
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "style", "width: 125px;");
            builder.OpenElement(24, "select");
            builder.AddAttribute(25, "class", "form-select form-select-sm");
            builder.AddAttribute(26, "disabled", isLoading);
            builder.AddAttribute(27, "value", BindConverter.FormatValue(selectedMonth));
            // Hand-written @bind: the binder parses the chosen option to int, stores it and
            // reloads the month. SetUpdatesAttributeName tells the renderer the browser changes
            // value itself.
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder<int>(this, async value =>
            {
                selectedMonth = value;
                await LoadSalaryDataAsync();
            }, selectedMonth));
            builder.SetUpdatesAttributeName("value");
            for (int month = 1; month <= 12; month++)
            {
                builder.OpenElement(29, "option");
                builder.AddAttribute(30, "value", month.ToString(CultureInfo.InvariantCulture));
                builder.AddContent(31, GetMonthName(month));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Вибір працівника для річного звіту
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "style", "min-width: 180px; max-width: 260px;");
            builder.OpenElement(78, "select");
            builder.AddAttribute(79, "class", "form-select form-select-sm text-truncate");
            builder.AddAttribute(80, "disabled", isLoading);
            builder.AddAttribute(81, "value", BindConverter.FormatValue(selectedYearlyEmployeeId));
            // Changing the filter only stores the id. No reload happens, because
            // GetFilteredYearlyPayrolls narrows the already loaded yearly rows on the next render.
            builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder<int>(this, value =>
            {
                selectedYearlyEmployeeId = value;
            }, selectedYearlyEmployeeId));
            builder.SetUpdatesAttributeName("value");

            builder.OpenElement(83, "option");
            builder.AddAttribute(84, "value", "0");
            builder.AddMarkupContent(85, "👥 Всі працівники");
            builder.CloseElement();

            // In yearly mode this list comes from GetCompanyEmployeesAsync, so dismissed or
            // not-yet-eligible employees can be chosen too.
            foreach (Employee employee in companyEmployees)
            {
                builder.OpenElement(86, "option");
                builder.AddAttribute(87, "value", employee.Id);
                builder.AddMarkupContent(88, "👤 ");
                builder.AddContent(89, employee.FullName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Вибір року
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "style", "width: 80px;");
        builder.OpenElement(92, "input");
        builder.AddAttribute(93, "type", "number");
        builder.AddAttribute(94, "class", "form-control form-control-sm font-monospace text-center");
        builder.AddAttribute(95, "disabled", isLoading);
        builder.AddAttribute(96, "value", BindConverter.FormatValue(selectedYear, CultureInfo.InvariantCulture));
        // Year parsing and formatting use the invariant culture so the number round-trips without
        // locale separators. After storing it, the year is reloaded through the loader that
        // matches the current mode.
        builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder<int>(this, async value =>
        {
            selectedYear = value;
            await OnYearChanged();
        }, selectedYear, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The saved badge appears only in monthly modes, where isTimesheetReady was computed for
        // the shown month.
        if (salaryMode != PayrollSalaryMode.Yearly && isTimesheetReady)
        {
            builder.AddMarkupContent(98, "<div class=\"vr mx-1 d-none d-md-block\" style=\"color: var(--card-border);\"></div>\n");
            builder.AddMarkupContent(99,
                "<div class=\"d-none d-md-flex align-items-center text-success small\">" +
                "<i class=\"bi bi-check-circle-fill me-1.5\"></i>\n<span>Табель збережено</span></div>");
        }

        builder.CloseElement();

        builder.AddMarkupContent(100, "\n");

        // Перемикач режимів
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "segmented-control flex-shrink-0");

        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "type", "button");
        builder.AddAttribute(105, "class", "segment-btn " + (salaryMode == PayrollSalaryMode.Advance ? "active" : ""));
        // Each mode button goes through SetMode, which both switches the tab and reloads data.
        // Clicking the active mode reloads it as well.
        builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PayrollSalaryMode.Advance)));
        builder.AddMarkupContent(107, "<i class=\"bi bi-wallet2 me-1.5\"></i>\n");
        builder.AddMarkupContent(108, "<span>Аванс</span>");
        builder.CloseElement();

        builder.AddMarkupContent(109, "\n");

        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "type", "button");
        builder.AddAttribute(112, "class", "segment-btn " + (salaryMode == PayrollSalaryMode.Payroll ? "active" : ""));
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PayrollSalaryMode.Payroll)));
        builder.AddMarkupContent(114, "<i class=\"bi bi-cash-stack me-1.5\"></i>\n");
        builder.AddMarkupContent(115, "<span>Зарплата</span>");
        builder.CloseElement();

        builder.AddMarkupContent(116, "\n");

        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "type", "button");
        builder.AddAttribute(119, "class", "segment-btn " + (salaryMode == PayrollSalaryMode.Yearly ? "active" : ""));
        builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PayrollSalaryMode.Yearly)));
        builder.AddMarkupContent(121, "<i class=\"bi bi-calendar-range me-1.5\"></i>\n");
        builder.AddMarkupContent(122, "<span>Річний звіт</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTimesheetWarning(RenderTreeBuilder builder)
    {
        // The banner is skipped when there is nothing to warn about: yearly mode, a saved
        // timesheet, or no eligible employees for the month.
        if (salaryMode == PayrollSalaryMode.Yearly || isTimesheetReady || !companyEmployees.Any())
        {
            return;
        }

        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "p-3 rounded-3 border d-flex justify-content-between align-items-center flex-wrap gap-2 flex-shrink-0 m-0");
        builder.AddAttribute(125, "style", "background-color: var(--warning-subtle, rgba(251, 188, 4, 0.08)); border-color: rgba(251, 188, 4, 0.3) !important;");

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "d-flex align-items-center gap-2");
        builder.AddMarkupContent(128, "<i class=\"bi bi-exclamation-triangle-fill text-warning flex-shrink-0 fs-5\"></i>\n");

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "small text-secondary");
        builder.AddAttribute(131, "style", "font-size: 0.85rem; line-height: 1.4;");
        builder.OpenElement(132, "strong");
        builder.AddAttribute(133, "class", "text-main");
        builder.AddMarkupContent(134, "Табель за ");
        builder.AddContent(135, GetMonthName(selectedMonth));
        builder.AddContent(136, " ");
        builder.AddContent(137, selectedYear);
        builder.AddMarkupContent(138, " року ще не збережено!");
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n");
        builder.AddMarkupContent(140, "<span class=\"d-none d-md-inline ms-1\">Для коректного підрахунку фактично відпрацьованого часу сформуйте табель.</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(141, "\n");

        builder.OpenElement(142, "button");
        builder.AddAttribute(143, "type", "button");
        builder.AddAttribute(144, "class", "btn btn-secondary d-inline-flex align-items-center py-1 px-3");
        builder.AddAttribute(145, "style", "font-size: 0.85rem;");
        // The click routes to the timesheet callback, or falls back to OnBack when the parent
        // supplied none.
        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToTimesheet));
        builder.AddMarkupContent(147, "<i class=\"bi bi-calendar3 me-2\" style=\"color: var(--warning, #fbbc04);\"></i>\n");
        builder.AddMarkupContent(148, "<span>Відкрити Табель</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // The spinner replaces the whole tab while any load or save is running, so tabs never
        // render a half-replaced list.
        if (isLoading)
        {
            builder.AddMarkupContent(149,
                "<div class=\"page-table-card flex-grow-1 m-0\"><div class=\"page-state-container\">" +
                "<div class=\"spinner-border text-primary mb-3\" style=\"width: 2.2rem; height: 2.2rem;\" role=\"status\"></div>\n" +
                "<div class=\"text-muted fw-medium small\">Завантаження розрахунків заробітної плати...</div>" +
                "</div></div>");
        }
        else if (salaryMode == PayrollSalaryMode.Advance)
        {
            builder.OpenComponent<PayrollAdvanceTab>(150);
            // The tab receives the shared list itself, so the zeroing in ClearAdvance and the
            // calculations on these rows show up in it after the next render.
            builder.AddComponentParameter(151, "Payrolls", monthlyPayrolls);
            builder.AddComponentParameter(152, "MonthName", GetMonthName(selectedMonth));
            builder.AddComponentParameter(153, "Year", selectedYear);
            builder.AddComponentParameter(154, "IsTimesheetReady", isTimesheetReady);
            builder.AddComponentParameter(155, "OnCalculate", EventCallback.Factory.Create(this, CalculateAdvances));
            builder.AddComponentParameter(156, "OnClear", EventCallback.Factory.Create(this, ClearAdvance));
            builder.AddComponentParameter(157, "OnSave", EventCallback.Factory.Create(this, SaveAdvanceData));
            // The bool from the tab picks PDF (true) or Word (false) for the cash statement.
            builder.AddComponentParameter(158, "OnPrint", EventCallback.Factory.Create<bool>(this, PrintAdvanceCashStatement));
            builder.CloseComponent();
        }
        else if (salaryMode == PayrollSalaryMode.Payroll)
        {
            builder.OpenComponent<PayrollMonthTab>(159);
            builder.AddComponentParameter(160, "Payrolls", monthlyPayrolls);
            builder.AddComponentParameter(161, "MonthName", GetMonthName(selectedMonth));
            builder.AddComponentParameter(162, "Year", selectedYear);
            builder.AddComponentParameter(163, "IsTimesheetReady", isTimesheetReady);
            builder.AddComponentParameter(164, "OnCalculate", EventCallback.Factory.Create(this, CalculateSalaries));
            builder.AddComponentParameter(165, "OnClear", EventCallback.Factory.Create(this, ClearSalary));
            builder.AddComponentParameter(166, "OnSave", EventCallback.Factory.Create(this, SaveSalaryData));
            builder.AddComponentParameter(167, "OnPrint", EventCallback.Factory.Create<bool>(this, PrintSalaryCashStatement));
            // The three per-row print callbacks get the row the user acted on. Each looks up the
            // matching employee separately.
            builder.AddComponentParameter(168, "OnPrintSettlementSlip", EventCallback.Factory.Create<MonthlyPayroll>(this, PrintSettlementSlip));
            builder.AddComponentParameter(169, "OnPrintDismissalStatement", EventCallback.Factory.Create<MonthlyPayroll>(this, PrintDismissalPayoutStatement));
            builder.AddComponentParameter(170, "OnPrintAlimonyReport", EventCallback.Factory.Create<MonthlyPayroll>(this, PrintAlimonyReport));
            builder.CloseComponent();
        }
        else if (salaryMode == PayrollSalaryMode.Yearly)
        {
            builder.OpenComponent<PayrollYearlyTab>(171);
            // A filtered copy is built on every render when an employee is selected. The
            // unfiltered list is passed as is when the id is 0.
            builder.AddComponentParameter(172, "Payrolls", GetFilteredYearlyPayrolls());
            builder.AddComponentParameter(173, "Year", selectedYear);
            builder.AddComponentParameter(174, "SelectedEmployeeId", selectedYearlyEmployeeId);
            builder.CloseComponent();
        }
    }
    
    protected override async Task OnInitializedAsync()
    {
        // Підписуємось на глобальну зміну підприємства
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
        
        // Parameter values above zero win. Zero means the parent gave no preset, and the current
        // date is used instead.
        if (InitialMonth > 0) 
        {
            selectedMonth = InitialMonth;
        }
        else {
            selectedMonth = DateTime.Today.Month;
        }
        
        if (InitialYear > 0) 
        {
            selectedYear = InitialYear;
        }
        else {
            selectedYear = DateTime.Today.Year;
        }

        // The first load always uses monthly mode, since salaryMode starts as Advance.
        await LoadSalaryDataAsync();
    }

    /// <summary>
    /// Raised by the context service, which may happen outside the renderer's synchronization
    /// context. The work is therefore marshalled through InvokeAsync, and nothing awaits this
    /// handler.
    /// </summary>
    private async void HandleGlobalCompanyChanged()
    {
        selectedYearlyEmployeeId = 0; // Скидаємо фільтр співробітника при зміні підприємства
        // The filter reset above runs before the reload, so a yearly load never renders with an
        // employee id from the previous company.
        await InvokeAsync(async () =>
        {
            // LoadYearlyDataAsync has no catch, so its errors are caught here. LoadSalaryDataAsync
            // reports its own errors.
            if (salaryMode == PayrollSalaryMode.Yearly)
            {
                try
                {
                    await LoadYearlyDataAsync();
                }
                catch (Exception ex)
                {
                    Toast.ShowError($"Помилка завантаження зарплати: {ex.Message}", "Помилка");
                }
            }
            else
            {
                await LoadSalaryDataAsync();
            }
            // Needed because this path is not an event handler. LoadYearlyDataAsync never
            // re-renders by itself.
            StateHasChanged();
        });
    }

    private List<MonthlyPayroll> GetFilteredYearlyPayrolls()
    {
        // Id 0 is the "all employees" option.
        if (selectedYearlyEmployeeId == 0)
        {
            return yearlyPayrolls;
        }
        // The filter matches on EmployeeId. An id with no rows in the year yields an empty list,
        // not an error.
        return yearlyPayrolls.Where(p => p.EmployeeId == selectedYearlyEmployeeId).ToList();
    }

    /// <summary>
    /// Runs after selectedYear is already updated by the binder, so the loader reads the new year.
    /// </summary>
    private async Task OnYearChanged()
    {
        if (salaryMode == PayrollSalaryMode.Yearly)
        {
            await LoadYearlyDataAsync();
        }
        else
        {
            await LoadSalaryDataAsync();
        }
    }

    /// <summary>
    /// The mode is set before the load starts, so the loading spinner and the new toolbar render
    /// for the new mode even while data is still arriving.
    /// </summary>
    private async Task SetMode(PayrollSalaryMode mode)
    {
        salaryMode = mode;
        // With no company (null compares false) only the mode changes, and the no-company state is
        // rendered.
        if (CompanyContext.CurrentCompanyId > 0)
        {
            if (salaryMode == PayrollSalaryMode.Yearly)
            {
                await LoadYearlyDataAsync();
            }
            else
            {
                await LoadSalaryDataAsync();
            }
        }
    }
    
    /// <summary>
    /// The callbacks are started but not awaited, so this method returns at once.
    /// </summary>
    private void GoToTimesheet()
    {
        if (OnOpenTimesheet.HasDelegate)
        {
            OnOpenTimesheet.InvokeAsync();
            return;
        }
        // Fallback to go back if callback is not provided
        OnBack.InvokeAsync();
    }

    /// <summary>
    /// Builds monthlyPayrolls for selectedYear and selectedMonth by merging the month's eligible
    /// employees with their saved rows. It sets isTimesheetReady, and only the newest call
    /// publishes results, clears isLoading and re-renders.
    /// </summary>
    private async Task LoadSalaryDataAsync()
    {
        // A null company id becomes 0 and is then treated like no company.
        int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
        // The version is taken before the company check, so even a no-company call makes any
        // earlier load's results stale.
        int version = ++_currentLoadVersion;

        // With no company the monthly state is cleared at once. isLoading is not touched, and no
        // re-render is requested.
        if (currentCompId <= 0)
        {
            companyEmployees.Clear();
            monthlyPayrolls.Clear();
            isTimesheetReady = false;
            return;
        }

        // Reading the employee list and the saved rows is a two-step await. A month, year or
        // company change between the two calls is caught by the version check that follows.
        isLoading = true;

        try
        {
            // 1. Завантажуємо список працівників підприємства за обраний місяць
            List<Employee> employees = await SalaryService.GetEligibleEmployeesForMonthAsync(currentCompId, selectedYear, selectedMonth);
            
            // 2. Завантажуємо збережені раніше дані зарплати
            List<MonthlyPayroll> savedPayrolls = await SalaryService.GetMonthlyPayrollsAsync(currentCompId, selectedYear, selectedMonth);

            // Перевіряємо, чи не змінився контекст під час виконання запитів
            if (version == _currentLoadVersion)
            {
                // Replaced only by the newest load. In yearly mode this overwrites the
                // all-employees list, which is why SetMode reloads on every switch.
                companyEmployees = employees;

                // Якщо DailyStatuses не містить жодного значущого коду (крім порожніх), табель не заповнений
                isTimesheetReady = savedPayrolls.Any(p => !string.IsNullOrWhiteSpace(p.DailyStatuses));

                // The result holds one row per eligible employee. Saved rows whose employee is not
                // eligible this month are left out. Example: eligible {A, B}, saved {B, C} gives
                // B's saved row plus a new row for A.
                List<MonthlyPayroll> mergedPayrolls = [];
                foreach (Employee emp in companyEmployees)
                {
                    // If several saved rows share an employee id, the first one in savedPayrolls
                    // is used.
                    MonthlyPayroll? existing = savedPayrolls.FirstOrDefault(p => p.EmployeeId == emp.Id);
                    if (existing == null)
                    {
                        // A new unsaved row takes the current tax constants as its applied rates.
                        // The ESV rate is the disabled-person rate when the employee is flagged
                        // IsDisabled.
                        existing = new MonthlyPayroll
                        {
                            CompanyId = currentCompId,
                            EmployeeId = emp.Id,
                            Employee = emp,
                            Year = selectedYear,
                            Month = selectedMonth,
                            AppliedPdfoRate = TaxConstants.PdfoRate,
                            AppliedVzRate = TaxConstants.MilitaryTaxRate,
                            AppliedEsvRate = emp.IsDisabled ? TaxConstants.EsvDisabledRate : TaxConstants.EsvRate,
                            AppliedMinWage = TaxConstants.MinWage,
                            AppliedAdvancePercent = TaxConstants.DefaultAdvancePercent
                        };
                    }
                    else
                    {
                        // The freshly loaded employee is attached to the saved row.
                        // CalculateAdvances skips rows whose Employee is null.
                        existing.Employee = emp;
                    }
                    mergedPayrolls.Add(existing);
                }
                // The list is assigned whole, not mutated, so the tabs get a new instance and the
                // old list is left as it was.
                monthlyPayrolls = mergedPayrolls;
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are dropped silently, so only the failure of the
            // newest request is shown.
            if (version == _currentLoadVersion)
            {
                Toast.ShowError($"Помилка завантаження зарплати: {ex.Message}", "Помилка");
            }
        }
        finally
        {
            // A stale load leaves isLoading alone, because the newer load is still running and
            // will clear it.
            if (version == _currentLoadVersion)
            {
                isLoading = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Like LoadSalaryDataAsync, only the newest load applies its results and resets isLoading. It
    /// has no catch, so an exception is passed on to the caller. It also does not call StateHasChanged
    /// itself, so callers that run outside an event handler must request the re-render.
    /// </summary>
    private async Task LoadYearlyDataAsync()
    {
        int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
        // With no company it returns before bumping the version, leaving the current lists, the
        // loading flag and any in-flight load untouched.
        if (currentCompId <= 0) { return; }

        // This shares the counter with monthly loads, so switching mode mid-load discards
        // whichever load started first.
        int version = ++_currentLoadVersion;
        isLoading = true;

        try
        {
            var employees = await SalaryService.GetCompanyEmployeesAsync(currentCompId);
            var payrolls = await SalaryService.GetYearlyPayrollsAsync(currentCompId, selectedYear);
            // A superseded load returns here without publishing. The finally block still runs, but
            // it skips the flag reset.
            if (version != _currentLoadVersion) return;
            companyEmployees = employees;
            yearlyPayrolls = payrolls;
        }
        finally
        {
            // Only the newest load clears the flag. A stale one returning through an exception
            // also leaves it set.
            if (version == _currentLoadVersion) isLoading = false;
        }
    }
    
    // --- Логіка Табуляції Авансу ---
    
    private void CalculateAdvances()
    {
        // Advances need the saved timesheet, because each row's DailyStatuses is passed to the
        // calculation.
        if (!isTimesheetReady)
        {
            Toast.ShowError("Спочатку збережіть Табель за цей місяць!", "Помилка");
            return;
        }

        // Отримуємо параметри округлення готівки з налаштувань підприємства
        CashRoundingType rounding = CompanyContext.CurrentCompany?.CashRounding ?? CashRoundingType.RoundTo1Hryvnia;

        // Обчислюємо суму аванса для кожного працівника
        foreach (MonthlyPayroll p in monthlyPayrolls)
        {
            // Rows are changed in place by the service. Rows without an attached employee keep
            // their previous advance values.
            if (p.Employee == null) { continue; }
            
            // Rounding follows the company's cash setting. It falls back to rounding to one
            // hryvnia when there is no current company or no setting.
            SalaryService.CalculateEmployeeAdvance(p, p.Employee, selectedYear, selectedMonth, p.DailyStatuses, rounding);
        }

        // The success message appears whenever the timesheet check passes, even if every row was
        // skipped.
        Toast.ShowSuccess("Аванс успішно розраховано!", "Успішно");
    }

    /// <summary>
    /// Only the five advance fields of the in-memory rows are zeroed. Nothing is stored until the
    /// advance is saved.
    /// </summary>
    private void ClearAdvance()
    {
        foreach (var p in monthlyPayrolls)
        {
            p.AdvanceGross = 0;
            p.AdvancePdfo = 0;
            p.AdvanceVz = 0;
            p.AdvanceEsv = 0;
            p.AdvanceAmount = 0;
        }
        Toast.ShowInfo("Суми авансу обнулено.", "Інформація");
    }
    
    /// <summary>
    /// Unlike the advance calculation, the whole month is sent to the service as one batch, and the
    /// returned list replaces monthlyPayrolls.
    /// </summary>
    private async Task CalculateSalaries()
    {
        int currentCompId = CompanyContext.CurrentCompanyId ?? 0;
        // A null company id was already turned into 0 above, so both missing-company cases end
        // with the timesheet message.
        if (!isTimesheetReady || currentCompId == 0)
        {
            Toast.ShowError("Спочатку сформуйте та збережіть Табель за цей місяць!", "Помилка");
            return;
        }

        // The flag switches the tab to the spinner while the batch runs. As an event callback, the
        // component re-renders at the first await and again when the task completes.
        isLoading = true;

        try
        {
            // On failure the assignment never happens, and the earlier rows stay shown unchanged.
            monthlyPayrolls = await SalaryService.CalculateCompanyMonthBatchAsync(currentCompId, selectedYear, selectedMonth, monthlyPayrolls);
            Toast.ShowSuccess("Зарплату успішно розраховано (з урахуванням компенсацій та авансу)!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка розрахунку зарплати: {ex.Message}", "Помилка");
        }
        finally
        {
            // Cleared without a version check. A load that started during the calculation may
            // still be running when this runs.
            isLoading = false;
        }
    }
    
    /// <summary>
    /// Zeroes the salary accruals, deductions, rounding and ESV fields in memory only. Advance
    /// fields and the applied rates are left as they were.
    /// </summary>
    private void ClearSalary()
    {
        foreach (var p in monthlyPayrolls)
        {
            p.GrossSalary = 0;
            p.TotalAmount = 0;
            
            // Скидаємо детальні стаття нарахувань
            p.SalaryForWorkedDays = 0;
            p.MinWageSupplement = 0;
            p.IndexationAmount = 0;
            p.VacationPay = 0;
            p.VacationCompensation = 0;
            p.SickPayEmployer = 0;
            p.SickPayPfu = 0;
            
            // Скидаємо утримання та відрахування
            p.Pdfo = 0;
            p.Vz = 0;
            p.AlimonyAmount = 0;
            p.NetSalary = 0;
            
            // Скидаємо фінальне округлення
            p.RoundingRemainderOut = 0;
            p.Esv = 0;
            p.EsvDiff = 0;
        }
        Toast.ShowInfo("Розрахунок зарплати обнулено.", "Інформація");
    }

    // --- Методи збереження ---

    private async Task SaveAdvanceData()
    {
        // A null company id becomes 0, and the method returns quietly without any message.
        int compId = CompanyContext.CurrentCompanyId ?? 0;
        if (compId == 0) { return; }

        // LoadSalaryDataAsync below clears the flag too when it is the newest load. The finally
        // block covers the case where the save throws before the reload.
        isLoading = true;
        try
        {
            // After saving, the rows are reloaded so the screen shows what was stored, including
            // ids the service may assign. The success toast appears only after both steps succeed.
            await SalaryService.SaveAdvancePayrollsAsync(compId, selectedYear, selectedMonth, monthlyPayrolls);
            // Перезавантажуємо збережені дані
            await LoadSalaryDataAsync();
            Toast.ShowSuccess("Аванс успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження авансу: {ex.Message}", "Помилка");
        }
        finally
        {
            // Runs after the reload's own reset, so the spinner is hidden even if that reload was
            // superseded.
            isLoading = false;
        }
    }

    private async Task SaveSalaryData()
    {
        int compId = CompanyContext.CurrentCompanyId ?? 0;
        if (compId == 0) { return; }

        isLoading = true;
        try
        {
            // Same save, reload and toast sequence as SaveAdvanceData, but saving the monthly
            // salary rows.
            await SalaryService.SaveMonthlyPayrollsAsync(compId, selectedYear, selectedMonth, monthlyPayrolls);
            // Перезавантажуємо збережені дані
            await LoadSalaryDataAsync();
            Toast.ShowSuccess("Дані зарплати успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка збереження зарплати: {ex.Message}", "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    // --- Друк ---
    
    private async Task PrintAdvanceCashStatement(bool openAsPdf)
    {
        // Generation and opening run inside one try, so a template, converter or launcher failure
        // ends as a toast instead of an exception.
        try
        {
            Domain.Company? company = CompanyContext.CurrentCompany;
            // With no company or no rows, nothing is generated and no message is shown.
            if (company == null || !monthlyPayrolls.Any()) { return; }

            string formatDesc = openAsPdf ? "PDF" : "Word";
            Toast.ShowInfo($"Формування відомості авансу ({formatDesc})...", "Інформація");

            // Prints every loaded row as an advance statement. The format label is reused in the
            // toast and in the title of the opened file.
            await FileLauncherService.OpenAsync(ElbeDor.Services.PdfTemplates.CashPaymentStatementDocxService.Generate(
                company,
                monthlyPayrolls,
                selectedMonth,
                selectedYear,
                isAdvance: true,
                openAsPdf: openAsPdf,
                converter: DocConverter), 
                $"Відомість авансу ({formatDesc})");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка формування відомості: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Same flow as PrintAdvanceCashStatement, but with isAdvance false so the salary amounts are
    /// printed.
    /// </summary>
    private async Task PrintSalaryCashStatement(bool openAsPdf)
    {
        try
        {
            Domain.Company? company = CompanyContext.CurrentCompany;
            if (company == null || !monthlyPayrolls.Any()) { return; }

            string formatDesc = openAsPdf ? "PDF" : "Word";
            Toast.ShowInfo($"Формування відомості зарплати ({formatDesc})...", "Інформація");

            await FileLauncherService.OpenAsync(ElbeDor.Services.PdfTemplates.CashPaymentStatementDocxService.Generate(
                company,
                monthlyPayrolls,
                selectedMonth,
                selectedYear,
                isAdvance: false,
                openAsPdf: openAsPdf,
                converter: DocConverter), 
                $"Відомість зарплати ({formatDesc})");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка формування відомості: {ex.Message}", "Помилка");
        }
    }

    private async Task PrintSettlementSlip(MonthlyPayroll payroll)
    {
        try
        {
            Domain.Company? company = CompanyContext.CurrentCompany;
            // Only the loaded list is searched here, with no database fallback. An employee
            // outside the loaded month makes the method return silently.
            Employee? emp = companyEmployees.FirstOrDefault(e => e.Id == payroll.EmployeeId);
            if (company == null || emp == null) { return; }

            Toast.ShowInfo("Формування розрахункового листка...", "Інформація");

            (decimal daysYear, decimal daysUsed, int daysLeft) = await VacationService.GetVacationBalanceAsync(emp.Id);
            // Of the three balance values, only daysLeft is passed to the slip template.
            await FileLauncherService.OpenAsync(ElbeDor.Services.PdfTemplates.DismissalSettlementSlipPdfTemplate.GeneratePdf(
                company,
                emp,
                payroll,
                daysLeft),
                "Розрахунковий листок");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка друку: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Prints a one-row cash statement for a single dismissed employee, always opened as PDF.
    /// </summary>
    private async Task PrintDismissalPayoutStatement(MonthlyPayroll payroll)
    {
        try
        {
            Domain.Company? company = CompanyContext.CurrentCompany;
            if (company == null) { return; }

            // Шукаємо працівника у списку
            Employee? emp = companyEmployees.FirstOrDefault(e => e.Id == payroll.EmployeeId);
            // The loaded list may lack this employee, for example after a yearly load. The
            // employee is then fetched by id through the service.
            if (emp == null)
            {
                // Якщо раптом немає в списку, підтягуємо з БД з Person:
                emp = await SalaryService.GetEmployeeWithPersonAsync(payroll.EmployeeId);
            }

            if (emp != null)
            {
                Toast.ShowInfo("Формування платіжної відомості на виплату в день звільнення...", "Інформація");
                // Without a dismissal date the statement is dated today.
                DateTime exitDate = emp.DismissalDate ?? DateTime.Today;
                
                // Wrapping the row in a list lets the multi-row statement generator print a single
                // employee.
                List<MonthlyPayroll> singlePayrollList = [payroll];

                // The statement number is "Р-" followed by the employee id. Example: employee 42
                // gets "Р-42".
                await FileLauncherService.OpenAsync(ElbeDor.Services.PdfTemplates.CashPaymentStatementDocxService.Generate(
                    company,
                    singlePayrollList,
                    selectedMonth,
                    selectedYear,
                    isAdvance: false,
                    statementNumber: $"Р-{emp.Id}",
                    paymentDate: exitDate,
                    openAsPdf: true,
                    converter: DocConverter),
                "Платіжна відомість розрахунку при звільненні");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка друку відомості розрахунку: {ex.Message}", "Помилка");
        }
    }

    /// <summary>
    /// Uses the same employee lookup and fallback fetch as the dismissal statement, then prints the
    /// alimony report for the selected month and year.
    /// </summary>
    private async Task PrintAlimonyReport(MonthlyPayroll payroll)
    {
        try
        {
            Domain.Company? company = CompanyContext.CurrentCompany;
            
            // Шукаємо працівника в завантаженому списку
            Employee? emp = companyEmployees.FirstOrDefault(e => e.Id == payroll.EmployeeId);
            
            // Якщо немає в списку, підтягуємо окремо
            if (emp == null)
            {
                emp = await SalaryService.GetEmployeeWithPersonAsync(payroll.EmployeeId);
            }

            // When either the company or the employee is missing, it returns silently without any
            // toast.
            if (company != null && emp != null)
            {
                Toast.ShowInfo("Формування звіту по аліментах...", "Інформація");
                await FileLauncherService.OpenAsync(ElbeDor.Services.PdfTemplates.AlimonyReportPdfTemplate.GeneratePdf(
                    company,
                    emp,
                    payroll,
                    selectedMonth,
                    selectedYear),
                    "Звіт до ДВС");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Помилка друку: {ex.Message}", "Помилка");
        }
    }

    // --- Допоміжні методи ---

    private string GetMonthName(int month) => month switch
    {
        1 => "Січень",
        2 => "Лютий",
        3 => "Березень",
        4 => "Квітень",
        5 => "Травень",
        6 => "Червень",
        7 => "Липень",
        8 => "Серпень",
        9 => "Вересень",
        10 => "Жовтень",
        11 => "Листопад",
        12 => "Грудень",
        _ => ""
    };

    /// <summary>
    /// Called when the component leaves the render tree.
    /// </summary>
    public void Dispose()
    {
        // Without this, the context service's event would keep a reference to this instance and
        // would keep calling its handler after removal.
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
    }

}

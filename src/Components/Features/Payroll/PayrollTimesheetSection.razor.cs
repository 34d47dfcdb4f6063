/*
 * Blazor section that loads, edits, auto-fills, saves and exports a monthly employee timesheet for
 * the company selected in the shared company context. On init it subscribes to company changes,
 * picks the month and year from the parameters or from today, and loads the employees and their
 * per-day codes through TimesheetService. A version counter lets only the most recent load write
 * its results, so a load that finishes after a company switch cannot overwrite newer data. Cell
 * edits change the timesheetData lists in place, and saving and export read activeEmployees and
 * timesheetData as they currently stand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.Export;
using ElbeDor.Services.PdfTemplates;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Components.Features.Payroll;

public partial class PayrollTimesheetSection : IDisposable
{
    [Inject] private IDocumentConverterService DocConverter { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;
    [Inject] private TimesheetService TimesheetService { get; set; } = default!;

    [Parameter] public List<Company> Companies { get; set; } = new();

    [Parameter] public int InitialCompanyId { get; set; }
    [Parameter] public int InitialMonth { get; set; }
    [Parameter] public int InitialYear { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }

    private int selectedMonth;
    private int selectedYear;
    private bool isLoading;
    /// <summary>
    /// Incremented by each load that reaches the service; the load keeps its own copy and compares
    /// it before touching any state.
    /// </summary>
    private int _currentLoadVersion = 0;

    private List<Employee> activeEmployees = new();
    /// <summary>
    /// Keyed by employee id; each list holds one code string per day of the month, indexed from 0.
    /// </summary>
    private Dictionary<int, List<string>> timesheetData = new();

    protected override async Task OnInitializedAsync()
    {
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;

        // A zero or negative parameter falls back to the current date's month or year.
        selectedMonth = InitialMonth > 0 ? InitialMonth : DateTime.Today.Month;
        selectedYear = InitialYear > 0 ? InitialYear : DateTime.Today.Year;

        await LoadTimesheetAsync();
    }

    private async void HandleGlobalCompanyChanged()
    {
        // InvokeAsync runs the reload on the component's dispatcher, because the event can be
        // raised from outside it.
        await InvokeAsync(async () => {
            await LoadTimesheetAsync();
            StateHasChanged();
        });
    }

    private async Task LoadTimesheetAsync()
    {
        int currentCompId = CompanyContext.CurrentCompanyId ?? 0;

        // With no company selected the grid is emptied and no service call is made.
        if (currentCompId == 0)
        {
            activeEmployees.Clear();
            timesheetData.Clear();
            isLoading = false;
            return;
        }

        // Example: load A takes version 1, then a company switch starts load B with version 2;
        // when A finishes, 1 != 2, so its data, error toast and isLoading reset are all dropped
        // and B decides them.
        var version = ++_currentLoadVersion;
        isLoading = true;

        try
        {
            var employees = await TimesheetService.GetActiveEmployeesForMonthAsync(currentCompId, selectedYear, selectedMonth);
            var loaded = await TimesheetService.LoadTimesheetDataAsync(currentCompId, selectedYear, selectedMonth, employees);

            if (version == _currentLoadVersion)
            {
                activeEmployees = employees;
                timesheetData = loaded;
            }
        }
        catch (Exception ex)
        {
            if (version == _currentLoadVersion) Toast.ShowError("Помилка завантаження табеля: " + ex.Message, "Помилка");
        }
        finally
        {
            if (version == _currentLoadVersion)
            {
                isLoading = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Forces the stored list to exactly daysInMonth entries. A missing or null entry becomes a
    /// list of empty strings, a short list is padded in place, and a longer list is replaced by a
    /// truncated copy, so 31 entries shown in a 30-day month become 30. The returned list is the
    /// stored one, so the caller's writes reach timesheetData.
    /// </summary>
    private List<string> GetEmployeeDays(int empId, int daysInMonth)
    {
        if (!timesheetData.TryGetValue(empId, out var days) || days == null)
        {
            days = Enumerable.Repeat("", daysInMonth).ToList();
            timesheetData[empId] = days;
        }
        while (days.Count < daysInMonth) days.Add("");
        if (days.Count > daysInMonth)
        {
            days = days.Take(daysInMonth).ToList();
            timesheetData[empId] = days;
        }
        return days;
    }

    private void OnDayChanged(int empId, int dayIdx, string? newVal, int daysInMonth)
    {
        var days = GetEmployeeDays(empId, daysInMonth);
        // Indexes outside the month are ignored without any message.
        if (dayIdx >= 0 && dayIdx < days.Count)
        {
            // Null becomes empty, and the value is uppercased and trimmed, so " в " is stored as
            // "В" and matches the colour switch.
            days[dayIdx] = (newVal ?? "").ToUpper().Trim();
            StateHasChanged();
        }
    }

    private async Task AutoFillCalendar()
    {
        int companyId = CompanyContext.CurrentCompanyId ?? 0;
        if (companyId == 0) return;

        isLoading = true;
        try
        {
            // Replaces the whole dictionary, so manual edits that were not saved are discarded.
            timesheetData = await TimesheetService.GenerateAutoFilledNormAsync(companyId, selectedYear, selectedMonth, activeEmployees);
            Toast.ShowSuccess("Табель заповнено за нормою з урахуванням ставок працівників!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка автозаповнення: " + ex.Message, "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task SaveTimesheet()
    {
        int companyId = CompanyContext.CurrentCompanyId ?? 0;
        if (companyId == 0) return;

        isLoading = true;
        try
        {
            await TimesheetService.SaveTimesheetAsync(companyId, selectedYear, selectedMonth, activeEmployees, timesheetData);
            Toast.ShowSuccess("Табель успішно збережено!", "Успішно");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження табеля: " + ex.Message, "Помилка");
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Maps a day code to a CSS class; any code not listed gets "text-main".
    /// </summary>
    private string GetCellTextColorClass(string val) => val switch {
        "В" => "text-danger",
        "ТН" or "ВВ" or "ВЧ" => "text-primary",
        "0" => "text-muted opacity-50",
        _ => "text-main"
    };

    private string GetDayOfWeekShort(DayOfWeek dow) => dow switch {
        DayOfWeek.Monday => "Пн",
        DayOfWeek.Tuesday => "Вт",
        DayOfWeek.Wednesday => "Ср",
        DayOfWeek.Thursday => "Чт",
        DayOfWeek.Friday => "Пт",
        DayOfWeek.Saturday => "Сб",
        DayOfWeek.Sunday => "Нд",
        _ => ""
    };

    private async Task GenerateTimesheet(bool asPdf)
    {
        var company = CompanyContext.CurrentCompany;
        if (company == null) return;

        try
        {
            var monthlyPayrolls = await TimesheetService.GetMonthlyPayrollsWithDetailsAsync(company.Id, selectedYear, selectedMonth);

            var format = asPdf ? "PDF" : "Word";
            Toast.ShowInfo($"Формування {format}-табеля форми П-5...", "Інформація");

            // Combines the fetched payroll records with activeEmployees as currently loaded; asPdf
            // chooses the output format of the П-5 form.
            var result = TimeSheetDocxService.Generate(company, monthlyPayrolls, activeEmployees, selectedMonth, selectedYear, asPdf, DocConverter);
            await Services.Export.FileLauncherService.OpenAsync(result, $"Табель форми П-5 ({format})");
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка генерації табеля: " + ex.Message, "Помилка");
        }
    }

    public void Dispose()
    {
        // Detaches the handler so that later company changes no longer reload this disposed
        // component.
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
    }
}

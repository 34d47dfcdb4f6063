/*
 * Backs a tab that lists a company's sick leave records, filters them by employee name or
 * certificate number, and edits one record at a time in a modal. Every change to the employee,
 * dates or reason type goes through RecalculateAsync, which resets the description from the
 * maternity flag and has SickLeaveService fill in the computed day and amount fields on
 * currentSickLeave. Saving recalculates once more, persists, closes the modal and reloads the
 * list. Deleting goes through a confirmation prompt that holds the chosen item in itemToDelete,
 * and a separate action builds a PFU PDF for a record and opens it.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.Export;
using ElbeDor.Services.PdfTemplates;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using static ElbeDor.Services.SickLeaveService;

namespace ElbeDor.Components.Features.VacationsSickLeaves;

public partial class SickLeavesTab
{
    [Parameter]
    public int CompanyId { get; set; }

    [Parameter]
    public List<Employee> Employees { get; set; } = [];

    /// <summary>
    /// Records for the current company, replaced as a whole on each reload.
    /// </summary>
    private List<SickLeave> sickLeaves = [];
    /// <summary>
    /// Working copy edited in the modal; EditSickLeave fills a fresh instance, so edits never touch
    /// the listed item until saved and reloaded.
    /// </summary>
    private SickLeave currentSickLeave = new();
    private SickLeave? itemToDelete;
    private string searchQuery = "";

    private bool isModalOpen;
    private bool isEditMode;
    private bool isDeletePromptOpen;

    /// <summary>
    /// Description is rebuilt from this flag on every recalculation, so any other Description text
    /// is overwritten.
    /// </summary>
    private bool isMaternityLeave;
    private string empSearchQuery = "";
    private bool isEmpDropdownOpen;

    /// <summary>
    /// Null when EmployeeId is 0 or not found in Employees.
    /// </summary>
    private Employee? SelectedEmployee => Employees.FirstOrDefault(e => e.Id == currentSickLeave.EmployeeId);

    /// <summary>
    /// A blank query passes every record; otherwise a record is kept if its employee's full name or
    /// its certificate number contains the query, ignoring case.
    /// </summary>
    private List<SickLeave> FilteredSickLeaves =>
        [.. sickLeaves.Where(s =>
            string.IsNullOrWhiteSpace(searchQuery) ||
            (s.Employee?.FullName != null && s.Employee.FullName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrEmpty(s.CertificateNumber) && s.CertificateNumber.Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
        )];

    /// <summary>
    /// Runs on every parameter update, so a new CompanyId refreshes the list.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        // A CompanyId of 0 or less clears the list without calling the service, and a null result
        // becomes an empty list.
        if (CompanyId > 0)
        {
            var items = await SickLeaveService.GetSickLeavesAsync(CompanyId);
            sickLeaves = items ?? [];
        }
        else
        {
            sickLeaves.Clear();
        }
    }

    private async Task ShowAddModal()
    {
        isEditMode = false;
        isMaternityLeave = false;
        empSearchQuery = "";
        isEmpDropdownOpen = false;

        // Defaults to the first employee, or 0 when Employees is empty, and an end date four days
        // after today; dates keep the local calendar day but are marked UTC.
        currentSickLeave = new SickLeave
        {
            CompanyId = CompanyId,
            EmployeeId = Employees.FirstOrDefault()?.Id ?? 0,
            StartDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc),
            EndDate = DateTime.SpecifyKind(DateTime.Today.AddDays(4), DateTimeKind.Utc),
            SeniorityPercent = 100,
            HasSeniorityLessThan6Months = false,
            Description = ""
        };

        // Computed before the modal opens so it shows figures at once.
        await RecalculateAsync();
        isModalOpen = true;
    }

    private async Task EditSickLeave(SickLeave item)
    {
        isEditMode = true;
        isMaternityLeave = SickLeaveService.IsMaternity(item);
        empSearchQuery = "";
        isEmpDropdownOpen = false;

        // Maternity records are forced to a seniority percent of 100.
        currentSickLeave = new SickLeave
        {
            Id = item.Id,
            CompanyId = item.CompanyId,
            EmployeeId = item.EmployeeId,
            CertificateNumber = item.CertificateNumber,
            StartDate = DateTime.SpecifyKind(item.StartDate.Date, DateTimeKind.Utc),
            EndDate = DateTime.SpecifyKind(item.EndDate.Date, DateTimeKind.Utc),
            SeniorityPercent = isMaternityLeave ? 100 : item.SeniorityPercent,
            HasSeniorityLessThan6Months = item.HasSeniorityLessThan6Months,
            TotalDays = item.TotalDays,
            EmployerDays = item.EmployerDays,
            PfuDays = item.PfuDays,
            AverageDailySalary = item.AverageDailySalary,
            EmployerAmount = item.EmployerAmount,
            PfuAmount = item.PfuAmount,
            TotalAmount = item.TotalAmount,
            Description = item.Description
        };

        await RecalculateAsync();
        isModalOpen = true;
    }

    private async Task OnReasonTypeChanged(ChangeEventArgs e)
    {
        var value = e.Value?.ToString();
        // Only the value "maternity" sets the flag; any other value, including null, clears it.
        isMaternityLeave = value == "maternity";

        currentSickLeave.Description = isMaternityLeave ? "Вагітність та пологи" : "";
        if (isMaternityLeave)
        {
            currentSickLeave.SeniorityPercent = 100;
        }

        await RecalculateAsync();
    }

    private IEnumerable<Employee> GetFilteredEmployees()
    {
        if (string.IsNullOrWhiteSpace(empSearchQuery))
        {
            // With no query, the first eight employees are offered.
            return Employees.Take(8);
        }

        // Name and position are matched in lowercase, while the tax ID is matched against the
        // trimmed, lowercased query as is; at most eight results are returned.
        var q = empSearchQuery.Trim().ToLowerInvariant();
        return Employees
            .Where(e =>
                (e.FullName != null && e.FullName.ToLowerInvariant().Contains(q)) ||
                (e.Person != null && !string.IsNullOrEmpty(e.Person.TaxId) && e.Person.TaxId.Contains(q)) ||
                (!string.IsNullOrEmpty(e.Position) && e.Position.ToLowerInvariant().Contains(q))
            )
            .Take(8);
    }

    private void OnEmpSearchInput(ChangeEventArgs e)
    {
        empSearchQuery = e.Value?.ToString() ?? "";
        isEmpDropdownOpen = true;
    }

    private async Task CloseEmpDropdownDelayed()
    {
        // Waits 200 ms before closing the dropdown.
        await Task.Delay(200);
        isEmpDropdownOpen = false;
    }

    private async Task SelectEmployee(Employee emp)
    {
        currentSickLeave.EmployeeId = emp.Id;
        empSearchQuery = "";
        isEmpDropdownOpen = false;
        await RecalculateAsync();
    }

    private void ClearSelectedEmployee()
    {
        currentSickLeave.EmployeeId = 0;
        empSearchQuery = "";
        isEmpDropdownOpen = true;
    }

    private async Task OnStartDateChanged(ChangeEventArgs e)
    {
        // Unparseable input is ignored and the previous date stays; only the date part is kept,
        // marked UTC.
        if (DateTime.TryParse(e.Value?.ToString(), out var dt))
        {
            currentSickLeave.StartDate = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            await RecalculateAsync();
        }
    }

    private async Task OnEndDateChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var dt))
        {
            currentSickLeave.EndDate = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            await RecalculateAsync();
        }
    }

    private async Task RecalculateAsync()
    {
        currentSickLeave.Description = isMaternityLeave ? "Вагітність та пологи" : "";
        await SickLeaveService.CalculateSickLeaveAmountsAsync(currentSickLeave);
    }

    private void Recalculate()
    {
        // The task is discarded, so this returns before the amounts are computed.
        _ = RecalculateAsync();
    }

    private async Task SaveSickLeave()
    {
        // TotalDays comes from the last calculation, so a zero or negative value blocks saving.
        if (currentSickLeave.EmployeeId <= 0 || currentSickLeave.TotalDays <= 0)
        {
            Toast.ShowWarning("Оберіть працівника та коректний період непрацездатності.", "Увага");
            return;
        }

        try
        {
            // Recomputed right before saving so stored amounts match the current inputs.
            currentSickLeave.Description = isMaternityLeave ? "Вагітність та пологи" : "";
            await SickLeaveService.CalculateSickLeaveAmountsAsync(currentSickLeave);
            await SickLeaveService.SaveSickLeaveAsync(currentSickLeave);

            // Edit mode takes priority in choosing the message, then maternity, then the plain
            // case.
            Toast.ShowSuccess(
                isEditMode ? "Лікарняний лист оновлено!" :
                isMaternityLeave ? "Декретний лікарняний лист оформлено (100% ПФУ)!" :
                "Лікарняний лист оформлено!",
                "Успішно");

            isModalOpen = false;
            // On error the modal stays open with the entered data.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка збереження: " + ex.Message, "Помилка");
        }
    }

    private void PromptDelete(SickLeave item)
    {
        itemToDelete = item;
        isDeletePromptOpen = true;
    }

    private async Task ConfirmDelete()
    {
        // With no item chosen, confirming does nothing.
        if (itemToDelete != null)
        {
            try
            {
                await SickLeaveService.DeleteSickLeaveAsync(itemToDelete.Id);
                isDeletePromptOpen = false;
                itemToDelete = null;
                Toast.ShowSuccess("Лікарняний видалено.", "Успішно");
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                // The prompt closes but itemToDelete stays set.
                isDeletePromptOpen = false;
                Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
            }
        }
    }

    private async Task PrintPfuPdf(SickLeave item)
    {
        try
        {
            // Looks up the current company among all companies; if it is not found, nothing is
            // generated and no message is shown.
            var companies = await CompanyService.GetCompaniesAsync(false, false);
            var company = companies.FirstOrDefault(c => c.Id == CompanyId);
            if (company != null)
            {
                Toast.ShowInfo("Формування заявки до ПФУ (PDF)...", "Інформація");
                // GeneratePdf returns a file path that FileLauncherService then opens.
                var path = SickLeavePdfTemplate.GeneratePdf(company, item);
                await FileLauncherService.OpenAsync(path, "Заявка-розрахунок ПФУ");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError("Помилка друку заявки ПФУ: " + ex.Message, "Помилка");
        }
    }
}

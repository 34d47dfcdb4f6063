/*
 * Lists vacation records for the company given by CompanyId and lets the user register a new
 * record from a pending employee document, delete a record, or print an average-salary breakdown
 * as a PDF. OnParametersSetAsync loads the records, then fetches pending documents, leaving out
 * those already linked to a record that is not cancelled. ShowAddModal resets the shared modal
 * state (currentVacation, the mode flags and calculationDetail). OnApplicationSelected then fills
 * currentVacation according to the document type and calls Recalculate, which the date handlers
 * also call to refresh the day count and pay. SaveVacation and ConfirmDelete share the isSaving
 * flag to block repeated clicks, and both reload the lists on success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Components.Features.VacationsSickLeaves
{
    public partial class VacationsTab : ComponentBase
    {
        /// <summary>
        /// A value of zero or less makes LoadDataAsync clear both lists instead of querying the
        /// service.
        /// </summary>
        [Parameter] public int CompanyId { get; set; }
        [Parameter] public List<Employee> Employees { get; set; } = new();

        /// <summary>
        /// Breakdown from the last successful paid recalculation. It is null after a reset, for
        /// unpaid leave or for a reversed date range, and while null PrintCurrentBreakdownPdfAsync
        /// does nothing.
        /// </summary>
        private ElbeDor.Domain.VacationCalculationDetailDto? calculationDetail;
        /// <summary>
        /// Record chosen in PromptDelete that is waiting for confirmation in ConfirmDelete.
        /// </summary>
        private ElbeDor.Domain.VacationSchedule? itemToDelete;
        /// <summary>
        /// Id of the pending document picked in the modal; 0 means none is picked.
        /// </summary>
        private int selectedApplicationId;
        private bool isModalOpen;
        private bool isDeletePromptOpen;
        /// <summary>
        /// Set from the document type in OnApplicationSelected. A document cannot be both a
        /// dismissal order and an unpaid application, so at most one of this flag and
        /// isCompensationMode is true.
        /// </summary>
        private bool isUnpaidMode;
        private bool isCompensationMode;
        /// <summary>
        /// Shared guard for saving and deleting, so a second click while a request runs is ignored.
        /// </summary>
        private bool isSaving;

        private List<VacationSchedule> vacations = new();
        private List<ElbeDor.Domain.GeneratedDocument> pendingApplications = new();
        /// <summary>
        /// Record being edited in the modal; ShowAddModal replaces it with a fresh object each time
        /// the dialog opens.
        /// </summary>
        private ElbeDor.Domain.VacationSchedule currentVacation = new();
        private string searchQuery = "";

        /// <summary>
        /// Recomputed on every access. A blank query returns all records; otherwise a record
        /// matches if its employee name, order number or reason note contains the query, ignoring
        /// case. A null field is skipped rather than throwing.
        /// </summary>
        private List<ElbeDor.Domain.VacationSchedule> FilteredVacations =>
            vacations.Where(v =>
                string.IsNullOrWhiteSpace(searchQuery) ||
                (v.Employee?.FullName != null && v.Employee.FullName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(v.OrderNumber) && v.OrderNumber.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(v.ReasonNote) && v.ReasonNote.Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
            ).ToList();

        /// <summary>
        /// Runs on every parameter update, so a change of CompanyId reloads both lists.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            if (CompanyId > 0)
            {
                vacations = await VacationService.GetVacationsAsync(CompanyId);
                // Ids of application documents already tied to a record that is not cancelled. The
                // service uses them to drop those documents from the pending list, so cancelling a
                // record lets its document be registered again.
                var alreadyRegisteredDocIds = vacations
                    .Where(v => v.ApplicationDocumentId.HasValue && v.Status != ElbeDor.Domain.Enums.VacationStatus.Cancelled)
                    .Select(v => v.ApplicationDocumentId!.Value)
                    .ToList();
                pendingApplications = await VacationService.GetPendingApplicationsAsync(CompanyId, alreadyRegisteredDocIds);
            }
            else
            {
                vacations.Clear();
                pendingApplications.Clear();
            }
        }
        /// <summary>
        /// Balance figures for the selected employee. They are filled by GetVacationBalanceAsync in
        /// OnApplicationSelected and in Recalculate.
        /// </summary>
        private int vacationEarned, vacationUsed, vacationBalance;

        // ==========================================
        // ОПЕРАЦІЇ ТА ВАЛІДАЦІЯ
        // ==========================================
        private void ShowAddModal()
        {
            // Every piece of modal state is reset so nothing leaks from the previous dialog. The
            // default is annual paid leave starting today; AddDays(13) with inclusive counting
            // gives 14 days.
            selectedApplicationId = 0;
            calculationDetail = null;
            isUnpaidMode = false;
            isCompensationMode = false;
            isSaving = false;
            currentVacation = new ElbeDor.Domain.VacationSchedule
            {
                CompanyId = CompanyId,
                LeaveType = ElbeDor.Domain.Enums.LeaveType.AnnualPaid,
                StartDate = DateTime.Today,
                EndDate = DateTime.Today.AddDays(13),
                Year = DateTime.Today.Year,
                Status = ElbeDor.Domain.Enums.VacationStatus.Calculated,
                ReasonNote = null
            };
            isModalOpen = true;
        }

        private async Task OnApplicationSelected()
        {
            // If no document matches, or the document has no employee, nothing changes and no
            // recalculation runs.
            var app = pendingApplications.FirstOrDefault(a => a.Id == selectedApplicationId);
            if (app != null && app.EmployeeId.HasValue)
            {
                currentVacation.EmployeeId = app.EmployeeId.Value;
                isCompensationMode = app.Type == ElbeDor.Domain.DocumentType.DismissalOrder;
                isUnpaidMode = app.Type == ElbeDor.Domain.DocumentType.UnpaidVacationApplication;

                // Falls back to the creation date when the document has no effective date.
                var effDate = app.EffectiveDate ?? app.CreatedAt;

                // Links and status from a previously selected document are cleared first.
                currentVacation.ApplicationDocumentId = null;
                currentVacation.OrderDocumentId = null;
                currentVacation.OrderNumber = null;
                currentVacation.OrderDate = default;
                currentVacation.Status = ElbeDor.Domain.Enums.VacationStatus.Calculated;

                // For a dismissal order, the record is linked as an order rather than an
                // application and is approved at once. Its start and end both fall on the
                // dismissal date.
                if (isCompensationMode)
                {
                    // РЕЖИМ КОМПЕНСАЦІЇ ПРИ ЗВІЛЬНЕННІ (Наказ про звільнення)
                    currentVacation.LeaveType = ElbeDor.Domain.Enums.LeaveType.Compensation;
                    currentVacation.OrderDocumentId = app.Id;
                    currentVacation.OrderNumber = app.DocumentNumber;
                    currentVacation.OrderDate = app.CreatedAt;
                    currentVacation.Status = ElbeDor.Domain.Enums.VacationStatus.Approved;
                    // Підстава — примітка наказу або його номер
                    var dismissalNote = !string.IsNullOrWhiteSpace(app.Notes) ? app.Notes : "Наказ про звільнення № " + app.DocumentNumber;
                    currentVacation.ReasonNote = dismissalNote;

                    currentVacation.StartDate = effDate.Date;
                    currentVacation.EndDate = effDate.Date;

                    // Залишок днів відпустки — типова кількість днів компенсації

                    (vacationEarned, vacationUsed, vacationBalance) = await VacationService.GetVacationBalanceAsync(app.EmployeeId.Value);

                    // The day count comes from the document when that value is zero or more;
                    // otherwise it is the leave balance, floored at zero. For example, a balance
                    // of -3 gives 0 days.
                    currentVacation.DaysCount = app.DurationDays.HasValue && app.DurationDays.Value >= 0
                        ? app.DurationDays.Value
                        : Math.Max(0, vacationBalance);
                }
                else if (isUnpaidMode)
                {
                    // РЕЖИМ ВІДПУСТКИ БЕЗ ЗБЕРЕЖЕННЯ ЗП (Заява)
                    currentVacation.ApplicationDocumentId = app.Id;
                    currentVacation.LeaveType = ElbeDor.Domain.Enums.LeaveType.UnpaidAgreement;
                    var unpaidNote = !string.IsNullOrWhiteSpace(app.Notes) ? app.Notes : "ст. 26 КЗпП України (воєнний стан)";
                    currentVacation.ReasonNote = unpaidNote;
                    currentVacation.StartDate = effDate.Date;
                    // Defaults to 14 days when the document gives none. The end date is inclusive,
                    // so a start on 1 June with 14 days ends on 14 June.
                    var unpaidDays = app.DurationDays ?? 14; currentVacation.EndDate = effDate.Date.AddDays(unpaidDays - 1);
                    currentVacation.DaysCount = unpaidDays;
                }
                else
                {
                    // РЕЖИМ ЗВИЧАЙНОЇ ЩОРІЧНОЇ ВІДПУСТКИ
                    currentVacation.ApplicationDocumentId = app.Id;
                    currentVacation.LeaveType = ElbeDor.Domain.Enums.LeaveType.AnnualPaid;
                    // Підстава для щорічної відпустки автоматично не заповнюється.
                    currentVacation.ReasonNote = null;
                    currentVacation.StartDate = effDate.Date;
                    var paidDays = app.DurationDays ?? 14; currentVacation.EndDate = effDate.Date.AddDays(paidDays - 1);
                    // Same inclusive arithmetic as the unpaid branch, so the count Recalculate
                    // derives from the dates equals paidDays when paidDays is positive.
                    currentVacation.DaysCount = paidDays;
                }

                // Outside compensation mode, Recalculate recomputes DaysCount from the dates. A
                // document duration of 0 gives an end date one day before the start, which
                // Recalculate treats as a reversed range and sets to zero days.
                await Recalculate();
            }
        }

        /// <summary>
        /// Runs when the user switches between unpaid leave types, and fills in the matching legal
        /// reason template.
        /// </summary>
        private void OnUnpaidLeaveTypeChanged()
        {
            if (currentVacation.LeaveType == ElbeDor.Domain.Enums.LeaveType.UnpaidMandatory)
            {
                // Шаблон підстави підставляється лише коли поле порожнє.
                if (string.IsNullOrWhiteSpace(currentVacation.ReasonNote))
                    currentVacation.ReasonNote = "ст. 25 Закону про відпустки";
            }
            else if (currentVacation.LeaveType == ElbeDor.Domain.Enums.LeaveType.UnpaidAgreement)
            {
                // A note that is blank or contains "25" is taken to be the other type's template
                // and is replaced. This includes user-typed text that happens to contain "25".
                if (string.IsNullOrWhiteSpace(currentVacation.ReasonNote) || currentVacation.ReasonNote.Contains("25"))
                    currentVacation.ReasonNote = "ст. 26 КЗпП України (воєнний стан)";
            }
        }

        private async Task OnStartDateChanged(ChangeEventArgs e)
        {
            var raw = e.Value?.ToString();
            // Input that cannot be parsed, or a year outside 1990–2100, is ignored, leaving the
            // previous date and figures in place.
            if (DateTime.TryParse(raw, out var parsedDate) && parsedDate.Year >= 1990 && parsedDate.Year <= 2100)
            {
                // У режимі компенсації дата закінчення збігається з датою звільнення.
                currentVacation.StartDate = parsedDate.Date;
                // Compensation covers a single date, so the end date follows the start date.
                if (isCompensationMode) { currentVacation.EndDate = parsedDate.Date; }

                await Recalculate();
            }
        }

        private async Task OnEndDateChanged(ChangeEventArgs e)
        {
            var raw = e.Value?.ToString();
            // Same parsing and year range as OnStartDateChanged.
            if (DateTime.TryParse(raw, out var parsedDate) && parsedDate.Year >= 1990 && parsedDate.Year <= 2100)
            {
                currentVacation.EndDate = parsedDate.Date;
                await Recalculate();
            }
        }

        private async Task Recalculate()
        {
            try
            {
                // Stops before any date arithmetic or service call when a date is still the
                // default or out of range.
                if (currentVacation.StartDate.Year < 1990 || currentVacation.StartDate.Year > 2100 ||
                    currentVacation.EndDate.Year < 1990 || currentVacation.EndDate.Year > 2100)
                {
                    return;
                }

                // У режимі компенсації поля «Дата закінчення» у UI немає,
                // тож перевірка порядку дат застосовується лише до відпусток.
                if (!isCompensationMode && currentVacation.EndDate < currentVacation.StartDate)
                {
                    // Clears the figures so a reversed range shows zero days and zero pay, not
                    // stale values.
                    currentVacation.DaysCount = 0;
                    currentVacation.TotalAmount = 0m;
                    calculationDetail = null;
                    return;
                }

                if (!isCompensationMode)
                {
                    // Календарні дні включно (наприклад, з 10 по 20 травня = 11 днів).
                    currentVacation.DaysCount = (currentVacation.EndDate - currentVacation.StartDate).Days + 1;
                }
                // The year follows the start date, so leave from 28 December to 10 January is
                // filed under the earlier year.
                currentVacation.Year = currentVacation.StartDate.Year;

                // With no employee or zero days, the balance and pay are not refreshed and keep
                // their previous values.
                if (currentVacation.EmployeeId > 0 && currentVacation.DaysCount > 0)
                {
                    // These locals shadow the fields of the same names; the next three lines copy
                    // them into the fields.
                    var (vacationEarned, vacationUsed, vacationBalance) = await VacationService.GetVacationBalanceAsync(currentVacation.EmployeeId);
                    this.vacationEarned = vacationEarned;
                    this.vacationUsed = vacationUsed;
                    this.vacationBalance = vacationBalance;

                    // Відпустки без збереження ЗП — без нарахування
                    if (currentVacation.IsUnpaid)
                    {
                        // Unpaid leave still refreshes the balance above but skips the paid
                        // breakdown.
                        currentVacation.AverageDailySalary = 0m;
                        currentVacation.TotalAmount = 0m;
                        calculationDetail = null;
                        return;
                    }

                    // Passes both the day count and the end date. In compensation mode the day
                    // count is the value set in OnApplicationSelected, not one derived from the
                    // dates.
                    calculationDetail = await VacationService.GetVacationCalculationBreakdownAsync(
                        currentVacation.EmployeeId,
                        currentVacation.StartDate,
                        currentVacation.DaysCount,
                        currentVacation.EndDate);

                    // The stored daily rate and total come straight from the breakdown, so the
                    // record and the printable PDF agree.
                    currentVacation.AverageDailySalary = calculationDetail.AverageDailySalary;
                    currentVacation.TotalAmount = calculationDetail.TotalVacationPay;
                }
            }
            catch
            {
                // Ігноруємо помилки разового розрахунку
            }
        }

        private async Task SaveVacation()
        {
            // Ignores a click while a save or delete is in progress.
            if (isSaving) return;

            // Працівник не обраний
            if (currentVacation.EmployeeId <= 0)
            {
                Toast.ShowWarning("Оберіть документ працівника.", "Увага");
                return;
            }
            // Compensation skips the date-order check, matching Recalculate.
            if (!isCompensationMode && currentVacation.EndDate < currentVacation.StartDate)
            {
                Toast.ShowWarning("Дата закінчення не може бути раніше дати початку.", "Увага");
                return;
            }

            isSaving = true;
            // Renders before the await so the saving state is visible while the request runs.
            StateHasChanged();

            try
            {
                await VacationService.SaveVacationAsync(currentVacation);

                var msg = isCompensationMode ? "Компенсацію при звільненні успішно розраховано та збережено!" : "Відпустку успішно зареєстровано!";
                Toast.ShowSuccess(msg, "Успішно");
                isModalOpen = false;
                // The reload shows the new record and removes its document from the pending list.
                await LoadDataAsync(); // Оновлюємо таблицю
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка збереження: " + ex.Message, "Помилка");
            }
            finally
            {
                // Cleared in finally, so a failed save does not leave the form locked.
                isSaving = false;
                StateHasChanged();
            }
        }

        private async Task PrintCurrentBreakdownPdfAsync()
        {
            // Nothing can be printed until a paid calculation has succeeded.
            if (calculationDetail == null) return;
            try
            {
                // Loads all companies and picks the current one; if none matches, no PDF is
                // produced and no message is shown.
                var company = (await CompanyService.GetCompaniesAsync()).FirstOrDefault(c => c.Id == CompanyId);
                if (company != null)
                {
                    Toast.ShowInfo("Формування довідки-розрахунку середньої заробітної плати...", "Інформація");
                    // Відкриття у вбудованому перегляді PDF
                    await ElbeDor.Services.Export.FileLauncherService.OpenAsync(
                        ElbeDor.Services.PdfTemplates.VacationCalculationPdfTemplate.GeneratePdf(company, calculationDetail),
                        "Довідка-розрахунок середньої зарплати");
                }
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка друку: " + ex.Message, "Помилка");
            }
        }

        /// <summary>
        /// Rebuilds the breakdown from the stored employee, dates and day count instead of the
        /// stored amounts, so the figures are whatever the service returns now.
        /// </summary>
        private async Task PrintBreakdownForExistingAsync(ElbeDor.Domain.VacationSchedule item)
        {
            try
            {
                // Отримуємо повний розрахунок заробітку для збереженої відпустки
                var detail = await VacationService.GetVacationCalculationBreakdownAsync(
                    item.EmployeeId, item.StartDate, item.DaysCount, item.EndDate);

                // Uses the record's own CompanyId, not the component parameter.
                var company = (await CompanyService.GetCompaniesAsync()).FirstOrDefault(c => c.Id == item.CompanyId);
                if (company != null && detail != null)
                {
                    Toast.ShowInfo("Формування довідки-розрахунку...", "Інформація");
                    // Відкриття у вбудованому перегляді PDF
                    await ElbeDor.Services.Export.FileLauncherService.OpenAsync(
                        ElbeDor.Services.PdfTemplates.VacationCalculationPdfTemplate.GeneratePdf(company, detail),
                        "Довідка-розрахунок середньої зарплати");
                }
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка формування довідки: " + ex.Message, "Помилка");
            }
        }

        /// <summary>
        /// Non-compensation records with an order number or order document cannot be deleted.
        /// Compensation records always carry their dismissal order link, so they are exempt from
        /// this check.
        /// </summary>
        private void PromptDelete(ElbeDor.Domain.VacationSchedule item)
        {
            // Блокуємо видалення відпусток, за якими вже сформовано наказ.
            if (item.LeaveType != ElbeDor.Domain.Enums.LeaveType.Compensation)
            {
                if (!string.IsNullOrEmpty(item.OrderNumber) || item.OrderDocumentId.HasValue)
                {
                    Toast.ShowWarning($"Неможливо видалити відпустку: за нею вже сформовано Наказ № {item.OrderNumber}. " +
                        "Спочатку видаліть Наказ у розділі «Кадрові документи».", "Увага");
                    return;
                }
            }
            // Deletion happens only after the user confirms in ConfirmDelete.
            itemToDelete = item;
            isDeletePromptOpen = true;
        }

        private async Task ConfirmDelete()
        {
            // Returns if a save or delete is already running, or if no record is awaiting
            // confirmation.
            if (isSaving || itemToDelete == null) return;

            isSaving = true;
            StateHasChanged();

            try
            {
                await VacationService.DeleteVacationAsync(itemToDelete.Id);
                isDeletePromptOpen = false;
                itemToDelete = null;
                Toast.ShowSuccess("Запис успішно видалено.", "Успішно");
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                // On failure the prompt closes but itemToDelete stays set until the next
                // PromptDelete.
                isDeletePromptOpen = false;
                Toast.ShowError("Помилка видалення: " + ex.Message, "Помилка");
            }
            finally
            {
                // Cleared in finally, so a failed delete does not leave the component locked.
                isSaving = false;
                StateHasChanged();
            }
        }


        // ==========================================
        // ХЕЛПЕРИ БЕЙДЖІВ
        // ==========================================

        private string GetLeaveTypeTitle(ElbeDor.Domain.Enums.LeaveType type) => type switch
        {
            ElbeDor.Domain.Enums.LeaveType.AnnualPaid => "Щорічна основна",
            ElbeDor.Domain.Enums.LeaveType.AnnualAdditional => "Щорічна додаткова",
            ElbeDor.Domain.Enums.LeaveType.UnpaidAgreement => "Без збереження ЗП (ст. 26)",
            ElbeDor.Domain.Enums.LeaveType.UnpaidMandatory => "Без збереження ЗП (ст. 25)",
            ElbeDor.Domain.Enums.LeaveType.Mobilization => "Мобілізований (ст. 119)",
            ElbeDor.Domain.Enums.LeaveType.SuspensionContract => "Призупинення дії ТД",
            ElbeDor.Domain.Enums.LeaveType.Compensation => "Компенсація при звільненні",
            _ => "Відпустка"
        };

        /// <summary>
        /// Types without their own case, such as SuspensionContract, get an empty class string.
        /// </summary>
        private string GetLeaveTypeBadgeClass(ElbeDor.Domain.Enums.LeaveType type) => type switch
        {
            ElbeDor.Domain.Enums.LeaveType.AnnualPaid => "badge-pill-primary",
            ElbeDor.Domain.Enums.LeaveType.AnnualAdditional => "badge-pill-info",
            ElbeDor.Domain.Enums.LeaveType.UnpaidAgreement => "badge-pill-warning",
            ElbeDor.Domain.Enums.LeaveType.UnpaidMandatory => "badge-pill-danger",
            ElbeDor.Domain.Enums.LeaveType.Mobilization => "badge-pill-primary",
            ElbeDor.Domain.Enums.LeaveType.Compensation => "badge-pill-success",
            _ => ""
        };
    }
}

/*
 * Drives a modal for creating or editing one HR document for an employee, then hands the result to
 * the parent through OnSave. OnParametersSetAsync builds the form state once per opening: from
 * EditingDocument when editing, otherwise from the current company, the initial employee and type,
 * and an optional source document. Choosing an employee, a document type or a date re-runs a
 * shared sequence that generates the number, validates the document chain and rebuilds the default
 * notes, all reading the same private fields. ValidateChainAsync must run before
 * GenerateDefaultReason, because it sets matchedVacation, which the reason builder uses.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Components.Common;
using ElbeDor.Domain;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;

namespace ElbeDor.Components.Features.HrDocuments;

public partial class HrDocumentCreateModal : ComponentBase
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private VacationCalculationService VacationService { get; set; } = default!;
    [Inject] private HrDocumentDependencyService DependencyService { get; set; } = default!;
    [Inject] private EmployeeService EmployeeService { get; set; } = default!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = default!;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public List<Company> Companies { get; set; } = new();
    [Parameter] public List<Employee> Employees { get; set; } = new();
    [Parameter] public List<GeneratedDocument> ExistingDocuments { get; set; } = new();
    [Parameter] public GeneratedDocument? EditingDocument { get; set; }
    [Parameter] public int? InitialEmployeeId { get; set; }

    [Parameter] public DocumentType? InitialDocType { get; set; }
    [Parameter] public GeneratedDocument? SourceBasedOnDocument { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// The payload carries, in order: company, employee, type, number, notes, document date,
    /// effective date, and a nested tuple of dismissal reason name, salary, position, profession
    /// code and duration in days.
    /// </summary>
    [Parameter] public EventCallback<(int companyId, int employeeId, DocumentType type, string number, string notes, DateTime date, DateTime effectiveDate, (string? dismissalReason, decimal? newSalary, string? newPosition, string? newProfession, int? durationDays))> OnSave { get; set; }

    // --- State ---
    private DocumentType selectedType = DocumentType.HireApplication;
    /// <summary>
    /// Id of the dismissal reason in DismissalReasons.All. Lookups that find no match fall back to
    /// its first entry.
    /// </summary>
    private string selectedDismissalReasonId = "Art38";
    private string docNumber = "1-К";
    private string docNotes = "";
    private int durationDaysValue = 14;
    private string docTypeSearchQuery = "";
    private DateTime docDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
    private DateTime effectiveDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);

    // Custom autocomplete search state
    private string empSearchQuery = "";
    /// <summary>
    /// Employees of selectedCompanyId, loaded by LoadCompanyEmployeesAsync. CurrentEmployee and the
    /// autocomplete search only look in this list.
    /// </summary>
    private List<Employee> currentCompanyEmployees = new();
    private bool isDocTypeDropdownOpen = false;

    // New state
    private string? chainWarningMessage;
    /// <summary>
    /// Set by ValidateChainAsync when the chain check fails. SaveDoc then refuses to run.
    /// </summary>
    private bool isSaveDisabled = false;
    private bool isSaving = false;
    private bool isLoadingEmployees = false;
    private bool isEmpDropdownOpen = false;
    private decimal newSalaryValue = 0;
    private string newPositionValue = "";
    private string newProfessionCodeValue = "";
    /// <summary>
    /// The period defaults to the whole current calendar year until a source document, an edited
    /// document or a matched vacation narrows it.
    /// </summary>
    private DateTime periodStartDate = DateTime.SpecifyKind(new DateTime(DateTime.Today.Year, 1, 1), DateTimeKind.Utc);
    private DateTime periodEndDate = DateTime.SpecifyKind(new DateTime(DateTime.Today.Year, 12, 31), DateTimeKind.Utc);

    // Прапорець блокування
    private bool isDismissalReasonLocked = false;

    // Vacation state
    private bool hasPendingVacationCalculation = false;
    /// <summary>
    /// Pending vacation found for a vacation order. It feeds the period fields and the default
    /// reason builder.
    /// </summary>
    private VacationSchedule? matchedVacation = null;
    private string pendingVacationInfo = "";

    /// <summary>
    /// Zero means no company is selected. LoadCompanyEmployeesAsync then empties the list and
    /// SaveDoc warns.
    /// </summary>
    private int selectedCompanyId = 0;
    private int? selectedEmployeeId;
    /// <summary>
    /// Boxed tuple of the inputs the current state was built from. It is null while the modal is
    /// closed.
    /// </summary>
    private object? openedFor;

    /// <summary>
    /// This is null when no employee is selected or when the id is not in the loaded company list.
    /// </summary>
    private Employee? CurrentEmployee => currentCompanyEmployees.FirstOrDefault(e => e.Id == selectedEmployeeId);
    /// <summary>
    /// These types carry a start date separate from the document date. For every other type,
    /// changing the document date moves the effective date with it.
    /// </summary>
    private bool IsEffectiveDateNeeded =>
        selectedType == DocumentType.HireApplication ||
        selectedType == DocumentType.HireOrder ||
        selectedType == DocumentType.EmploymentContract ||
        selectedType == DocumentType.MobilizationOrder ||
        selectedType == DocumentType.SuspensionContractOrder;

    protected override async Task OnParametersSetAsync()
    {
        // Clearing the key on close makes the next opening rebuild the state, even when the inputs
        // are the same.
        if (!IsOpen) { openedFor = null; return; }
        // State is built once per opening and set of inputs; re-renders with the same inputs (e.g.
        // while OnSave runs) keep the user's input, while the list loaded after opening rebuilds it.
        var openKey = (EditingDocument, InitialEmployeeId, InitialDocType, SourceBasedOnDocument, ExistingDocuments);
        // Tuple equality compares each input with its own Equals, so the Lists are compared by
        // reference. A newly assigned ExistingDocuments list therefore counts as new input and
        // rebuilds the state.
        if (openKey.Equals(openedFor)) return;
        openedFor = openKey;

        docTypeSearchQuery = "";
        isDocTypeDropdownOpen = false;
        isDismissalReasonLocked = false;
        isSaving = false;

        if (EditingDocument != null)
        {
            selectedCompanyId = EditingDocument.CompanyId;
            // Employees are loaded before the id is set, so CurrentEmployee can resolve it.
            await LoadCompanyEmployeesAsync(selectedCompanyId);
            selectedEmployeeId = EditingDocument.EmployeeId;

            selectedType = EditingDocument.Type;
            docNumber = EditingDocument.DocumentNumber;
            docNotes = EditingDocument.Notes ?? "";
            // The document's creation date serves as its document date. A missing effective date
            // falls back to that date.
            docDate = DateTime.SpecifyKind(EditingDocument.CreatedAt.Date, DateTimeKind.Utc);
            effectiveDate = EditingDocument.EffectiveDate.HasValue
                ? DateTime.SpecifyKind(EditingDocument.EffectiveDate.Value.Date, DateTimeKind.Utc)
                : docDate;
            periodStartDate = effectiveDate;

            durationDaysValue = EditingDocument.DurationDays ?? 14;
            newSalaryValue = EditingDocument.SnapshotSalary ?? 0m;
            newPositionValue = EditingDocument.SnapshotPosition ?? "";
            newProfessionCodeValue = EditingDocument.SnapshotProfessionCode ?? "";

            if (!string.IsNullOrWhiteSpace(EditingDocument.DismissalReasonText))
            {
                // The stored text may hold a display name, a reason text or an id. With no match,
                // the previously selected reason id stays.
                var matchedReason = DismissalReasons.All.FirstOrDefault(r =>
                    r.DisplayName == EditingDocument.DismissalReasonText ||
                    r.ReasonText == EditingDocument.DismissalReasonText ||
                    r.Id == EditingDocument.DismissalReasonText);
                if (matchedReason != null) selectedDismissalReasonId = matchedReason.Id;
            }

            // When editing, validation only asks whether the existing document may be changed.
            // Number and notes keep their stored values.
            await ValidateChainAsync();
        }
        else
        {
            // A new document always starts in the company from the shared company context. Without
            // one, the id is 0 and the employee list is empty.
            selectedCompanyId = CompanyContext.CurrentCompanyId ?? 0;
            await LoadCompanyEmployeesAsync(selectedCompanyId);
            selectedEmployeeId = InitialEmployeeId;
            selectedType = InitialDocType ?? DocumentType.HireApplication;
            var initialEmp = CurrentEmployee;
            // Salary, position and profession code are prefilled from the initial employee, or
            // left empty when none resolves.
            newSalaryValue = initialEmp?.BaseSalary ?? 0m;
            newPositionValue = initialEmp?.Position ?? "";
            newProfessionCodeValue = initialEmp?.ProfessionCode ?? "";
            selectedDismissalReasonId = "Art38";

            empSearchQuery = "";
            isEmpDropdownOpen = false;
            docDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);

            if (SourceBasedOnDocument != null)
            {
                if (SourceBasedOnDocument.EffectiveDate.HasValue)
                {
                    effectiveDate = DateTime.SpecifyKind(SourceBasedOnDocument.EffectiveDate.Value.Date, DateTimeKind.Utc);
                    periodStartDate = effectiveDate;
                }
                else
                {
                    effectiveDate = DateTime.SpecifyKind(SourceBasedOnDocument.CreatedAt.Date, DateTimeKind.Utc);
                }

                if (SourceBasedOnDocument.DurationDays.HasValue)
                {
                    durationDaysValue = SourceBasedOnDocument.DurationDays.Value;
                    // The period end is inclusive. A start of 10 March with 14 days gives 10 March
                    // plus 13 days, which is 23 March.
                    periodEndDate = effectiveDate.AddDays(durationDaysValue - 1);
                }
                else
                {
                    durationDaysValue = 14;
                }

                if (selectedType == DocumentType.DismissalOrder && SourceBasedOnDocument.Type == DocumentType.DismissalApplication)
                {
                    // An order based on a dismissal application takes its reason from the
                    // application. Besides exact matches, a reason id contained anywhere in the
                    // text, ignoring case, also counts.
                    string targetReasonText = SourceBasedOnDocument.DismissalReasonText ?? SourceBasedOnDocument.Notes ?? "";
                    var matchedReason = DismissalReasons.All.FirstOrDefault(r =>
                        r.DisplayName == targetReasonText || r.ReasonText == targetReasonText || r.Id == targetReasonText ||
                        (!string.IsNullOrWhiteSpace(targetReasonText) && targetReasonText.Contains(r.Id, StringComparison.OrdinalIgnoreCase)));

                    if (matchedReason != null)
                    {
                        selectedDismissalReasonId = matchedReason.Id;
                    }
                    // The reason is locked even when no match was found. The selector then keeps
                    // its default "Art38" id.
                    isDismissalReasonLocked = true;
                }
            }
            else
            {
                effectiveDate = periodStartDate = docDate;
                durationDaysValue = selectedType == DocumentType.VacationApplication ? TaxConstants.YearlyVacationDays : 14;

                if (selectedType == DocumentType.DismissalOrder && selectedEmployeeId.HasValue)
                {
                    // Without a source document, the first non-cancelled dismissal application of
                    // this employee in ExistingDocuments supplies the reason. The lock is set only
                    // when a reason matches.
                    var appDocMatch = ExistingDocuments
                        .FirstOrDefault(d => d.EmployeeId == selectedEmployeeId.Value &&
                                             d.Type == DocumentType.DismissalApplication &&
                                             !d.IsCancelled);
                    if (appDocMatch != null)
                    {
                        string targetReasonText = appDocMatch.DismissalReasonText ?? appDocMatch.Notes ?? "";
                        var matchedReason = DismissalReasons.All.FirstOrDefault(r =>
                            r.DisplayName == targetReasonText || r.ReasonText == targetReasonText || r.Id == targetReasonText);
                        if (matchedReason != null)
                        {
                            selectedDismissalReasonId = matchedReason.Id;
                            isDismissalReasonLocked = true;
                        }
                    }
                }
            }

            // For a dismissal order, the duration becomes the remaining vacation balance,
            // overriding any duration set above. A negative balance such as -3 becomes 0.
            if (selectedType == DocumentType.DismissalOrder && selectedEmployeeId.HasValue)
            {
                var balance = await VacationService.GetVacationBalanceAsync(selectedEmployeeId.Value);
                durationDaysValue = Math.Max(0, balance.Remaining);
            }

            // Number, validation and notes run in this order, so the reason builder sees the
            // matchedVacation that validation found.
            AutoGenerateNumber();
            await ValidateChainAsync();
            GenerateDefaultReason();
        }
    }

    private void OnDocTypeFocus()
    {
        docTypeSearchQuery = string.Empty;
        isDocTypeDropdownOpen = true;
    }

    // --- AUTOCOMPLETE HANDLERS ---

    private async Task LoadCompanyEmployeesAsync(int companyId)
    {
        // A company id of zero or less clears the list in place instead of calling the service.
        if (companyId > 0)
        {
            isLoadingEmployees = true;
            try
            {
                var data = await EmployeeService.GetEmployeesByCompanyAsync(companyId);
                // A null service result becomes an empty list, so later lookups never see null.
                currentCompanyEmployees = data ?? new List<Employee>();
            }
            finally
            {
                // Resetting the flag in finally keeps the loading state from sticking when the
                // service throws.
                isLoadingEmployees = false;
            }
        }
        else
        {
            currentCompanyEmployees.Clear();
        }
    }

    private IEnumerable<Employee> GetFilteredEmployees()
    {
        // An empty query shows the first 8 employees, the same cap as filtered results.
        if (string.IsNullOrWhiteSpace(empSearchQuery))
            return currentCompanyEmployees.Take(8);

        // Names and position are lowercased to match the query. The tax id is compared as stored.
        var q = empSearchQuery.Trim().ToLowerInvariant();
        return currentCompanyEmployees
            .Where(e => (e.Person != null && e.Person.FullName.ToLowerInvariant().Contains(q)) ||
                        (!string.IsNullOrEmpty(e.FullName) && e.FullName.ToLowerInvariant().Contains(q)) ||
                        (e.Person != null && !string.IsNullOrEmpty(e.Person.TaxId) && e.Person.TaxId.Contains(q)) ||
                        (!string.IsNullOrEmpty(e.Position) && e.Position.ToLowerInvariant().Contains(q)))
            .Take(8);
    }

    private void OnEmpSearchInput(ChangeEventArgs e)
    {
        empSearchQuery = e.Value?.ToString() ?? "";
        isEmpDropdownOpen = true;
    }

    private async Task CloseEmpDropdownDelayed()
    {
        // The delay keeps the list open briefly after focus leaves, so a click on an item can be
        // handled before the list hides.
        await Task.Delay(200);
        isEmpDropdownOpen = false;
    }

    private async Task SelectEmployee(Employee emp)
    {
        selectedEmployeeId = emp.Id;
        empSearchQuery = "";
        isEmpDropdownOpen = false;

        // Picking an employee overwrites the salary, position and profession fields with that
        // employee's current values.
        newSalaryValue = emp.BaseSalary;
        newPositionValue = emp.Position;
        newProfessionCodeValue = emp.ProfessionCode ?? "";

        if (emp.HireDate.HasValue)
        {
            // When the employee has a hire date, it replaces the effective date for every document
            // type.
            effectiveDate = DateTime.SpecifyKind(emp.HireDate.Value.Date, DateTimeKind.Utc);
        }

        if (selectedType == DocumentType.DismissalOrder)
        {
            var balance = await VacationService.GetVacationBalanceAsync(emp.Id);
            durationDaysValue = Math.Max(0, balance.Remaining);

            // A matching application locks the reason, even when its text matches no known reason.
            // Without one, the reason stays editable.
            var appDoc = ExistingDocuments
                .FirstOrDefault(d => d.EmployeeId == emp.Id && d.Type == DocumentType.DismissalApplication && !d.IsCancelled);
            if (appDoc != null)
            {
                var appReason = DismissalReasons.All.FirstOrDefault(r =>
                    r.DisplayName == appDoc.DismissalReasonText || r.ReasonText == appDoc.DismissalReasonText);
                if (appReason != null)
                {
                    selectedDismissalReasonId = appReason.Id;
                }
                isDismissalReasonLocked = true;
            }
            else
            {
                isDismissalReasonLocked = false;
            }
        }

        // Revalidation runs before notes are rebuilt, because the reason builder depends on the
        // employee and on any matched vacation.
        await ValidateChainAsync();
        GenerateDefaultReason();
    }

    private void ClearSelectedEmployee()
    {
        selectedEmployeeId = null;
        empSearchQuery = "";
        // The list reopens so another employee can be picked right away. The reason lock is lifted
        // with the selection.
        isEmpDropdownOpen = true;
        isDismissalReasonLocked = false;
    }

    private IEnumerable<HrDocumentTypeInfo> GetFilteredDocTypes()
    {
        // An empty query lists every document type. Otherwise the query is matched against display
        // name, category and number suffix.
        if (string.IsNullOrWhiteSpace(docTypeSearchQuery))
            return HrDocumentTypes.All;

        var q = docTypeSearchQuery.Trim().ToLowerInvariant();
        return HrDocumentTypes.All
            .Where(t => t.DisplayName.ToLowerInvariant().Contains(q) ||
                        t.CategoryName.ToLowerInvariant().Contains(q) ||
                        t.NumberSuffix.ToLowerInvariant().Contains(q));
    }

    private void OnDocTypeSearchInput(ChangeEventArgs e)
    {
        docTypeSearchQuery = e.Value?.ToString() ?? "";
        isDocTypeDropdownOpen = true;
    }

    private async Task CloseDocTypeDropdownDelayed()
    {
        await Task.Delay(200);
        isDocTypeDropdownOpen = false;
    }

    private async Task SelectDocType(HrDocumentTypeInfo info)
    {
        selectedType = info.Type;
        docTypeSearchQuery = "";
        isDocTypeDropdownOpen = false;

        // Notes are cleared first. If the new type has no reason builder and no source template,
        // they stay empty.
        docNotes = "";

        // Vacation applications default to the yearly vacation days, other types to 14. A
        // dismissal order with an employee instead takes the remaining balance.
        durationDaysValue = selectedType == DocumentType.VacationApplication ? TaxConstants.YearlyVacationDays : 14;
        if (selectedType == DocumentType.DismissalOrder && selectedEmployeeId.HasValue)
        {
            var balance = await VacationService.GetVacationBalanceAsync(selectedEmployeeId.Value);
            durationDaysValue = Math.Max(0, balance.Remaining);
        }
        else if (selectedType != DocumentType.DismissalOrder)
        {
            isDismissalReasonLocked = false;
        }

        AutoGenerateNumber();
        await ValidateChainAsync();
        GenerateDefaultReason();
    }

    private void OnDocDateChange(ChangeEventArgs e)
    {
        // Input that does not parse as a date is ignored, leaving every field unchanged.
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            docDate = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            if (!IsEffectiveDateNeeded)
            {
                effectiveDate = docDate;
            }
            // The number is regenerated because the sequence counts only documents of the same
            // year as docDate.
            AutoGenerateNumber();
            GenerateDefaultReason();
        }
    }

    private void OnEffectiveDateChange(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            effectiveDate = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            // The default notes embed the effective date for the types that use it, so they are
            // rebuilt on every change.
            GenerateDefaultReason();
        }
    }

    private void HandleDismissalReasonChanged(string reasonId)
    {
        selectedDismissalReasonId = reasonId;
        var reason = DismissalReasons.All.FirstOrDefault(r => r.Id == reasonId);

        // An application copies the reason text straight into the notes. An order rebuilds the
        // notes through the type's builder. Other types only store the id.
        if (selectedType == DocumentType.DismissalApplication && reason != null)
        {
            docNotes = reason.ReasonText;
        }
        else if (selectedType == DocumentType.DismissalOrder)
        {
            GenerateDefaultReason();
        }
    }

    private async Task ValidateChainAsync()
    {
        // All flags reset first, so a warning or pending vacation from an earlier selection never
        // outlives a new check.
        chainWarningMessage = null;
        isSaveDisabled = false;
        hasPendingVacationCalculation = false;
        matchedVacation = null;

        if (CurrentEmployee == null) return;

        // An edited document is checked only with CanEdit against the existing documents. The
        // creation rules below do not apply to it.
        if (EditingDocument != null)
        {
            var (canEdit, editMsg) = DependencyService.CanEdit(EditingDocument, ExistingDocuments);
            if (!canEdit)
            {
                chainWarningMessage = editMsg;
                isSaveDisabled = true;
            }
            return;
        }

        if (selectedType == DocumentType.VacationOrder || selectedType == DocumentType.UnpaidVacationOrder)
        {
            if (selectedEmployeeId.HasValue)
            {
                // When the order is based on a source document, a pending vacation is kept only if
                // it belongs to that application. Otherwise it is dropped.
                matchedVacation = await VacationService.GetPendingVacationForOrderAsync(selectedCompanyId, selectedEmployeeId.Value);
                if (SourceBasedOnDocument != null && matchedVacation != null)
                {
                    if (matchedVacation.ApplicationDocumentId != SourceBasedOnDocument.Id)
                    {
                        matchedVacation = null;
                    }
                }

                if (matchedVacation != null)
                {
                    hasPendingVacationCalculation = true;
                    pendingVacationInfo = $"{matchedVacation.StartDate:dd.MM.yyyy} — {matchedVacation.EndDate:dd.MM.yyyy} ({matchedVacation.DaysCount} к.д.)";
                    // A matched vacation overrides the dates and duration with its own start, end
                    // and day count.
                    effectiveDate = matchedVacation.StartDate;
                    periodStartDate = matchedVacation.StartDate;
                    periodEndDate = matchedVacation.EndDate;
                    durationDaysValue = matchedVacation.DaysCount;
                }
            }
        }

        // An unknown reason id falls back to the first known reason, so CanCreate always receives
        // one.
        var reason = DismissalReasons.All.FirstOrDefault(r => r.Id == selectedDismissalReasonId) ?? DismissalReasons.All.First();

        var (canCreate, message) = DependencyService.CanCreate(
            selectedType,
            CurrentEmployee,
            ExistingDocuments,
            reason,
            hasPendingVacationCalculation
        );

        if (!canCreate)
        {
            chainWarningMessage = message;
            isSaveDisabled = true;
        }
    }

    // --- UTILS ---

    private void AutoGenerateNumber()
    {
        if (EditingDocument != null) return;
        // The number is a sequence plus the type's suffix, and the suffix defaults to "-К".
        // Example: existing "3-К" and "7-К" in the same company and year give a maximum of 7, so
        // the result is "8-К".
        var suffix = HrDocumentTypes.Get(selectedType)?.NumberSuffix ?? "-К";
        var nextSeq = ExistingDocuments
            .Where(d => d.CompanyId == selectedCompanyId && d.CreatedAt.Year == docDate.Year)
            .Where(d => !string.IsNullOrEmpty(d.DocumentNumber) && d.DocumentNumber.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(d => { var numStr = d.DocumentNumber[..^suffix.Length].Trim(); return int.TryParse(numStr, out var n) ? n : 0; })
            .DefaultIfEmpty(0)
            .Max();
        docNumber = $"{nextSeq + 1}{suffix}";
    }

    private void GenerateDefaultReason()
    {
        // The genitive form comes from the Person record when there is one, otherwise from the
        // employee's name or a generic word.
        var declineName = CurrentEmployee?.Person != null
            ? Services.Helpers.UkrainianDeclensionService.ToGenitive(CurrentEmployee.Person, false)
            : CurrentEmployee?.FullName ?? "працівника";

        // Documents based on a source get a fixed text citing the source's date and number. Other
        // types fall through to the type's reason builder.
        if (SourceBasedOnDocument != null)
        {
            if (selectedType == DocumentType.HireOrder)
            {
                docNotes = $"Заява {declineName} від {SourceBasedOnDocument.CreatedAt:dd.MM.yyyy} р., зареєстрована за № {SourceBasedOnDocument.DocumentNumber}.";
                return;
            }
            if (selectedType == DocumentType.EmploymentContract)
            {
                docNotes = $"Наказ про прийняття на роботу № {SourceBasedOnDocument.DocumentNumber} від {SourceBasedOnDocument.CreatedAt:dd.MM.yyyy} р.";
                return;
            }
            if (selectedType == DocumentType.VacationOrder)
            {
                docNotes = $"Заява {declineName} від {SourceBasedOnDocument.CreatedAt:dd.MM.yyyy} р., зареєстрована за № {SourceBasedOnDocument.DocumentNumber}.";
                return;
            }
            if (selectedType == DocumentType.UnpaidVacationOrder)
            {
                // Unpaid vacation orders cite the source's notes as the legal basis, or a default
                // article when those notes are blank.
                var basis = !string.IsNullOrWhiteSpace(SourceBasedOnDocument.Notes) ? SourceBasedOnDocument.Notes : "ст. 26 КЗпП України";
                docNotes = $"Заява {declineName} від {SourceBasedOnDocument.CreatedAt:dd.MM.yyyy} р. ({basis}), зареєстрована за № {SourceBasedOnDocument.DocumentNumber}.";
                return;
            }
            if (selectedType == DocumentType.DismissalOrder)
            {
                docNotes = $"Заява {declineName} від {SourceBasedOnDocument.CreatedAt:dd.MM.yyyy} р., зареєстрована за № {SourceBasedOnDocument.DocumentNumber}.";
                return;
            }
        }

        // The date in the text is the effective date for types that need one, otherwise the
        // document date, formatted as dd.MM.yyyy.
        var dateStr = IsEffectiveDateNeeded ? effectiveDate.ToString("dd.MM.yyyy") : docDate.ToString("dd.MM.yyyy");
        var reason = DismissalReasons.All.FirstOrDefault(r => r.Id == selectedDismissalReasonId) ?? DismissalReasons.All.First();
        var info = HrDocumentTypes.Get(selectedType);

        // Without a builder, the notes keep whatever they held before.
        if (info?.DefaultReasonBuilder != null)
        {
            docNotes = info.DefaultReasonBuilder(CurrentEmployee, dateStr, matchedVacation, reason);
        }
    }

    private string GetNotesPlaceholder() => selectedType switch
    {
        DocumentType.SalaryCertificate => "Наприклад: За місцем вимоги або Для пред'явлення в банк",
        DocumentType.IncomeCertificateSubsidy => "Для оформлення житлової субсидії...",
        DocumentType.InsuranceCertificate => "Для розрахунку страхових виплат...",
        DocumentType.MobilizationOrder => "Повістка / Довідка ТЦК та СП №... від...",
        DocumentType.DismissalApplication => "Причина звільнення (за власним бажанням...)",
        _ => "Наприклад: Заява працівника від..."
    };

    private async Task SaveDoc()
    {
        // This guard blocks a second save while one is running, and any save while validation has
        // failed.
        if (isSaving || isSaveDisabled) return;
        if (selectedCompanyId <= 0) { Toast.ShowWarning("Оберіть підприємство.", "Увага"); return; }
        if (selectedEmployeeId == null || selectedEmployeeId <= 0) { Toast.ShowWarning("Оберіть працівника.", "Увага"); return; }
        if (string.IsNullOrWhiteSpace(docNumber)) { Toast.ShowWarning("Вкажіть номер документа.", "Увага"); return; }

        // Blank notes are filled from the default reason before saving, where the type provides
        // one.
        if (string.IsNullOrWhiteSpace(docNotes)) GenerateDefaultReason();

        var reason = DismissalReasons.All.FirstOrDefault(r => r.Id == selectedDismissalReasonId);
        // The dismissal reason name is sent only for dismissal applications and orders. For every
        // other type it is null.
        var dReasonText = (selectedType == DocumentType.DismissalOrder || selectedType == DocumentType.DismissalApplication)
            ? reason?.DisplayName : null;

        // A duration is sent only for the two vacation application types and the dismissal order.
        var duration = (selectedType == DocumentType.VacationApplication ||
                        selectedType == DocumentType.UnpaidVacationApplication ||
                        selectedType == DocumentType.DismissalOrder)
            ? durationDaysValue : (int?)null;

        isSaving = true;
        // Rendering before the await shows the saving state while the parent's handler runs.
        StateHasChanged();

        try
        {
            // The effective date sent is the effective date for types that need one, the period
            // start for vacation applications, and the document date otherwise.
            await OnSave.InvokeAsync((
                selectedCompanyId, selectedEmployeeId.Value, selectedType, docNumber, docNotes, docDate,
                // A vacation application starts on the date entered in its own field.
                IsEffectiveDateNeeded ? effectiveDate : selectedType is DocumentType.VacationApplication or DocumentType.UnpaidVacationApplication ? periodStartDate : docDate,
                (dReasonText, newSalaryValue, newPositionValue, newProfessionCodeValue, duration)
            ));
            // The modal closes only after OnSave completes without throwing. The finally block
            // still clears the saving flag on failure.
            await ForceCloseAsync();
        }
        finally
        {
            isSaving = false;
            StateHasChanged();
        }
    }

    private async Task Close()
    {
        // Closing is ignored while a save is in progress. SaveDoc closes the modal through
        // ForceCloseAsync instead.
        if (isSaving) return;
        await ForceCloseAsync();
    }

    private async Task ForceCloseAsync()
    {
        await OnClose.InvokeAsync();
    }
}

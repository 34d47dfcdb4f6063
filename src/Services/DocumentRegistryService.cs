/*
 * Creates, edits, lists and deletes HR documents for employees, and keeps employee flags and
 * leave-schedule rows in step with them. A save first asks HrDocumentDependencyService whether the
 * create or edit is allowed. It then upserts a GeneratedDocument with a snapshot of employee and
 * company data, and links or creates VacationSchedule rows for vacation, mobilization and
 * suspension orders. Next, RecalculateEmployeeStateAsync rebuilds the employee's flags by
 * replaying all active documents through the registered IHrDocumentStateApplier strategies. Each
 * public operation opens its own DbContext from the factory, and those that change data end by
 * publishing "Employees" and "HrDocuments" change notifications through AppNotifierService.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services.HrDocumentAppliers;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

/// <summary>
/// Besides persistence, the service holds one piece of mutable UI state,
/// PendingEmployeeIdForNewDoc, so one instance has to be shared by the caller that raises the
/// request and the page that opens the create modal.
/// </summary>
public class DocumentRegistryService
{
    /// <summary>
    /// A factory rather than a single context: each method creates and disposes its own context, so
    /// RecalculateEmployeeStateAsync reads data that the calling method has already saved.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    /// <summary>
    /// Decides whether a document may be created, edited or deleted; its refusals come back as
    /// warning text, which the methods here throw as InvalidOperationException.
    /// </summary>
    private readonly HrDocumentDependencyService _dependencyService;
    /// <summary>
    /// One strategy per document type; RecalculateEmployeeStateAsync picks the first whose
    /// SupportedType matches each document.
    /// </summary>
    private readonly IEnumerable<IHrDocumentStateApplier> _stateAppliers;
    private readonly AppNotifierService _notifier;

    // Шина для кросс-модульного перехода з табеля в модуль кадрівки
    public int? PendingEmployeeIdForNewDoc { get; set; }
    /// <summary>
    /// Handlers receive the employee id; the same id also stays in PendingEmployeeIdForNewDoc until
    /// something else clears it.
    /// </summary>
    public event Action<int>? OnOpenCreateModalRequested;

    /// <summary>
    /// The property is set before the event fires, so a handler can read either the argument or
    /// PendingEmployeeIdForNewDoc. Nothing happens beyond that if no handler is subscribed.
    /// </summary>
    public void RequestCreateDocumentForEmployee(int employeeId)
    {
        PendingEmployeeIdForNewDoc = employeeId;
        OnOpenCreateModalRequested?.Invoke(employeeId);
    }

    public DocumentRegistryService(
        IDbContextFactory<AppDbContext> dbFactory, 
        HrDocumentDependencyService dependencyService,
        IEnumerable<IHrDocumentStateApplier> stateAppliers,
        AppNotifierService notifier)
    {
        _dbFactory = dbFactory;
        _dependencyService = dependencyService;
        _stateAppliers = stateAppliers;
        _notifier = notifier;
    }

    /// <summary>
    /// A documentId above zero means edit; a null or non-positive id means create, although
    /// single-instance types may still overwrite an existing record. Optional parameters only
    /// matter for their own document type, such as newSalary for SalaryIncreaseOrder or newPosition
    /// for TransferOrder.
    /// </summary>
    public async Task<GeneratedDocument> SaveOrUpdateDocumentAsync(
        int companyId,
        int employeeId,
        DocumentType type,
        string docName,
        string docNumber = "б/н",
        string notes = "",
        int? documentId = null,
        string? dismissalReasonText = null,
        DateTime? docDate = null, // Дата документа
        DateTime? effectiveDate = null, // Дата вступу в силу/виконання
        decimal? newSalary = null, // Нова зарплата для наказу про підвищення
        string? newPosition = null, // Нова посада для наказу про переведення
        string? newProfessionCode = null, // Новий код професії для наказу про переведення
        int? durationDays = null) // Тривалість відпустки без збереження
    {
        // Every save, link and recalculation in this method is a separate SaveChangesAsync, so an
        // exception part way through leaves the earlier steps committed.
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        // 1. Завантажуємо працівника
        var emp = await db.Employees.Include(e => e.Person).FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
        // Person is included because the snapshot fields further down are copied from it.
        if (emp == null) throw new InvalidOperationException("Працівника не знайдено в базі даних.");

        // 1.1 Завантажуємо підприємство (на випадок, якщо в запису ще немає назви/ЄДРПОУ)
        var company = await db.Companies.Include(c => c.Person).FirstOrDefaultAsync(c => c.Id == companyId).ConfigureAwait(false);
        // The company must exist even on edits, because its name, tax id and director are
        // re-snapshotted on every save.
        if (company == null) throw new InvalidOperationException("Підприємство не знайдено в базі даних.");

        // 2. ARCHITECTURAL GENERATION GATE: Завантажуємо весь контекст юридичних документів підприємства
        var allDocs = await db.GeneratedDocuments
            .Where(d => d.CompanyId == companyId && !d.IsCancelled)
            .ToListAsync().ConfigureAwait(false);

        // 3. ДАТА ДОКУМЕНТА: використовуємо ту, що отримана з UI
        var utcNow = docDate ?? DateTime.Now;

        // 4. ПЕРЕВІРКА МОЖЛИВОСТІ РЕДАГУВАННЯ АБО СТВОРЕННЯ
        if (documentId.HasValue && documentId.Value > 0)
        {
            // Only non-cancelled documents are in allDocs, so if the id belongs to a cancelled or
            // unknown document, no edit check runs here.
            var editedDoc = allDocs.FirstOrDefault(d => d.Id == documentId.Value);
            if (editedDoc != null)
            {
                var (canEdit, editWarning) = _dependencyService.CanEdit(editedDoc, allDocs);
                if (!canEdit) throw new InvalidOperationException(editWarning);
            }
        }
        else
        {
            // Resolves the reason by exact display-name match; a null or unmatched text gives a
            // null reason to CanCreate.
            var dReason = DismissalReasons.All.FirstOrDefault(r => r.DisplayName == dismissalReasonText);

            // True when the employee has any non-cancelled schedule row that has no order number
            // yet, meaning a vacation request is still waiting for its order.
            bool applicationExists = await db.VacationSchedules
                .AnyAsync(v => v.CompanyId == companyId
                            && v.EmployeeId == employeeId
                            && string.IsNullOrEmpty(v.OrderNumber)
                            && v.Status != VacationStatus.Cancelled);

            // The check sees the employee, every active company document, the dismissal reason and
            // the pending-vacation flag, and throws its warning text on refusal.
            var (canCreate, warning) = _dependencyService.CanCreate(type, emp, allDocs, dReason, applicationExists);
            if (!canCreate) throw new InvalidOperationException(warning);
        }

        // 5. ГЕНЕРАЦІЯ ТА ЗБЕРЕЖЕННЯ РЕЄСТРАЦІЙНОЇ ЗАПИСІ (UPSERT)
        GeneratedDocument? existingDoc = null;
        // On edit the record is fetched by primary key through the tracked context, whatever its
        // cancelled state.
        if (documentId.HasValue && documentId.Value > 0)
        {
            existingDoc = await db.GeneratedDocuments.FindAsync(documentId.Value).ConfigureAwait(false);
        }
        else if (type != DocumentType.VacationApplication && 
                 type != DocumentType.VacationOrder && 
                 type != DocumentType.UnpaidVacationApplication && 
                 type != DocumentType.UnpaidVacationOrder && 
                 type != DocumentType.SalaryIncreaseOrder && 
                 type != DocumentType.TransferOrder &&
                 type != DocumentType.AlimonyStopOrder &&
                 type != DocumentType.Other)
        {
            // Для одиночних типів документів повторно використовуємо наявний запис працівника
            existingDoc = allDocs.FirstOrDefault(d => d.CompanyId == companyId && d.EmployeeId == employeeId && d.Type == type);
        }

        // New records start as Created; an update never changes Status.
        if (existingDoc == null)
        {
            existingDoc = new GeneratedDocument
            {
                CompanyId = companyId,
                EmployeeId = employeeId,
                Type = type,
                Status = HrDocumentStatus.Created
            };
            // Adding only stages the insert; the record gets its Id at the first SaveChangesAsync
            // below.
            db.GeneratedDocuments.Add(existingDoc);
        }

        existingDoc.DocumentName = docName;
        existingDoc.DocumentNumber = docNumber;
        // CreatedAt is overwritten with the document date on every save, which changes the order
        // RecalculateEmployeeStateAsync replays documents in.
        existingDoc.CreatedAt = utcNow;
        // Without an explicit effective date the document takes effect on its own date, e.g.
        // docDate 2024-03-01 with no effectiveDate gives EffectiveDate 2024-03-01.
        existingDoc.EffectiveDate = effectiveDate ?? utcNow;
        existingDoc.Notes = notes;
        existingDoc.DismissalReasonText = dismissalReasonText;
        existingDoc.DurationDays = durationDays;

        // ФОТОЗНІМКИ ДАНИХ ДЛЯ ДРУКУ (STRICT DOCUMENT SNAPSHOT)
        existingDoc.SnapshotLastName = emp.Person?.LastName ?? "";
        existingDoc.SnapshotFirstName = emp.Person?.FirstName ?? "";
        existingDoc.SnapshotPatronymic = emp.Person?.Patronymic ?? "";
        existingDoc.SnapshotFullName = emp.Person?.FullName ?? "";
        existingDoc.SnapshotTaxId = emp.Person?.TaxId ?? "";
        existingDoc.SnapshotGender = emp.Person?.Gender.ToDisplayName() ?? "чоловіча";
        existingDoc.SnapshotAddress = emp.Person?.Address ?? "";
        // Built as "<passport type> <series and number>, вид. <issued by>"; null parts become
        // empty text but the separators remain.
        existingDoc.SnapshotPassportInfo = $"{emp.Person?.PassportType.ToDisplayName()} {emp.Person?.PassportSeriesNumber}, вид. {emp.Person?.PassportIssuedBy}";
        
        // For a transfer, the new position and code are stored even if they are null; every other
        // type copies the employee's current values.
        existingDoc.SnapshotPosition = type == DocumentType.TransferOrder ? newPosition : emp.Position;
        existingDoc.SnapshotProfessionCode = type == DocumentType.TransferOrder ? newProfessionCode : emp.ProfessionCode;
        // Пріоритет: нова зарплата (підвищення) -> базовий оклад працівника
        existingDoc.SnapshotSalary = type == DocumentType.SalaryIncreaseOrder 
            ? newSalary 
            : emp.BaseSalary;
        existingDoc.SnapshotWorkRate = emp.WorkRate;
        existingDoc.SnapshotCompanyName = company.Name;
        existingDoc.SnapshotCompanyTaxId = company.TaxId;
        // Uses "LastName FirstName" of the company's person when there is one, otherwise the
        // company name itself.
        existingDoc.SnapshotDirectorName = company.Person != null ? (company.Person.LastName + " " + company.Person.FirstName) : company.Name;
        // Companies of type Fop always get "ФОП" as the director position, whatever
        // DirectorPosition holds.
        existingDoc.SnapshotDirectorPosition = company.CompanyType == CompanyType.Fop 
            ? "ФОП" 
            : company.DirectorPosition;

        // 6. ЕФЕКТ КАСКАДНОЇ СИНХРОНІЗАЦІЇ V2: відпустки
        await db.SaveChangesAsync().ConfigureAwait(false);

        // Якщо це наказ про відпустку — прив'язуємо останній пов'язаний запис VacationSchedule
        if (type == DocumentType.VacationOrder || type == DocumentType.UnpaidVacationOrder)
        {
            // Беремо найпізнішу за датою початку заяву, що ще не має наказу або прив'язана до цього наказу
            var firstLinked = await db.VacationSchedules
                .Where(v => v.CompanyId == companyId
                         && v.EmployeeId == employeeId
                         && (v.OrderDocumentId == null || v.OrderDocumentId == existingDoc.Id || string.IsNullOrEmpty(v.OrderNumber))
                         && v.Status != VacationStatus.Cancelled)
                .OrderByDescending(v => v.StartDate).FirstOrDefaultAsync().ConfigureAwait(false);

            // Only the single row with the latest StartDate is linked; it gets this order's number
            // and date and becomes Approved, while other pending rows stay unlinked.
            if (firstLinked != null)
            {
                firstLinked.OrderDocumentId = existingDoc.Id;
                firstLinked.OrderNumber = docNumber;
                firstLinked.OrderDate = utcNow;
                firstLinked.Status = VacationStatus.Approved;
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }

        // Якщо це наказ про мобілізацію — автоматично створюємо інтервал псевдо-статусу "М"
        if (type == DocumentType.MobilizationOrder)
        {
            // At most one row is looked up per order, so re-saving a mobilization order updates
            // its row instead of adding another.
            var existingMobEntry = await db.VacationSchedules
                .FirstOrDefaultAsync(v => v.OrderDocumentId == existingDoc.Id).ConfigureAwait(false);

            // EffectiveDate was assigned just above, so the fallback only applies if it somehow
            // became null.
            var mobilizationSafeActualDate = existingDoc.EffectiveDate ?? utcNow;
            // A far-future UTC end date marks the interval as open-ended until a later document
            // closes it.
            var unspecifiedMaxDate = DateTime.SpecifyKind(new DateTime(2099, 12, 31), DateTimeKind.Utc);
            
            // A new row is approved at once, with zero days and zero pay, and records the order's
            // number and date. The notes text takes priority over the default legal reference.
            if (existingMobEntry == null)
            {
                existingMobEntry = new VacationSchedule
                {
                    CompanyId = companyId,
                    EmployeeId = employeeId,
                    LeaveType = LeaveType.Mobilization,
                    StartDate = mobilizationSafeActualDate,
                    EndDate = unspecifiedMaxDate,
                    DaysCount = 0, // 0 днів, не переривається
                    Year = mobilizationSafeActualDate.Year,
                    OrderDocumentId = existingDoc.Id,
                    OrderNumber = docNumber,
                    OrderDate = utcNow,
                    Status = VacationStatus.Approved,
                    ReasonNote = !string.IsNullOrWhiteSpace(notes) ? notes : "ст. 119 КЗпП України (до закінчення особливого періоду)",
                    TotalAmount = 0,
                    AverageDailySalary = 0
                };
                db.VacationSchedules.Add(existingMobEntry);
            }
            else
            {
                // The update branch refreshes dates, number and note but leaves LeaveType, Status
                // and the amounts as they were.
                existingMobEntry.StartDate = mobilizationSafeActualDate;
                existingMobEntry.EndDate = unspecifiedMaxDate;
                existingMobEntry.DaysCount = 0;
                existingMobEntry.OrderNumber = docNumber;
                existingMobEntry.OrderDate = utcNow;
                existingMobEntry.ReasonNote = !string.IsNullOrWhiteSpace(notes) ? notes : "ст. 119 КЗпП України (до закінчення особливого періоду)";
            }
            
            await db.SaveChangesAsync().ConfigureAwait(false);
        }
        // Якщо це наказ про призупинення трудового договору — автоматично створюємо інтервал псевдо-статусу "ПД"
        if (type == DocumentType.SuspensionContractOrder)
        {
            // Same pattern as the mobilization block, using the suspension leave type and its own
            // default reason note.
            var existingSuspEntry = await db.VacationSchedules
                .FirstOrDefaultAsync(v => v.OrderDocumentId == existingDoc.Id).ConfigureAwait(false);

            var suspensionSafeActualDate = existingDoc.EffectiveDate ?? utcNow;
            var unspecifiedMaxDate = DateTime.SpecifyKind(new DateTime(2099, 12, 31), DateTimeKind.Utc);
            
            // Created rows are approved, zero-day and unpaid, ending at the same open-ended date.
            if (existingSuspEntry == null)
            {
                existingSuspEntry = new VacationSchedule
                {
                    CompanyId = companyId,
                    EmployeeId = employeeId,
                    LeaveType = LeaveType.SuspensionContract,
                    StartDate = suspensionSafeActualDate,
                    EndDate = unspecifiedMaxDate,
                    DaysCount = 0, // 0 днів, не переривається
                    Year = suspensionSafeActualDate.Year,
                    OrderDocumentId = existingDoc.Id,
                    OrderNumber = docNumber,
                    OrderDate = utcNow,
                    Status = VacationStatus.Approved,
                    ReasonNote = !string.IsNullOrWhiteSpace(notes) ? notes : "ст. 13 Закону № 2136-IX (воєнний стан)",
                    TotalAmount = 0,
                    AverageDailySalary = 0
                };
                db.VacationSchedules.Add(existingSuspEntry);
            }
            else
            {
                // As with mobilization, only dates, order number and note are refreshed on
                // re-save.
                existingSuspEntry.StartDate = suspensionSafeActualDate;
                existingSuspEntry.EndDate = unspecifiedMaxDate;
                existingSuspEntry.DaysCount = 0;
                existingSuspEntry.OrderNumber = docNumber;
                existingSuspEntry.OrderDate = utcNow;
                existingSuspEntry.ReasonNote = !string.IsNullOrWhiteSpace(notes) ? notes : "ст. 13 Закону № 2136-IX (воєнний стан)";
            }
            
            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        // 7. КОРЕКТНЕ ВИЗНАЧЕННЯ СТАТУСУ ПРАЦІВНИКА
        await RecalculateEmployeeStateAsync(employeeId).ConfigureAwait(false);

        // Публікуємо події для реактивності інших сторінок
        await _notifier.NotifyDataChangedAsync("Employees").ConfigureAwait(false);
        // Both notifications go out only after the recalculation, so listeners reload the final
        // employee state.
        await _notifier.NotifyDataChangedAsync("HrDocuments").ConfigureAwait(false);

        // The returned entity belongs to a context that has already been disposed.
        return existingDoc;
    }

    /// <summary>
    /// Rebuilds the employee's flags from scratch using that employee's active documents. It can be
    /// called alone, for example after a delete, and does nothing if the employee does not exist.
    /// </summary>
    public async Task RecalculateEmployeeStateAsync(int employeeId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        
        var emp = await db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
        // Documents are taken for the employee across every company and sorted by CreatedAt, then
        // Id, so appliers run oldest first and a later document can override an earlier one.
        if (emp == null) return;

        // ЗАВАНТАЖЕННЯ ТА ЯВНЕ СОРТУВАННЯ ЖУРНАЛУ
        var allDocs = await db.GeneratedDocuments
            .Where(d => d.EmployeeId == employeeId && !d.IsCancelled)
            .OrderBy(d => d.CreatedAt)
            .ThenBy(d => d.Id)
            .ToListAsync().ConfigureAwait(false);

        // 1. Скидаємо стандартні статуси за замовчуванням перед сканом (щоб скасовані документи не лишали галочки)
        var hireApp = allDocs.FirstOrDefault(d => d.Type == DocumentType.HireApplication);
        // The statement and contract dates come from the earliest active document of each type;
        // with none, the flag is false and the date null.
        emp.HasStatement = hireApp != null;
        emp.StatementDate = hireApp?.CreatedAt;

        var hireContract = allDocs.FirstOrDefault(d => d.Type == DocumentType.EmploymentContract);
        emp.HasContract = hireContract != null;
        emp.ContractDate = hireContract?.CreatedAt;

        // These flags only record presence and carry no date.
        emp.HasNotification = allDocs.Any(d => d.Type == DocumentType.DpsNotification);
        emp.HasDismissalStatement = allDocs.Any(d => d.Type == DocumentType.DismissalApplication);

        // 2. Якщо немає жодного наказу про прийняття — скидаємо ознаки наказу, аліментів та звільнення
        var firstHireOrder = allDocs.FirstOrDefault(d => d.Type == DocumentType.HireOrder);
        // Without an active hire order, order, alimony and dismissal data are all cleared and
        // saved, and no applier runs, even if later documents exist.
        if (firstHireOrder == null)
        {
            emp.HasOrder = false;
            emp.OrderDate = null;
            emp.HireDate = null;
            emp.HasAlimony = false;
            emp.HasDismissalOrder = false;
            emp.DismissalDate = null;
            emp.DismissalReason = null;
            await db.SaveChangesAsync().ConfigureAwait(false);
            return;
        }

        // 3. Делегуємо синхронізацію детермінованій стратегії ітеративного аплікатора (STRATEGY PATTERN)
        emp.HasAlimony = false;
        emp.HasDismissalOrder = false;
        emp.DismissalDate = null;
        emp.DismissalReason = null;

        foreach (var doc in allDocs)
        {
            // Documents whose type has no registered applier are skipped silently.
            var applier = _stateAppliers.FirstOrDefault(a => a.SupportedType == doc.Type);
            applier?.Apply(emp, doc);
        }

        // A single save stores every flag change made by the resets and the appliers.
        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Отримує відфільтрований та відсортований список документів для реєстру відділу кадрів.
    /// </summary>
    public async Task<List<GeneratedDocument>> GetDocumentsAsync(int companyId, int? employeeId = null, DocumentType? type = null, string? search = null)
    {
        // Read-only query: AsNoTracking, with Employee, Person and Company loaded so the caller
        // can show names without further queries.
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        
        var query = db.GeneratedDocuments
            .AsNoTracking()
            .Include(d => d.Employee)!.ThenInclude(e => e!.Person)
            .Include(d => d.Company)
            .Where(d => d.CompanyId == companyId);

        // A null or non-positive employeeId returns every employee's documents; cancelled
        // documents are not filtered out.
        if (employeeId.HasValue && employeeId.Value > 0)
        {
            query = query.Where(d => d.EmployeeId == employeeId.Value);
        }

        if (type.HasValue)
        {
            query = query.Where(d => d.Type == type.Value);
        }

        // Search is trimmed and lowercased, then matched as a substring of the name, number,
        // snapshot last name, or the employee's current first or last name. For example, " Bon "
        // matches a document number containing "bon".
        if (!string.IsNullOrWhiteSpace(search))
        {
            var q = search.Trim().ToLower();
            query = query.Where(d => 
                d.DocumentName.ToLower().Contains(q) || 
                d.DocumentNumber.ToLower().Contains(q) ||
                (d.SnapshotLastName != null && d.SnapshotLastName.ToLower().Contains(q)) ||
                (d.Employee != null && d.Employee.Person != null && 
                    (d.Employee.Person.LastName.ToLower().Contains(q) || d.Employee.Person.FirstName.ToLower().Contains(q))));
        }

        // Newest first by CreatedAt, which is the document date set when the document was saved.
        return await query.OrderByDescending(d => d.CreatedAt).ToListAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Видаляє кадровий документ з бази даних та перераховує статус працівника.
    /// </summary>
    public async Task DeleteDocumentAsync(int id)
    {
        // An unknown id is ignored quietly: no exception and no notification.
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        
        var doc = await db.GeneratedDocuments.FindAsync(id).ConfigureAwait(false);
        if (doc != null)
        {
            // Unlike the save path, this list includes cancelled documents, so CanDelete judges
            // against the employee's full history.
            var allDocs = await db.GeneratedDocuments
                .Where(d => d.EmployeeId == doc.EmployeeId)
                .ToListAsync().ConfigureAwait(false);

            // True if any schedule row points to this document as its application or its order.
            var hasVacLinks = await db.VacationSchedules
                .AnyAsync(v => v.ApplicationDocumentId == doc.Id || v.OrderDocumentId == doc.Id).ConfigureAwait(false);

            var (canDelete, warning) = _dependencyService.CanDelete(doc, allDocs, hasVacLinks);
            if (!canDelete)
            {
                throw new InvalidOperationException(warning);
            }

            if (doc.Type == DocumentType.VacationOrder || doc.Type == DocumentType.UnpaidVacationOrder)
            {
                // Rows are matched either by document id or, for rows without a document id, by
                // the same employee and order number. Matched rows return to Calculated with their
                // order data cleared, so a new order can link them.
                var vacations = await db.VacationSchedules
                    .Where(v => v.OrderDocumentId == doc.Id || (v.EmployeeId == doc.EmployeeId && v.OrderDocumentId == null && v.OrderNumber == doc.DocumentNumber))
                    .ToListAsync().ConfigureAwait(false);
                foreach (var v in vacations)
                {
                    v.OrderDocumentId = null;
                    v.OrderNumber = null;
                    v.OrderDate = null;
                    v.Status = VacationStatus.Calculated;
                }
            }
            else if (doc.Type == DocumentType.MobilizationOrder || 
                     doc.Type == DocumentType.SuspensionContractOrder)
            {
                // The open-ended mobilization or suspension rows exist only because of this order,
                // so they are deleted together with it.
                var entries = await db.VacationSchedules
                    .Where(v => v.OrderDocumentId == doc.Id)
                    .ToListAsync().ConfigureAwait(false);
                db.VacationSchedules.RemoveRange(entries);
            }

            // The id is read before Remove, because the recalculation after the save needs it.
            var employeeId = doc.EmployeeId;
            db.GeneratedDocuments.Remove(doc);
            // One save commits the schedule changes and the document removal together.
            await db.SaveChangesAsync().ConfigureAwait(false);

            // A document without a positive employee id has no employee state to rebuild.
            if (employeeId.HasValue && employeeId.Value > 0)
            {
                await RecalculateEmployeeStateAsync(employeeId.Value).ConfigureAwait(false);
            }

            await _notifier.NotifyDataChangedAsync("Employees").ConfigureAwait(false);
            await _notifier.NotifyDataChangedAsync("HrDocuments").ConfigureAwait(false);
        }
    }
}

/*
 * Reads and writes employees and the person records linked to them. Each method opens its own
 * short-lived database context from the factory and disposes it before returning. Saving first
 * finds or creates the person, by tax number or by the employee's current link, and copies the
 * form fields onto it. It then inserts or updates the employee and commits, and only after that
 * passes the id to the document registry and signals that employees changed. Deleting refuses when
 * payroll, document, vacation or sick-leave rows exist; otherwise it removes the employee with its
 * opening balances and salary history, and drops the person once nothing else refers to it.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

    public class EmployeeService
    {
        /// <summary>
        /// A factory rather than a shared context: every method creates and disposes its own, so no
        /// tracked entities carry over between calls.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        /// <summary>
        /// Used only once a save has committed, and given only the new or updated employee id.
        /// </summary>
        private readonly DocumentRegistryService _docRegistryService;
        /// <summary>
        /// Receives the "Employees" signal after each save, and after a delete that found the
        /// employee.
        /// </summary>
        private readonly AppNotifierService _notifier;

        public EmployeeService(IDbContextFactory<AppDbContext> dbFactory, DocumentRegistryService docRegistryService, AppNotifierService notifier)
        {
            _dbFactory = dbFactory;
            _docRegistryService = docRegistryService;
            _notifier = notifier;
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace tax number without querying; otherwise it
        /// searches for the trimmed value, so " 123 " is looked up as "123".
        /// </summary>
        public async Task<Person?> FindPersonByTaxIdAsync(string taxId)
        {
            if (string.IsNullOrWhiteSpace(taxId)) 
                return null;

            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            string cleanTaxId = taxId.Trim();
            
            return await db.Persons.AsNoTracking().FirstOrDefaultAsync(p => p.TaxId == cleanTaxId).ConfigureAwait(false);
        }

        /// <summary>
        /// Filters to one company and loads each person; the list is detached, so edits to it are
        /// not written back.
        /// </summary>
        public async Task<List<Employee>> GetEmployeesByCompanyAsync(int companyId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            return await db.Employees
                .AsNoTracking()
                .Include(e => e.Person)
                .Where(e => e.CompanyId == companyId)
                .OrderBy(e => e.Person != null ? e.Person.LastName : "")
                .ToListAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A null, zero or negative companyId means all companies, and a positive one filters to
        /// that company; the company is loaded here as well as the person.
        /// </summary>
        public async Task<List<Employee>> GetEmployeesWithDetailsAsync(int? companyId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            var query = db.Employees
                .AsNoTracking()
                .Include(e => e.Person)
                .Include(e => e.Company)
                .AsQueryable();

            if (companyId.HasValue && companyId.Value > 0)
            {
                query = query.Where(e => e.CompanyId == companyId.Value);
            }

            return await query.OrderBy(e => e.Person != null ? e.Person.LastName : "").ToListAsync();
        }

        /// <summary>
        /// Returns null when no employee has the id; only the person is loaded, not the company.
        /// </summary>
        public async Task<Employee?> GetEmployeeByIdAsync(int employeeId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            return await db.Employees
                .AsNoTracking()
                .Include(e => e.Person)
                .FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
        }

        /// <summary>
        /// Same query as GetEmployeeByIdAsync: detached, person loaded, null when the id is absent.
        /// </summary>
        public async Task<Employee?> GetFullEmployeeDetailsAsync(int employeeId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Employees
                .AsNoTracking()
                .Include(e => e.Person)
                .FirstOrDefaultAsync(e => e.Id == employeeId);
        }

        /// <summary>
        /// Counts rows in four tables that reference the employee and adds one label per table with
        /// a non-zero count, the count in brackets; three payroll rows give a payroll label ending
        /// in "(3)". An empty list means none were found, which DeleteEmployeeAsync requires before
        /// deleting.
        /// </summary>
        public async Task<List<string>> GetEmployeeDependenciesAsync(int employeeId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var deps = new List<string>();

            var payrolls = await db.MonthlyPayrolls.CountAsync(p => p.EmployeeId == employeeId);
            if (payrolls > 0) deps.Add($"Зарплатні нарахування/табелі ({payrolls})");

            var documents = await db.GeneratedDocuments.CountAsync(d => d.EmployeeId == employeeId);
            if (documents > 0) deps.Add($"Кадрові документи/накази ({documents})");

            var vacations = await db.VacationSchedules.CountAsync(v => v.EmployeeId == employeeId);
            if (vacations > 0) deps.Add($"Розрахунки відпусток ({vacations})");

            var sickLeaves = await db.SickLeaves.CountAsync(s => s.EmployeeId == employeeId);
            if (sickLeaves > 0) deps.Add($"Лікарняні листи ({sickLeaves})");

            return deps;
        }

        /// <summary>
        /// An employee.Id of 0 inserts a new employee, and any other id updates that row, throwing
        /// InvalidOperationException if it does not exist; returns the saved employee's id.
        /// </summary>
        public async Task<int> SaveEmployeeWithPersonAsync(Employee employee, Person personData)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            // A null or blank tax number becomes the empty string; such a person is not matched by
            // tax number but keeps the employee's current person, or gets a new one.
            string cleanTaxId = personData.TaxId?.Trim() ?? string.Empty;

            // A non-blank tax number is matched against all persons, so a person already linked
            // elsewhere is reused and relinked. With a blank tax number, an existing employee
            // keeps its current person. A found person is tracked, so the copies below become
            // updates.
            var person = cleanTaxId.Length > 0
                ? await db.Persons.FirstOrDefaultAsync(p => p.TaxId == cleanTaxId).ConfigureAwait(false)
                : employee.Id != 0
                    ? await db.Employees.Where(e => e.Id == employee.Id).Select(e => e.Person).FirstOrDefaultAsync().ConfigureAwait(false)
                    : null;
            // The new person is only added to the context here; it is inserted and gets its key in
            // the same SaveChangesAsync as the employee.
            if (person == null)
            {
                person = new Person();
                db.Persons.Add(person);
            }

            // Every person field is overwritten from personData, nulls included, so callers must
            // pass the whole person and not only changed fields.
            person.TaxId = cleanTaxId;
            person.LastName = personData.LastName?.Trim() ?? string.Empty;
            person.FirstName = personData.FirstName?.Trim() ?? string.Empty;
            person.Patronymic = personData.Patronymic?.Trim();
            person.BirthDate = personData.BirthDate;
            person.Gender = personData.Gender;
            // Blank citizenship falls back to the default country name instead of staying empty.
            person.Citizenship = string.IsNullOrWhiteSpace(personData.Citizenship) ? "Україна" : personData.Citizenship.Trim();
            person.Phone = personData.Phone;
            person.Email = personData.Email?.Trim();
            person.PassportType = personData.PassportType;
            person.PassportSeriesNumber = personData.PassportSeriesNumber?.Trim();
            person.PassportIssuedBy = personData.PassportIssuedBy?.Trim();
            person.PassportIssueDate = personData.PassportIssueDate;
            // Unzr is kept only for the IdCard passport type; for any other type it is set to null
            // even if personData carries one.
            person.Unzr = personData.PassportType == PassportType.IdCard ? personData.Unzr?.Trim() : null;
            person.Address = personData.Address?.Trim();

            int targetEmpId;
            // The insert path builds a fresh entity instead of adding the passed-in object, so
            // only the fields listed below are taken from it.
            if (employee.Id == 0)
            {
                // Створення нового працівника
                var newEmp = new Employee
                {
                    CompanyId = employee.CompanyId,
                    Person = person,
                    Position = employee.Position,
                    ProfessionCode = employee.ProfessionCode,
                    BaseSalary = employee.BaseSalary,
                    WorkRate = employee.WorkRate,
                    IsMainJob = employee.IsMainJob,
                    IsDisabled = employee.IsDisabled,
                    PaymentType = employee.PaymentType,
                    HasAlimony = employee.HasAlimony,
                    AlimonyDocNumber = employee.AlimonyDocNumber,
                    AlimonyStartDate = employee.AlimonyStartDate,
                    AlimonyEndDate = employee.AlimonyEndDate,
                    AlimonyType = employee.AlimonyType,
                    AlimonyPercent = employee.AlimonyPercent,
                    AlimonyFixedAmount = employee.AlimonyFixedAmount,
                    AlimonyRecipientName = employee.AlimonyRecipientName,
                    AlimonyRecipientTaxId = employee.AlimonyRecipientTaxId,
                    AlimonyRecipientIban = employee.AlimonyRecipientIban?.Trim().ToUpper()
                };
                db.Employees.Add(newEmp);
                await db.SaveChangesAsync().ConfigureAwait(false);
                // The generated key is set on newEmp by SaveChangesAsync, which is why the id is
                // read after the save.
                targetEmpId = newEmp.Id;
            }
            else
            {
                // Оновлення існуючого працівника
                var existingEmp = await db.Employees.FirstOrDefaultAsync(e => e.Id == employee.Id).ConfigureAwait(false)
                                  ?? throw new InvalidOperationException($"Працівника з ID {employee.Id} не знайдено.");

                existingEmp.CompanyId = employee.CompanyId;
                existingEmp.Person = person;
                existingEmp.IsMainJob = employee.IsMainJob;
                existingEmp.IsDisabled = employee.IsDisabled;
                existingEmp.PaymentType = employee.PaymentType;
                
                // Якщо є накази, службові дані не оновлюємо безпосередньо
                if (!existingEmp.HasOrder)
                {
                    // Position, profession code, salary and rate are applied only while HasOrder
                    // is false; once it is true they stay as stored, so a new salary in the form
                    // is not applied.
                    existingEmp.Position = employee.Position;
                    existingEmp.ProfessionCode = employee.ProfessionCode;
                    existingEmp.BaseSalary = employee.BaseSalary;
                    existingEmp.WorkRate = employee.WorkRate;
                }

                existingEmp.HasAlimony = employee.HasAlimony;
                existingEmp.AlimonyDocNumber = employee.AlimonyDocNumber;
                existingEmp.AlimonyStartDate = employee.AlimonyStartDate;
                existingEmp.AlimonyEndDate = employee.AlimonyEndDate;
                existingEmp.AlimonyType = employee.AlimonyType;
                existingEmp.AlimonyPercent = employee.AlimonyPercent;
                existingEmp.AlimonyFixedAmount = employee.AlimonyFixedAmount;
                existingEmp.AlimonyRecipientName = employee.AlimonyRecipientName;
                existingEmp.AlimonyRecipientTaxId = employee.AlimonyRecipientTaxId;
                // Trimmed and upper-cased on both paths, so " ua12 " is stored as "UA12".
                existingEmp.AlimonyRecipientIban = employee.AlimonyRecipientIban?.Trim().ToUpper();

                // Committed before the registry call below, which receives only the id.
                await db.SaveChangesAsync().ConfigureAwait(false);
                targetEmpId = existingEmp.Id;
            }

            // Синхронізуємо state працівника
            await _docRegistryService.RecalculateEmployeeStateAsync(targetEmpId).ConfigureAwait(false);
            
            // Сигналізуємо про зміну даних
            await _notifier.NotifyDataChangedAsync("Employees");
            
            // For an insert this is the newly generated key; for an update it is the id that was
            // passed in.
            return targetEmpId;
        }

        /// <summary>
        /// Dependencies are checked first through GetEmployeeDependenciesAsync, which opens its own
        /// context; any found data aborts with an InvalidOperationException that lists the labels
        /// separated by commas. An unknown id is not an error: nothing is removed and no
        /// notification is sent.
        /// </summary>
        public async Task DeleteEmployeeAsync(int employeeId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            
            var dependencies = await GetEmployeeDependenciesAsync(employeeId);
            if (dependencies.Any())
            {
                var depString = string.Join(", ", dependencies);
                throw new InvalidOperationException($"Неможливо видалити працівника, оскільки за ним зафіксовано дані: {depString}. Для звільнення оформіть Наказ про звільнення або змініть статус на «Звільнений».");
            }
            
            var employee = await db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
            if (employee != null)
            {
                // Captured before removal, because the person is handled only after the employee
                // row is gone.
                int? personId = employee.PersonId;

                // Видаляємо залежні записи бази
                var ob = db.EmployeeOpeningBalances.Where(b => b.EmployeeId == employeeId);
                // Opening balances and salary history are deleted in the same SaveChangesAsync as
                // the employee, so they are removed together.
                db.EmployeeOpeningBalances.RemoveRange(ob);

                var hist = db.EmployeeSalaryHistories.Where(h => h.EmployeeId == employeeId);
                db.EmployeeSalaryHistories.RemoveRange(hist);

                db.Employees.Remove(employee);
                await db.SaveChangesAsync().ConfigureAwait(false);

                // Runs after the employee delete is committed, so the other-employees check no
                // longer counts this one; the person is removed only when no company, counterparty
                // or remaining employee refers to it.
                if (personId.HasValue && personId.Value > 0)
                {
                    var isUsedInCompanies = await db.Companies.AnyAsync(c => c.PersonId == personId.Value);
                    var isUsedInCounterparties = await db.Counterparties.AnyAsync(cp => cp.PersonId == personId.Value);
                    var isUsedInOtherEmployees = await db.Employees.AnyAsync(e => e.PersonId == personId.Value);
                    
                    if (!isUsedInCompanies && !isUsedInCounterparties && !isUsedInOtherEmployees)
                    {
                        var person = await db.Persons.FindAsync(personId.Value);
                        if (person != null)
                        {
                            db.Persons.Remove(person);
                            await db.SaveChangesAsync().ConfigureAwait(false);
                        }
                    }
                }
                
                // Sent only when the employee existed, whether or not the person was also removed.
                await _notifier.NotifyDataChangedAsync("Employees");
            }
        }
    }

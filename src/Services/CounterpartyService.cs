/*
 * Reads, saves, archives and deletes counterparty records through Entity Framework Core, with each
 * database access opening and disposing its own context from the factory. Reads are mostly
 * no-tracking and include the linked Person. SaveAsync is the main write path: it normalizes
 * codes, rejects a duplicate tax code, inserts or updates, and shares one Person row per tax code.
 * It then links unassigned bank transactions that carry the same tax code. The service record
 * named "Разовий покупець" is created on demand and filtered out of the list and search results.
 */
using Microsoft.EntityFrameworkCore;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.Extensions.Configuration;

namespace ElbeDor.Services;

public class CounterpartyService
{
    /// <summary>
    /// Every method opens its own short-lived context, so entities handed back to callers are not
    /// tracked by any live context.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public CounterpartyService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// isArchived picks which archive state to return, and includeArchived=true ignores it. For
    /// example, (true, false) gives only archived rows, while (any, true) gives every row except
    /// the one-time customer.
    /// </summary>
    public async Task<List<Counterparty>> GetCounterpartiesAsync(bool isArchived = false, bool includeArchived = false)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        
        var query = db.Counterparties.AsNoTracking().AsQueryable();
        
        if (!includeArchived)
        {
            query = query.Where(c => c.IsArchived == isArchived);
        }

        // Завжди виключаємо службового контрагента "Разовий покупець"
        query = query.Where(c => c.Name != "Разовий покупець");

        return await query.Include(c => c.Person).OrderBy(c => c.Name).ToListAsync();
    }

    /// <summary>
    /// Returns the active counterparties, or every counterparty when includeArchived is true.
    /// </summary>
    public async Task<List<Counterparty>> GetAllAsync(bool includeArchived = false)
    {
        return await GetCounterpartiesAsync(isArchived: false, includeArchived: includeArchived);
    }

    public async Task<Counterparty?> GetByIdAsync(int id)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Counterparties
            .AsNoTracking()
            .Include(c => c.Person)
            .FirstOrDefaultAsync(c => c.Id == id);
    }

    /// <summary>
    /// Builds readable labels with counts for the records that point at the counterparty; an empty
    /// list means none were found. Only primary documents and bank transactions are counted.
    /// </summary>
    public async Task<List<string>> GetDependenciesAsync(int counterpartyId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var dependencies = new List<string>();

        var docCount = await db.PrimaryDocuments.CountAsync(d => d.CounterpartyId == counterpartyId);
        if (docCount > 0) dependencies.Add($"Первинні документи ({docCount})");

        var txCount = await db.BankTransactions.CountAsync(t => t.CounterpartyId == counterpartyId);
        if (txCount > 0) dependencies.Add($"Банківські транзакції ({txCount})");

        return dependencies;
    }

    /// <summary>
    /// A null argument is ignored. The passed object is changed in place: its codes are normalized,
    /// and on insert EF writes the generated Id back into it, which the transaction linking at the
    /// end relies on.
    /// </summary>
    public async Task SaveAsync(Counterparty counterparty)
    {
        if (counterparty == null) return;

        using var db = await _dbFactory.CreateDbContextAsync();
        // A null TaxId becomes empty, so both the uniqueness check and the transaction linking
        // skip it.
        counterparty.TaxId = counterparty.TaxId?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(counterparty.Iban))
        {
            // Spaces are removed and letters upper-cased, so "ua12 34" is stored as "UA1234".
            counterparty.Iban = counterparty.Iban.Trim().Replace(" ", "").ToUpper();
        }

        // Валідація: перевірка унікальності ЄДРПОУ/ІПН, якщо код не порожній
        if (!string.IsNullOrEmpty(counterparty.TaxId))
        {
            // The record's own Id is excluded, so re-saving an unchanged counterparty does not
            // count as a conflict with itself.
            var isDuplicate = await db.Counterparties
                .AnyAsync(c => c.Id != counterparty.Id && c.TaxId == counterparty.TaxId);

            if (isDuplicate)
            {
                throw new InvalidOperationException($"Контрагент з кодом ЄДРПОУ/ІПН '{counterparty.TaxId}' вже існує в системі.");
            }
        }

        // An Id of 0 marks a record not yet in the database.
        if (counterparty.Id == 0)
        {
            // Перевірка на існуючу особу фізлиця (якщо є Person із TaxId)
            if (counterparty.Type != CounterpartyType.LegalEntity && counterparty.Person != null && !string.IsNullOrWhiteSpace(counterparty.Person.TaxId))
            {
                // A stored Person with the same tax code is reused rather than duplicated, and the
                // incoming fields are copied onto it.
                var existingPerson = await db.Persons.FirstOrDefaultAsync(p => p.TaxId == counterparty.Person.TaxId);
                if (existingPerson != null)
                {
                    UpdatePersonFields(existingPerson, counterparty.Person);
                    counterparty.Person = existingPerson;
                    counterparty.PersonId = existingPerson.Id;
                }
            }

            // A Person with a key is attached first, so the Add below does not try to insert it as
            // a new row.
            if (counterparty.Person != null && counterparty.Person.Id != 0)
            {
                db.Persons.Attach(counterparty.Person);
            }

            // Add inserts the counterparty together with any new, still-untracked Person reachable
            // from it.
            db.Counterparties.Add(counterparty);
            await db.SaveChangesAsync();
        }
        else
        {
            // Loaded with tracking and with Person, so the changes below are detected on save.
            var existing = await db.Counterparties
                .Include(c => c.Person)
                .FirstOrDefaultAsync(c => c.Id == counterparty.Id);
                
            if (existing == null)
            {
                throw new InvalidOperationException($"Контрагента з ID {counterparty.Id} не знайдено в базі даних.");
            }

            // SetValues copies scalar properties, including the PersonId foreign key, but no
            // navigations, so the Person link is handled separately below.
            db.Entry(existing).CurrentValues.SetValues(counterparty);

            // For non-legal types, the already linked person is edited in place. Otherwise a
            // stored person with the same tax code is linked, or else the incoming Person is used.
            if (counterparty.Type != CounterpartyType.LegalEntity && counterparty.Person != null)
            {
                if (existing.Person != null)
                {
                    UpdatePersonFields(existing.Person, counterparty.Person);
                }
                else
                {
                    // As on the insert path, this lookup runs only when the Person tax code is
                    // not empty.
                    var existingPerson = string.IsNullOrWhiteSpace(counterparty.Person.TaxId)
                        ? null
                        : await db.Persons.FirstOrDefaultAsync(p => p.TaxId == counterparty.Person.TaxId);
                    if (existingPerson != null)
                    {
                        UpdatePersonFields(existingPerson, counterparty.Person);
                        existing.Person = existingPerson;
                        existing.PersonId = existingPerson.Id;
                    }
                    else
                    {
                        existing.Person = counterparty.Person;
                    }
                }
            }
            else if (counterparty.Type == CounterpartyType.LegalEntity)
            {
                // Legal entities lose their person link here; the Person row itself is left in the
                // database.
                existing.PersonId = null;
                existing.Person = null;
            }

            await db.SaveChangesAsync();
        }

        // Автисправлення транзакцій по ІПН
        if (!string.IsNullOrEmpty(counterparty.TaxId))
        {
            string cleanTaxId = counterparty.TaxId.Trim();
            // Runs on the same context after the save, so counterparty.Id is set even for a new
            // record. For example, saving tax code "12345678" links every transaction that has no
            // counterparty and that recorded tax code.
            var orphanedTransactions = await db.BankTransactions
                .Where(t => t.CounterpartyId == null && t.CounterpartyTaxId == cleanTaxId)
                .ToListAsync();

            if (orphanedTransactions.Any())
            {
                foreach (var tx in orphanedTransactions)
                {
                    tx.CounterpartyId = counterparty.Id;
                    // Only New and NewCounterparty move to Recognized; transactions in other
                    // states are linked but keep their status.
                    if (tx.Status == BankTransactionStatus.New || tx.Status == BankTransactionStatus.NewCounterparty)
                    {
                        tx.Status = BankTransactionStatus.Recognized;
                    }
                }
                await db.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Отримує або створює службового контрагента-покупця "Разовий покупець" (фізособа).
    /// </summary>
    public async Task<Counterparty> GetOrCreateOneTimeCustomerAsync()
    {
        // Looks the record up by its fixed name, including archived rows, so one record is reused
        // and brought back from the archive if needed.
        using var db = await _dbFactory.CreateDbContextAsync();
        string name = "Разовий покупець";
        var existing = await db.Counterparties
            .Include(c => c.Person)
            .FirstOrDefaultAsync(c => c.Name == name);

        if (existing != null)
        {
            if (existing.IsArchived)
            {
                existing.IsArchived = false;
                await db.SaveChangesAsync();
            }
            return existing;
        }

        // Added directly rather than through SaveAsync. It has an empty tax code and no Person.
        var oneTime = new Counterparty
        {
            Name = name,
            TaxId = string.Empty,
            Type = CounterpartyType.Individual,
            Role = CounterpartyRole.Customer,
            TaxSystem = null,
            HasVat = false,
            CreatedAt = DateTime.UtcNow,
            IsArchived = false
        };

        db.Counterparties.Add(oneTime);
        await db.SaveChangesAsync();
        return oneTime;
    }

    /// <summary>
    /// Names, birth date and gender are always overwritten, even with empty values. Contact fields
    /// change only when a non-blank value is given. The passport group is replaced as a whole only
    /// when a series number is present, so partial input does not erase stored data.
    /// </summary>
    private static void UpdatePersonFields(Person target, Person source)
    {
        target.LastName = source.LastName;
        target.FirstName = source.FirstName;
        target.Patronymic = source.Patronymic;
        target.BirthDate = source.BirthDate;
        target.Gender = source.Gender;

        // Оновлюємо тільки якщо поля введені
        if (!string.IsNullOrWhiteSpace(source.Address)) target.Address = source.Address;
        if (!string.IsNullOrWhiteSpace(source.Phone)) target.Phone = source.Phone;
        if (!string.IsNullOrWhiteSpace(source.Email)) target.Email = source.Email;

        // Паспортні дані
        if (!string.IsNullOrWhiteSpace(source.PassportSeriesNumber))
        {
            target.PassportType = source.PassportType;
            target.PassportSeriesNumber = source.PassportSeriesNumber;
            target.PassportIssuedBy = source.PassportIssuedBy;
            target.PassportIssueDate = source.PassportIssueDate;
            target.Unzr = source.Unzr;
        }
    }

    /// <summary>
    /// Отримує або створює базового контрагента (напр. для сканування ТТН)
    /// </summary>
    public async Task<Counterparty> GetOrCreateQuickCounterpartyAsync(string name, string taxId, string iban, CounterpartyType type)
    {
        // A null or blank taxId becomes empty, which skips the lookup and always creates a new
        // record.
        string cleanTaxId = taxId?.Trim() ?? string.Empty;

        if (!string.IsNullOrEmpty(cleanTaxId))
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var existing = await db.Counterparties
                .Include(c => c.Person)
                .FirstOrDefaultAsync(c => c.TaxId == cleanTaxId);

            // An existing match is returned as stored, archived or not, and the given name and
            // IBAN are ignored.
            if (existing != null) return existing;
        }

        // The new record is always a Supplier. It goes through SaveAsync, so normalization, the
        // duplicate check and transaction linking all apply, and newCp receives its Id there.
        var newCp = new Counterparty
        {
            Name = name.Trim(),
            TaxId = cleanTaxId,
            Iban = string.IsNullOrWhiteSpace(iban) ? null : iban.Trim().Replace(" ", "").ToUpper(),
            Type = type,
            Role = CounterpartyRole.Supplier
        };

        await SaveAsync(newCp);
        return newCp;
    }


    /// <summary>
    /// Архівація (м'яке видалення)
    /// </summary>
    public async Task ArchiveAsync(int counterpartyId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        // A missing Id is ignored without any error; the same holds in RestoreAsync.
        var cp = await db.Counterparties.FindAsync(counterpartyId);
        if (cp != null)
        {
            cp.IsArchived = true;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Відновлення з архіву
    /// </summary>
    public async Task RestoreAsync(int counterpartyId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var cp = await db.Counterparties.FindAsync(counterpartyId);
        if (cp != null)
        {
            cp.IsArchived = false;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Повне видалення з перевіркою залежностей
    /// </summary>
    public async Task HardDeleteAsync(Counterparty counterparty)
    {
        if (counterparty == null) return;
        using var db = await _dbFactory.CreateDbContextAsync();
        // Only the Id of the argument is used; the row is reloaded from the database.
        var cp = await db.Counterparties.FindAsync(counterparty.Id);
        if (cp != null)
        {
            // Read before removal, because the Person cleanup below needs it after the
            // counterparty is gone.
            var personId = cp.PersonId;
            db.Counterparties.Remove(cp);
            // The counterparty is deleted first, so the usage check below no longer counts it.
            await db.SaveChangesAsync();

            // Пробуємо видалити пов'язану сутність Person, якщо її більше ніхто не використовує
            if (personId.HasValue && personId.Value > 0)
            {
                // The Person row is deleted only when no company, employee or counterparty still
                // references it.
                bool isUsedInCompanies = await db.Companies.AnyAsync(c => c.PersonId == personId.Value);
                bool isUsedInEmployees = await db.Employees.AnyAsync(e => e.PersonId == personId.Value);
                bool isUsedInCounterparties = await db.Counterparties.AnyAsync(x => x.PersonId == personId.Value);

                if (!isUsedInCompanies && !isUsedInEmployees && !isUsedInCounterparties)
                {
                    var person = await db.Persons.FindAsync(personId.Value);
                    if (person != null)
                    {
                        db.Persons.Remove(person);
                        await db.SaveChangesAsync();
                    }
                }
            }
        }
    }

    public async Task<Person?> FindPersonByTaxIdAsync(string taxId)
    {
        // A blank value, or one shorter than 8 characters after trimming, returns null without a
        // query; for example, " 1234567 " gives null.
        if (string.IsNullOrWhiteSpace(taxId) || taxId.Trim().Length < 8) return null;
        using var db = await _dbFactory.CreateDbContextAsync();
        string cleanTaxId = taxId.Trim();
        return await db.Persons.AsNoTracking().FirstOrDefaultAsync(p => p.TaxId == cleanTaxId);
    }

    /// <summary>
    /// Пошук за назвою або кодом (без архівованих)
    /// </summary>
    public async Task<List<Counterparty>> SearchAsync(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // A blank query returns the full active list, sorted by name and with no limit.
            return await GetCounterpartiesAsync(isArchived: false, includeArchived: false);
        }

        using var db = await _dbFactory.CreateDbContextAsync();
        // The query is lower-cased and matched against the lower-cased name and the raw tax code.
        // At most 20 rows come back, in no set order.
        var q = query.Trim().ToLower();
        
        return await db.Counterparties
            .AsNoTracking()
            .Include(c => c.Person)
            .Where(c => !c.IsArchived && c.Name != "Разовий покупець" && 
                       (c.Name.ToLower().Contains(q) || c.TaxId.Contains(q)))
            .Take(20) // ліміт
            .ToListAsync();
    }
}

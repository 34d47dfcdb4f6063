/*
 * Reads and writes companies together with their owner person, bank accounts, KVED links and
 * tax-system history, all through short-lived contexts from a factory. SaveCompanyAsync runs its
 * checks, inserts or updates and KVED replacement inside one transaction, and it opens a new
 * tax-history period whenever the tax system or VAT flag changes.
 * CreateCompanyAndAccountFromImportAsync instead finds or creates the person, company and account
 * step by step from loose import values, and it relies on GenerateUniquePrefixInternalAsync for a
 * free two-letter document prefix. The list and by-id reads fill ActiveEmployeesCount with one
 * shared rule: the employee has an order, has no dismissal order, and has no dismissal date or a
 * future one.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

public class CompanyService
{
    /// <summary>
    /// Every method creates and disposes its own context from this factory, so no tracked entities
    /// carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public CompanyService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task InitializeDatabaseAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.InitializeDatabaseAsync();
    }

    /// <summary>
    /// With includeArchived true, isArchived is ignored and every company is returned. Otherwise
    /// only companies whose archive flag equals isArchived are returned, so the defaults give
    /// active companies only.
    /// </summary>
    public async Task<List<Company>> GetCompaniesAsync(bool isArchived = false, bool includeArchived = false)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.Companies.AsNoTracking().AsQueryable();
        if (!includeArchived)
        {
            query = query.Where(c => c.IsArchived == isArchived);
        }
        var companies = await query
            .Include(c => c.Person)
            .Include(c => c.BankAccounts)
            .OrderBy(c => c.Name)
            .ToListAsync();

        // Оптимізовано: один запит для кількості працівників
        if (companies.Any())
        {
            var companyIds = companies.Select(c => c.Id).ToList();
            // One grouped query counts active employees per company. A company with no matching
            // employees has no dictionary entry and gets 0 below.
            var employeeCounts = await db.Employees.AsNoTracking()
                .Where(e => companyIds.Contains(e.CompanyId) && e.HasOrder && !e.HasDismissalOrder && (e.DismissalDate == null || e.DismissalDate > DateTime.UtcNow))
                .GroupBy(e => e.CompanyId)
                .Select(g => new { CompanyId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.CompanyId, x => x.Count);

            foreach (var c in companies)
                c.ActiveEmployeesCount = employeeCounts.TryGetValue(c.Id, out var cnt) ? cnt : 0;
        }

        return companies;
    }

    public async Task<List<Kved>> GetAllKvedsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Kveds.AsNoTracking().OrderBy(k => k.Code).ToListAsync();
    }

    public async Task<List<CompanyKved>> GetCompanyKvedsAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.CompanyKveds.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .Include(x => x.Kved)
            .ToListAsync();
    }

    public async Task<List<CompanyTaxSystemHistory>> GetCompanyTaxHistoryAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.CompanyTaxSystemHistories.AsNoTracking()
            .Where(h => h.CompanyId == companyId)
            .OrderByDescending(h => h.StartDate)
            .ToListAsync();
    }

    /// <summary>
    /// Returns a readable label with a count for each kind of row still linked to the company. The
    /// list is empty when nothing refers to it.
    /// </summary>
    public async Task<List<string>> GetCompanyDependenciesAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var dependencies = new List<string>();

        var empCount = await db.Employees.CountAsync(e => e.CompanyId == companyId);
        if (empCount > 0) dependencies.Add($"Працівники ({empCount})");

        // Documents, transactions and Z-reports are counted with IgnoreQueryFilters, so rows that
        // any global query filter would hide are still counted.
        var docCount = await db.PrimaryDocuments.IgnoreQueryFilters().CountAsync(d => d.CompanyId == companyId);
        if (docCount > 0) dependencies.Add($"Первинні документи ({docCount})");

        var txCount = await db.BankTransactions.IgnoreQueryFilters().CountAsync(t => t.CompanyId == companyId);
        if (txCount > 0) dependencies.Add($"Банківські транзакції ({txCount})");

        var zCount = await db.ZReports.IgnoreQueryFilters().CountAsync(z => z.CompanyId == companyId);
        if (zCount > 0) dependencies.Add($"Z-звіти ({zCount})");

        return dependencies;
    }

    public async Task SaveCompanyAsync(Company company, List<CompanyKved> kveds, DateTime? taxTransitionDate = null, string? taxTransitionReason = null)
    {
        if (company == null) return;

        // Normalisation happens before any uniqueness check, so the checks below compare against
        // trimmed and upper-cased values.
        company.TaxId = company.TaxId?.Trim() ?? string.Empty;
        company.DocumentPrefix = company.DocumentPrefix?.Trim().ToUpper() ?? string.Empty;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The transaction is opened inside the execution strategy's delegate, as EF Core requires
        // when a retrying strategy wraps a user transaction.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await db.Database.BeginTransactionAsync();
            try
            {
                // A new company (Id 0) is checked against all rows. An existing one skips its own
                // row, so saving it unchanged does not collide with itself.
                bool taxIdExists = company.Id == 0
                    ? await db.Companies.AnyAsync(c => c.TaxId == company.TaxId)
                    : await db.Companies.AnyAsync(c => c.Id != company.Id && c.TaxId == company.TaxId);
                if (taxIdExists)
                    throw new InvalidOperationException($"Підприємство з кодом ІПН/ЄДРПОУ '{company.TaxId}' вже існує в системі.");

                // An empty prefix is never checked, so any number of companies may have no prefix.
                if (!string.IsNullOrEmpty(company.DocumentPrefix))
                {
                    bool prefixExists = company.Id == 0
                        ? await db.Companies.AnyAsync(c => c.DocumentPrefix == company.DocumentPrefix)
                        : await db.Companies.AnyAsync(c => c.Id != company.Id && c.DocumentPrefix == company.DocumentPrefix);
                    if (prefixExists)
                        throw new InvalidOperationException($"Префікс документів '{company.DocumentPrefix}' вже використовується іншим підприємством.");
                }

                var incomingAccounts = company.BankAccounts ?? new List<BankAccount>();
                foreach (var acc in incomingAccounts)
                {
                    // IBANs are compared in compact upper-case form. For example, " ua12 34 "
                    // becomes "UA1234" before the lookup and is stored that way.
                    acc.Iban = (acc.Iban ?? string.Empty).Trim().Replace(" ", "").ToUpper();
                    bool ibanExists = acc.Id == 0
                        ? await db.BankAccounts.AnyAsync(b => b.Iban == acc.Iban)
                        : await db.BankAccounts.AnyAsync(b => b.Id != acc.Id && b.Iban == acc.Iban);
                    if (ibanExists)
                        throw new InvalidOperationException($"Банківський рахунок з IBAN '{acc.Iban}' вже зареєстрований в системі.");
                }

                if (company.Id == 0)
                {
                    // For a new company, an owner whose tax id already exists is reused, after the
                    // incoming values are copied onto it, rather than inserted a second time.
                    if (company.Person != null && !string.IsNullOrWhiteSpace(company.Person.TaxId))
                    {
                        var existingPerson = await db.Persons.FirstOrDefaultAsync(p => p.TaxId == company.Person.TaxId);
                        if (existingPerson != null)
                        {
                            UpdatePersonData(existingPerson, company.Person);
                            company.Person = existingPerson;
                        }
                    }

                    // A person with a non-zero Id is attached first so that adding the company
                    // links it as an existing row instead of inserting it.
                    if (company.Person != null && company.Person.Id != 0)
                    {
                        db.Persons.Attach(company.Person);
                    }

                    db.Companies.Add(company);
                    // The first save produces the generated company Id that the tax-history row
                    // below needs.
                    await db.SaveChangesAsync();

                    // The first history period starts on the registration date, or today when none
                    // is set, with the time cut off and the kind marked as UTC.
                    var initialStartDate = company.RegistrationDate ?? DateTime.UtcNow;
                    db.CompanyTaxSystemHistories.Add(new CompanyTaxSystemHistory
                    {
                        CompanyId = company.Id,
                        TaxSystem = company.TaxSystem,
                        HasVat = company.HasVat,
                        StartDate = DateTime.SpecifyKind(initialStartDate.Date, DateTimeKind.Utc),
                        EndDate = null,
                        ReasonNote = "Початкова реєстрація підприємства"
                    });
                    await db.SaveChangesAsync();
                }
                else
                {
                    // The stored company is loaded tracked, with person and accounts, so the
                    // changes below are applied to it and detected on save.
                    var existingCompany = await db.Companies
                        .Include(c => c.Person)
                        .Include(c => c.BankAccounts)
                        .FirstOrDefaultAsync(c => c.Id == company.Id);
                    if (existingCompany == null) throw new InvalidOperationException("Підприємство не знайдено в базі даних.");

                    // This comparison must run before SetValues, which overwrites the stored tax
                    // system and VAT flag with the incoming ones.
                    bool taxSystemChanged = existingCompany.TaxSystem != company.TaxSystem || existingCompany.HasVat != company.HasVat;
                    // SetValues copies scalar property values only. Person and bank accounts are
                    // merged separately below.
                    db.Entry(existingCompany).CurrentValues.SetValues(company);

                    if (company.Person != null)
                    {
                        // If the company already has an owner, that same person row is updated in
                        // place and is never swapped for another one here.
                        if (existingCompany.Person != null)
                        {
                            UpdatePersonData(existingCompany.Person, company.Person);
                        }
                        else if (company.Person.Id == 0 && !string.IsNullOrWhiteSpace(company.Person.TaxId))
                        {
                            var existingPerson = await db.Persons.FirstOrDefaultAsync(p => p.TaxId == company.Person.TaxId);
                            if (existingPerson != null)
                            {
                                UpdatePersonData(existingPerson, company.Person);
                                existingCompany.Person = existingPerson;
                            }
                            else
                            {
                                existingCompany.Person = company.Person;
                            }
                        }
                        else
                        {
                            existingCompany.Person = company.Person;
                        }
                    }
                    else
                    {
                        // A missing incoming person only unlinks the owner. The person row itself
                        // stays in the database.
                        existingCompany.PersonId = null;
                    }

                    // Stored accounts whose Id does not appear among the incoming accounts are
                    // deleted. Incoming accounts with Id 0 are new and do not affect this list.
                    var currentAccountIds = incomingAccounts.Where(b => b.Id > 0).Select(b => b.Id).ToList();
                    var accountsToRemove = existingCompany.BankAccounts.Where(b => !currentAccountIds.Contains(b.Id)).ToList();

                    if (accountsToRemove.Any())
                    {
                        var accountIdsToRemove = accountsToRemove.Select(a => a.Id).ToList();
                        // Before the accounts are removed, every transaction and document pointing
                        // at them is loaded, filtered rows included, and its account link is
                        // cleared.
                        var relatedTransactions = await db.BankTransactions.IgnoreQueryFilters()
                            .Where(t => t.BankAccountId != null && accountIdsToRemove.Contains(t.BankAccountId.Value))
                            .ToListAsync();
                        foreach (var t in relatedTransactions) t.BankAccountId = null;

                        var relatedDocuments = await db.PrimaryDocuments.IgnoreQueryFilters()
                            .Where(d => d.BankAccountId != null && accountIdsToRemove.Contains(d.BankAccountId.Value))
                            .ToListAsync();
                        foreach (var d in relatedDocuments) d.BankAccountId = null;

                        db.BankAccounts.RemoveRange(accountsToRemove);
                    }

                    foreach (var incomingAcc in incomingAccounts)
                    {
                        if (incomingAcc.Id == 0)
                        {
                            incomingAcc.CompanyId = existingCompany.Id;
                            existingCompany.BankAccounts.Add(incomingAcc);
                        }
                        else
                        {
                            // An incoming account Id that is not among this company's loaded
                            // accounts matches nothing and is skipped.
                            var existingAcc = existingCompany.BankAccounts.FirstOrDefault(b => b.Id == incomingAcc.Id);
                            if (existingAcc != null)
                                db.Entry(existingAcc).CurrentValues.SetValues(incomingAcc);
                        }
                    }

                    // All current KVED links are deleted here and re-added from the kveds argument
                    // after this branch. An empty or null argument therefore leaves an existing
                    // company with no KVEDs.
                    var existingKveds = await db.CompanyKveds.Where(x => x.CompanyId == company.Id).ToListAsync();
                    if (existingKveds.Any()) db.CompanyKveds.RemoveRange(existingKveds);

                    if (taxSystemChanged)
                    {
                        // The new period starts on the transition date, or today, cut to the date
                        // and marked as UTC.
                        var newStartDate = DateTime.SpecifyKind((taxTransitionDate ?? DateTime.UtcNow).Date, DateTimeKind.Utc);
                        var openedHistory = await db.CompanyTaxSystemHistories
                            .Where(h => h.CompanyId == company.Id && h.EndDate == null)
                            .OrderByDescending(h => h.StartDate)
                            .FirstOrDefaultAsync();
                        if (openedHistory != null)
                        {
                            // The open period ends the day before the new start when the new start
                            // is later. Example: open start D with new start D+10 gives an end of
                            // D+9. If the new start is on or before D, the end equals the new
                            // start.
                            openedHistory.EndDate = newStartDate > openedHistory.StartDate
                                ? newStartDate.AddDays(-1)
                                : newStartDate;
                        }

                        db.CompanyTaxSystemHistories.Add(new CompanyTaxSystemHistory
                        {
                            CompanyId = company.Id,
                            TaxSystem = company.TaxSystem,
                            HasVat = company.HasVat,
                            StartDate = newStartDate,
                            EndDate = null,
                            ReasonNote = string.IsNullOrWhiteSpace(taxTransitionReason)
                                ? "Перехід на " + TaxSystemHelper.GetDisplayName(company.TaxSystem)
                                : taxTransitionReason.Trim()
                        });
                    }

                    await db.SaveChangesAsync();
                }

                if (kveds != null && kveds.Any())
                {
                    foreach (var k in kveds)
                    {
                        // Each link is reset to Id 0 with a null Kved navigation, so it is
                        // inserted as a fresh row for this company and the referenced Kved entity
                        // is not added or attached.
                        k.CompanyId = company.Id;
                        k.Id = 0;
                        k.Kved = null;
                        db.CompanyKveds.Add(k);
                    }
                    await db.SaveChangesAsync();
                }

                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // Any failure rolls back every change made above and is rethrown to the caller.
                await transaction.RollbackAsync();
                throw;
            }
        });
    }

    /// <summary>
    /// Copies personal and passport fields onto a person row. TaxId and Id are left as they are, so
    /// the row's identity does not change. Callers pass a tracked target, so the copied values are
    /// written on the next save.
    /// </summary>
    private static void UpdatePersonData(Person target, Person source)
    {
        target.LastName = source.LastName;
        target.FirstName = source.FirstName;
        target.Patronymic = source.Patronymic;
        target.BirthDate = source.BirthDate;
        target.Gender = source.Gender;
        target.Citizenship = source.Citizenship;
        target.Address = source.Address;
        target.Phone = source.Phone;
        target.Email = source.Email;
        target.PassportType = source.PassportType;
        target.PassportSeriesNumber = source.PassportSeriesNumber;
        target.PassportIssuedBy = source.PassportIssuedBy;
        target.PassportIssueDate = source.PassportIssueDate;
        target.Unzr = source.Unzr;
    }

    /// <summary>
    /// Builds or reuses a company from imported values and returns it together with the Id of the
    /// matching bank account. The Id is 0 when no IBAN is given. Each step is saved as it
    /// completes, and no transaction encloses them.
    /// </summary>
    public async Task<(Company Company, int AccountId)> CreateCompanyAndAccountFromImportAsync(
        string suggestedTaxId, string suggestedName, string suggestedIban, string suggestedBankName, string suggestedMfo)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        string cleanTaxId = suggestedTaxId?.Trim() ?? "";

        string cleanName = string.IsNullOrWhiteSpace(suggestedName) ? "Підприємство " + cleanTaxId : suggestedName.Trim();
        // A tax id of exactly 8 characters is treated as a legal entity; any other length,
        // including empty, is treated as Fop.
        CompanyType compType = cleanTaxId.Length == 8 ? CompanyType.LegalEntity : CompanyType.Fop;

        // Removes legal-form markers and quotes from the name. Example: "ФОП A B C" becomes "A B
        // C" and splits into three parts.
        string cleanPersonName = cleanName
            .Replace("ФОП", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ФО-П", "", StringComparison.OrdinalIgnoreCase)
            .Replace("підприємець", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ТОВ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ПП", "", StringComparison.OrdinalIgnoreCase)
            .Replace("\"", "")
            .Replace("«", "")
            .Replace("»", "")
            .Trim();
        var parts = cleanPersonName.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        int? personId = null;
        if (compType == CompanyType.Fop)
        {
            // For Fop, a person with the same tax id is reused. Otherwise a new person is created
            // from the name parts.
            var existingPerson = await db.Persons.FirstOrDefaultAsync(p => p.TaxId == cleanTaxId);
            if (existingPerson != null)
            {
                personId = existingPerson.Id;
            }
            else
            {
                // The first word becomes the last name, the second the first name, and all
                // remaining words the patronymic. With no words, the last name is the cleaned name
                // itself.
                var person = new Person
                {
                    TaxId = cleanTaxId,
                    LastName = parts.Length > 0 ? parts[0] : cleanPersonName,
                    FirstName = parts.Length > 1 ? parts[1] : "",
                    Patronymic = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : ""
                };
                db.Persons.Add(person);
                // Saved at once so that the generated person Id can be put on the company.
                await db.SaveChangesAsync();
                personId = person.Id;
            }
        }

        string uniquePrefix = await GenerateUniquePrefixInternalAsync(db, compType, cleanPersonName, parts);

        // A company already stored under this tax id is returned unchanged. The person and prefix
        // worked out above are not applied to it.
        var existingCompany = await db.Companies.FirstOrDefaultAsync(c => c.TaxId == cleanTaxId);
        Company compToUse;

        if (existingCompany != null)
        {
            compToUse = existingCompany;
        }
        else
        {
            compToUse = new Company
            {
                Name = cleanPersonName,
                TaxId = cleanTaxId,
                CompanyType = compType,
                PersonId = personId,
                DocumentPrefix = uniquePrefix
            };
            db.Companies.Add(compToUse);
            await db.SaveChangesAsync();

            db.CompanyTaxSystemHistories.Add(new CompanyTaxSystemHistory
            {
                CompanyId = compToUse.Id,
                TaxSystem = compToUse.TaxSystem,
                HasVat = compToUse.HasVat,
                StartDate = DateTime.UtcNow,
                EndDate = null,
                ReasonNote = "Початкова реєстрація підприємства"
            });
            await db.SaveChangesAsync();
        }

        int accountId = 0;
        if (!string.IsNullOrWhiteSpace(suggestedIban))
        {
            string cleanIban = suggestedIban.Trim().Replace(" ", "").ToUpperInvariant();
            // A stored account with the same compact IBAN is reused by Id, whichever company it
            // belongs to.
            var existingAcc = await db.BankAccounts.FirstOrDefaultAsync(b => b.Iban == cleanIban);

            if (existingAcc != null)
            {
                accountId = existingAcc.Id;
            }
            else
            {
                var newAcc = new BankAccount
                {
                    CompanyId = compToUse.Id,
                    Iban = cleanIban,
                    BankName = string.IsNullOrWhiteSpace(suggestedBankName) ? "АТ КБ \"ПриватБанк\"" : suggestedBankName,
                    Mfo = suggestedMfo ?? "",
                    Currency = "UAH",
                    IsPrimary = !await db.BankAccounts.AnyAsync(b => b.CompanyId == compToUse.Id)
                };
                db.BankAccounts.Add(newAcc);
                await db.SaveChangesAsync();
                accountId = newAcc.Id;
            }
        }

        return (compToUse, accountId);
    }

    /// <summary>
    /// Picks a two-letter document prefix not used by any company, compared without regard to case.
    /// Fop names with words try initials first. Other names, or a Fop with no words, try the first
    /// letters of the first two letter-led words and then a fixed fallback.
    /// </summary>
    private async Task<string> GenerateUniquePrefixInternalAsync(AppDbContext db, CompanyType compType, string rawName, string[] parts)
    {
        var existingPrefixes = await db.Companies
            .Select(c => c.DocumentPrefix)
            .Where(p => !string.IsNullOrEmpty(p))
            .ToHashSetAsync(StringComparer.OrdinalIgnoreCase);

        var candidates = new List<string>();

        if (compType == CompanyType.Fop && parts.Length > 0)
        {
            string lastName = parts[0].Trim().ToUpperInvariant();
            string firstName = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "";
            string patronymic = parts.Length > 2 ? parts[2].Trim().ToUpperInvariant() : "";

            // For parts "Xa Yb Zc" the Fop candidates are, in order, "XY", "XZ" and then "XA".
            if (lastName.Length > 0 && firstName.Length > 0) candidates.Add($"{lastName[0]}{firstName[0]}");
            if (lastName.Length > 0 && patronymic.Length > 0) candidates.Add($"{lastName[0]}{patronymic[0]}");
            if (lastName.Length > 1) candidates.Add($"{lastName[0]}{lastName[1]}");
        }
        else
        {
            var words = rawName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim().ToUpperInvariant())
                .Where(w => w.Length > 0 && char.IsLetter(w[0]))
                .ToList();

            if (words.Count >= 2) candidates.Add($"{words[0][0]}{words[1][0]}");

            candidates.Add("ТВ");
        }

        foreach (var candidate in candidates)
        {
            if (candidate.Length == 2 && !existingPrefixes.Contains(candidate))
                return candidate;
        }

        // When every candidate is taken, pairs of this alphabet are tried in order: first letter
        // then second letter, starting with the first letter doubled.
        const string alphabet = "АБВГДЕЄЖЗИІЇЙКЛМНОПРСТУФХЦЧШЩЮЯ";
        foreach (char c1 in alphabet)
        {
            foreach (char c2 in alphabet)
            {
                var prefix = $"{c1}{c2}";
                if (!existingPrefixes.Contains(prefix)) return prefix;
            }
        }

        // Reached only when every pair of the alphabet is already in use.
        return "AA";
    }

    /// <summary>
    /// Marks the company archived and stamps the time. An unknown Id does nothing.
    /// </summary>
    public async Task ArchiveCompanyAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var company = await db.Companies.FindAsync(companyId);
        if (company != null)
        {
            company.IsArchived = true;
            company.ArchivedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Clears the archive flag and its timestamp. An unknown Id does nothing.
    /// </summary>
    public async Task RestoreCompanyAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var company = await db.Companies.FindAsync(companyId);
        if (company != null)
        {
            company.IsArchived = false;
            company.ArchivedAt = null;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Deletes the company's KVED links, bank accounts and tax history together with the company in
    /// a single save. Employees, documents, transactions and Z-reports are not touched here.
    /// GetCompanyDependenciesAsync reports those counts.
    /// </summary>
    public async Task DeleteCompanyAsync(Company? company)
    {
        if (company == null) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existingCompany = await db.Companies.FindAsync(company.Id);
        if (existingCompany != null)
        {
            // The owner's Id is kept before the delete because the company row is gone after the
            // save.
            var personId = existingCompany.PersonId;

            var kveds = db.CompanyKveds.Where(k => k.CompanyId == existingCompany.Id);
            db.CompanyKveds.RemoveRange(kveds);
            var accounts = db.BankAccounts.Where(b => b.CompanyId == existingCompany.Id);
            db.BankAccounts.RemoveRange(accounts);
            var histories = db.CompanyTaxSystemHistories.Where(h => h.CompanyId == existingCompany.Id);
            db.CompanyTaxSystemHistories.RemoveRange(histories);

            db.Companies.Remove(existingCompany);
            await db.SaveChangesAsync();

            // The owner person is deleted only when no other company, employee or counterparty
            // still refers to it.
            if (personId.HasValue && personId.Value > 0)
            {
                var isUsedInOtherCompanies = await db.Companies.AnyAsync(c => c.PersonId == personId.Value);
                var isUsedInEmployees = await db.Employees.AnyAsync(e => e.PersonId == personId.Value);
                var isUsedInCounterparties = await db.Counterparties.AnyAsync(cp => cp.PersonId == personId.Value);

                if (!isUsedInOtherCompanies && !isUsedInEmployees && !isUsedInCounterparties)
                {
                    var personToDelete = await db.Persons.FindAsync(personId.Value);
                    if (personToDelete != null)
                    {
                        db.Persons.Remove(personToDelete);
                        await db.SaveChangesAsync();
                    }
                }
            }
        }
    }

    public async Task<Person?> FindPersonByTaxIdAsync(string taxId)
    {
        // Blank input or a trimmed tax id shorter than 8 characters returns null without a query.
        // For example, "1234567" gives null.
        if (string.IsNullOrWhiteSpace(taxId) || taxId.Trim().Length < 8) return null;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var cleanTaxId = taxId.Trim();

        return await db.Persons.AsNoTracking()
            .FirstOrDefaultAsync(p => p.TaxId == cleanTaxId);
    }

    public async Task<Company?> GetCompanyByIdAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns null when no company has this Id. Active employees are counted with the same
        // rule as GetCompaniesAsync.
        var comp = await db.Companies
            .Include(c => c.Person)
            .Include(c => c.BankAccounts)
            .FirstOrDefaultAsync(c => c.Id == companyId);

        if (comp != null)
            comp.ActiveEmployeesCount = await db.Employees.AsNoTracking()
                .CountAsync(e => e.CompanyId == companyId && e.HasOrder && !e.HasDismissalOrder &&
                                 (e.DismissalDate == null || e.DismissalDate > DateTime.UtcNow));

        return comp;
    }

    public async Task ArchiveCompaniesBatchAsync(IEnumerable<int> companyIds)
    {
        // A null or empty sequence returns before a context is created.
        if (companyIds == null || !companyIds.Any()) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ids that match no company are ignored. All found companies are updated in one save.
        var companies = await db.Companies.Where(c => companyIds.Contains(c.Id)).ToListAsync();

        foreach (var comp in companies)
        {
            comp.IsArchived = true;
            comp.ArchivedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync();
    }
}

/*
 * Turns an uploaded bank statement into a list of preview transactions for one company, and also
 * stores, edits and deletes saved column-mapping profiles. ProcessBankStatementAsync buffers the
 * file and sends it either to the tabular reader with a custom profile or to a bank parser chosen
 * by key. BuildImportResultAsync then finds the owning company and bank account, creating the
 * account when its IBAN is new. For each row it then links a counterparty, picks a category rule
 * and flags duplicates. DetectBankType and AutoGuessMappingProfile look at the first rows of a raw
 * table to suggest a parser key or a column layout. Each database method opens and disposes its
 * own context from the factory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Data;
using ElbeDor.Services.BankParsers;
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Services;

/// <summary>
/// Carries a bank's identifiers; every property starts as an empty string rather than null.
/// </summary>
public class BankDto
{
    public string Mfo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Edrpou { get; set; } = string.Empty;
}

public class BankImportService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly BankService _bankService;

    /// <summary>
    /// Bank parsers keyed by their BankKey, looked up by ProcessBankStatementAsync.
    /// </summary>
    private readonly Dictionary<string, IBankStatementParser> _parsers;

    public BankImportService(IDbContextFactory<AppDbContext> dbFactory, BankService bankService)
    {
        _dbFactory = dbFactory;
        _bankService = bankService;

        // РЕЄСТР ПАРСЕРІВ (Strategy Registry)
        var parsersList = new List<IBankStatementParser>
        {
            new SenseBankParser(),
            new PrivatBankParser()
        };
        // The comparer makes lookups ignore case, so a key in any letter case finds the same
        // parser. ToDictionary throws if two registered parsers have keys that differ only in
        // case.
        _parsers = parsersList.ToDictionary(p => p.BankKey, p => p, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the shared profiles, those with a null CompanyId, plus that company's own profiles
    /// when companyId is given. With no companyId only the shared ones come back. The results are
    /// sorted by Name and are not tracked by the context.
    /// </summary>
    public async Task<List<BankMappingProfile>> GetMappingProfilesAsync(int? companyId = null)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        
        return await db.BankMappingProfiles.AsNoTracking()
                .Where(p => p.CompanyId == null || (companyId.HasValue && p.CompanyId == companyId.Value))
                .OrderBy(p => p.Name)
                .ToListAsync();
    }

    /// <summary>
    /// An Id of 0 means a new profile: CreatedAt is stamped and the row is inserted, and saving
    /// fills in its Id. Otherwise the listed mapping fields are copied onto the stored row, while
    /// CompanyId and CreatedAt are left as they were. If no row has that Id, nothing is written.
    /// The object returned is always the argument, not the stored entity.
    /// </summary>
    public async Task<BankMappingProfile> SaveMappingProfileAsync(BankMappingProfile profile)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        
        if (profile.Id == 0)
        {
            profile.CreatedAt = DateTime.UtcNow;
            db.BankMappingProfiles.Add(profile);
        }
        else
        {
            var existing = await db.BankMappingProfiles.FindAsync(profile.Id);
            if (existing != null)
            {
                existing.Name = profile.Name;
                existing.HeaderRowIndex = profile.HeaderRowIndex;
                existing.DataStartRowIndex = profile.DataStartRowIndex;
                existing.ColDate = profile.ColDate;
                existing.ColAmount = profile.ColAmount;
                existing.ColIncomeAmount = profile.ColIncomeAmount;
                existing.ColExpenseAmount = profile.ColExpenseAmount;
                existing.ColOperationType = profile.ColOperationType;
                existing.ColCpName = profile.ColCpName;
                existing.ColCpTaxId = profile.ColCpTaxId;
                existing.ColCpIban = profile.ColCpIban;
                existing.ColPurpose = profile.ColPurpose;
                existing.DateFormat = profile.DateFormat;
            }
        }

        await db.SaveChangesAsync();
        return profile;
    }

    /// <summary>
    /// An unknown id is ignored without error and nothing is saved.
    /// </summary>
    public async Task DeleteMappingProfileAsync(int profileId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var p = await db.BankMappingProfiles.FindAsync(profileId);
        if (p != null)
        {
            db.BankMappingProfiles.Remove(p);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Joins every cell of the first 15 rows into one lowercase string and searches it for
    /// bank-specific phrases. The SenseBank checks run first, so text that matches both banks gives
    /// "SenseBank". An empty matrix, or no match, gives "Custom".
    /// </summary>
    public string DetectBankType(RawTableMatrix matrix)
    {
        if (matrix.Rows.Count == 0) return "Custom";
        
        var headerText = string.Join(" ", 
            matrix.Rows.Take(15).SelectMany(r => r)
        ).ToLowerInvariant();

        if (headerText.Contains("наш iban") || headerText.Contains("ід код") || headerText.Contains("сенс") || headerText.Contains("sense"))
            return "SenseBank";
            
        if (headerText.Contains("приватбанк") || headerText.Contains("privat24") || 
            (headerText.Contains("клієнт") && headerText.Contains("єку")))
            return "PrivatBank";

        return "Custom";
    }

    /// <summary>
    /// Scans at most the first 10 rows cell by cell, comparing trimmed lowercase text with known
    /// header names, and keeps column indexes found in earlier rows. It stops at the first row
    /// where an amount or income column has been found. That row becomes the header row and the
    /// next row the first data row. Example: row 3 has a date header in column 0 and a sum header
    /// in column 4, so ColDate is 0, ColAmount is 4, HeaderRowIndex is 3 and DataStartRowIndex is
    /// 4.
    /// </summary>
    public BankStatementMappingProfile AutoGuessMappingProfile(RawTableMatrix matrix)
    {
        var profile = new BankStatementMappingProfile();
        if (matrix.Rows.Count == 0) return profile;

        for (int r = 0; r < Math.Min(10, matrix.Rows.Count); r++)
        {
            var row = matrix.Rows[r];
            for (int c = 0; c < row.Count; c++)
            {
                var cell = row[c].ToLowerInvariant().Trim();

                // Each cell fills at most one column, because the first matching branch wins. Date
                // and amount keep their first match, since they are only set while still -1. The
                // other columns are overwritten by any later matching cell.
                if ((cell == "dt" || cell.Contains("дата")) && profile.ColDate == -1)
                {
                    profile.ColDate = c; profile.HeaderRowIndex = r;
                }
                else if ((cell == "summa" || cell == "сума" || cell.Contains("вартість")) && profile.ColAmount == -1)
                {
                    profile.ColAmount = c;
                }
                else if (cell.Contains("кредит") || cell.Contains("прихід"))
                {
                    profile.ColIncomeAmount = c;
                }
                else if (cell.Contains("дебет") || cell.Contains("розхід"))
                {
                    profile.ColExpenseAmount = c;
                }
                else if (cell == "dk" || cell == "дк" || cell == "d_k" || cell == "д_к" || cell.Contains("операція"))
                {
                    profile.ColOperationType = c;
                    // The zero-expense/one-income mode is set only when the header holds the dk
                    // letters, in Latin or Cyrillic. A column found only through the operation
                    // keyword keeps the profile's default mode.
                    if (cell.Contains("dk") || cell.Contains("дк")) profile.OperationTypeMode = BankOperationTypeMode.ZeroExpenseOneIncome;
                }
                else if (cell == "nazn" || cell.Contains("призначення"))
                {
                    profile.ColPurpose = c;
                }
                else if (cell == "namecor" || cell.Contains("контрагент") || cell.Contains("найменування"))
                {
                    profile.ColCpName = c;
                }
                else if (cell == "okpocor" || cell.Contains("єдрпоу") || cell.Contains("рнокпп") || cell.Contains("іпн"))
                {
                    profile.ColCpTaxId = c;
                }
                else if (cell == "acccor" || cell.Contains("iban") || cell.Contains("рахунок"))
                {
                    profile.ColCpIban = c;
                }
            }

            // A row is accepted as the header only once an amount column is known; a date header
            // alone does not end the scan.
            if (profile.ColAmount != -1 || profile.ColIncomeAmount != -1)
            {
                profile.HeaderRowIndex = r;
                profile.DataStartRowIndex = r + 1;
                break;
            }
        }

        return profile;
    }

    /// <summary>
    /// Applies one rule to preview rows that are already built, in memory, and returns how many
    /// rows it changed. A row is considered only if its Direction equals the target category's Type
    /// and it either has no category (null or ≤ 0) or is the specificItem passed in, compared with
    /// ==. A matching row gets the rule's CategoryId, not targetCategory's Id, and Recognized
    /// status.
    /// </summary>
    public int ApplyRuleToPreviewItems(CategoryRule rule, List<BankTransactionPreviewDto> previewItems, CashFlowCategory targetCategory, BankTransactionPreviewDto? specificItem = null)
    {
        int appliedCount = 0;

        foreach (var item in previewItems)
        {
            if (item.Direction != targetCategory.Type) continue;

            bool isUncategorizedOrSpecific = !item.CashFlowCategoryId.HasValue || item.CashFlowCategoryId <= 0 || (specificItem != null && item == specificItem);
            if (!isUncategorizedOrSpecific) continue;

            bool matches = false;
            if (rule.RuleType == CategoryRuleType.ByCounterparty)
            {
                // Counterparty rules try three tests in order: tax id (only the item's value is
                // trimmed), then counterparty id, then name ignoring case. The first test that
                // passes is enough.
                if (!string.IsNullOrEmpty(rule.CounterpartyTaxId) && !string.IsNullOrEmpty(item.CounterpartyTaxId) && 
                    rule.CounterpartyTaxId == item.CounterpartyTaxId.Trim())
                {
                    matches = true;
                }
                else if (rule.CounterpartyId.HasValue && item.CounterpartyId.HasValue && rule.CounterpartyId == item.CounterpartyId)
                {
                    matches = true;
                }
                else if (!string.IsNullOrEmpty(rule.CounterpartyName) && !string.IsNullOrEmpty(item.CounterpartyName) &&
                         string.Equals(rule.CounterpartyName, item.CounterpartyName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    matches = true;
                }
            }
            else if (!string.IsNullOrWhiteSpace(item.Purpose) && !string.IsNullOrWhiteSpace(rule.Keyword))
            {
                if (item.Purpose.Contains(rule.Keyword, StringComparison.OrdinalIgnoreCase))
                {
                    matches = true;
                }
            }

            if (matches)
            {
                item.CashFlowCategoryId = rule.CategoryId;
                item.Status = BankTransactionStatus.Recognized;
                appliedCount++;
            }
        }

        return appliedCount;
    }

    /// <summary>
    /// Головний полімофний метод імпорту (делегується відповідному парсеру).
    /// </summary>
    public async Task<BankImportResultDto> ProcessBankStatementAsync(Stream stream, string bankKey, int selectedCompanyId, List<BankTransaction> existingTransactions, BankStatementMappingProfile? customProfile = null, string fileName = "")
    {
        // The whole stream is copied into memory so that both parser paths receive the complete
        // content as one byte array.
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);
        byte[] byteArray = memoryStream.ToArray();

        ParseStatementResult parseResult;

        // The custom path is taken only when a profile is supplied. A "Custom" or "profile_…" key
        // without one falls through to the registry lookup, which throws unless some parser is
        // registered under that exact key.
        if ((bankKey == "Custom" || bankKey.StartsWith("profile_")) && customProfile != null)
        {
            string extension = Path.GetExtension(fileName);
            var matrix = TabularFileReader.Read(byteArray, extension);
            parseResult = CustomStatementParser.Parse(matrix, customProfile);
        }
        else
        {
            if (_parsers.TryGetValue(bankKey, out var parser))
            {
                parseResult = await parser.ParseAsync(byteArray);
            }
            else
            {
                throw new InvalidOperationException($"Не знайдено обробника для формату '{bankKey}'.");
            }
        }

        return await BuildImportResultAsync(parseResult, selectedCompanyId, existingTransactions);
    }

    // Стандарт для мапінгу даних RawBankTransaction -> БД CRM
    private async Task<BankImportResultDto> BuildImportResultAsync(ParseStatementResult parseResult, int selectedCompanyId, List<BankTransaction> existingTransactions)
    {
        // May write to the database, by adding a bank account, even though the rows it returns are
        // only a preview and are not saved here.
        var result = new BankImportResultDto();
        var owner = parseResult.Owner;
        // Without an IBAN, or when the IBAN lookup finds nothing, these default values go into the
        // suggestions and any new account.
        string bankName = "Банк";
        string mfo = "";

        if (!string.IsNullOrWhiteSpace(owner.AccountIban))
        {
            var bankInfo = await _bankService.FindBankByIbanAsync(owner.AccountIban);
            if (bankInfo != null)
            {
                bankName = bankInfo.Name;
                mfo = bankInfo.Mfo;
            }
        }

        result.SuggestedTaxId = owner.OwnerTaxId;
        result.SuggestedName = owner.OwnerName;
        result.SuggestedIban = owner.AccountIban;
        result.SuggestedBankName = bankName;
        result.SuggestedMfo = mfo;

        using var db = await _dbFactory.CreateDbContextAsync();
        
        Company? targetCompany = null;
        // The statement owner's tax id is tried first, among non-archived companies only. The
        // caller's selected company is used only as a fallback, and that lookup does not filter
        // out archived companies.
        if (!string.IsNullOrWhiteSpace(owner.OwnerTaxId))
        {
            targetCompany = await db.Companies.Include(c => c.BankAccounts)
                                              .FirstOrDefaultAsync(c => c.TaxId == owner.OwnerTaxId.Trim() && !c.IsArchived);
        }

        if (targetCompany == null && selectedCompanyId > 0)
        {
            targetCompany = await db.Companies.Include(c => c.BankAccounts)
                                              .FirstOrDefaultAsync(c => c.Id == selectedCompanyId);
        }

        // Stays 0 when no company is resolved or the statement has no IBAN, and every preview row
        // then carries account id 0.
        int targetAccountId = 0;
        if (targetCompany != null)
        {
            result.DetectedCompany = targetCompany;
            result.IsNewCompanyDetected = false;

            // Both sides are compared with spaces removed and upper-cased. A new account is stored
            // in that normalised form as UAH, and it is primary only if the company had no
            // accounts. It is saved at once so its generated Id can go onto the preview rows.
            if (!string.IsNullOrWhiteSpace(owner.AccountIban))
            {
                var cleanIban = owner.AccountIban.Trim().Replace(" ", "").ToUpperInvariant();
                var dbAccount = targetCompany.BankAccounts.FirstOrDefault(b => b.Iban.Replace(" ", "").ToUpperInvariant() == cleanIban);
                
                if (dbAccount == null)
                {
                    var newAcc = new BankAccount
                    {
                        CompanyId = targetCompany.Id,
                        Iban = cleanIban,
                        BankName = bankName,
                        Mfo = mfo,
                        Currency = "UAH",
                        IsPrimary = !targetCompany.BankAccounts.Any()
                    };
                    db.BankAccounts.Add(newAcc);
                    await db.SaveChangesAsync();
                    targetAccountId = newAcc.Id;
                }
                else
                {
                    targetAccountId = dbAccount.Id;
                }
            }
        }
        else
        {
            // Set only when no company was resolved but the statement names an owner tax id; with
            // neither, the flag keeps its default.
            if (!string.IsNullOrWhiteSpace(owner.OwnerTaxId))
            {
                result.IsNewCompanyDetected = true;
            }
        }

        // All counterparties and rules are loaded once and then matched in memory for each
        // transaction.
        var counterparties = await db.Counterparties.AsNoTracking().ToListAsync();
        var allRules = await db.CategoryRules.AsNoTracking()
                               .Include(r => r.Category)
                               .Include(r => r.Counterparty)
                               .ToListAsync();

        // Uses the resolved company's id, or else the selected id. A value of 0 or below skips
        // loading stored transactions. IgnoreQueryFilters makes rows hidden by global filters
        // count as well.
        int compIdToCheck = targetCompany?.Id ?? selectedCompanyId;
        var recentTransactions = new List<BankTransaction>();

        if (compIdToCheck > 0)
        {
            recentTransactions = await db.BankTransactions.IgnoreQueryFilters()
                                         .Where(t => t.CompanyId == compIdToCheck)
                                         .AsNoTracking()
                                         .ToListAsync();
        }

        foreach (var raw in parseResult.Transactions)
        {
            int? cpId = null;
            if (!string.IsNullOrWhiteSpace(raw.CounterpartyTaxId))
            {
                // The counterparty is linked only by exact tax id after trimming the statement
                // value; the first match wins.
                var cp = counterparties.FirstOrDefault(c => c.TaxId == raw.CounterpartyTaxId.Trim());
                if (cp != null) cpId = cp.Id;
            }

            int? catId = null;
            var status = BankTransactionStatus.New;

            var cleanTaxId = raw.CounterpartyTaxId?.Trim() ?? string.Empty;
            var cleanCpName = raw.CounterpartyName?.Trim() ?? string.Empty;
            var purposeLower = raw.Purpose?.ToLowerInvariant() ?? string.Empty;

            // Only rules whose loaded category type equals the transaction's direction are used;
            // rules without a loaded Category are skipped.
            var directionRules = allRules.Where(r => r.Category != null && r.Category.Type == raw.Direction).ToList();
            CategoryRule? matchedRule = null;

            // The rule is picked in priority order: tax id, then counterparty id, then name, then
            // keyword. The rule's stored tax id is compared untrimmed with the trimmed statement
            // value.
            if (!string.IsNullOrEmpty(cleanTaxId))
            {
                matchedRule = directionRules.FirstOrDefault(r => r.RuleType == CategoryRuleType.ByCounterparty && 
                                                                 !string.IsNullOrEmpty(r.CounterpartyTaxId) && 
                                                                 r.CounterpartyTaxId == cleanTaxId);
            }

            if (matchedRule == null && cpId.HasValue)
            {
                matchedRule = directionRules.FirstOrDefault(r => r.RuleType == CategoryRuleType.ByCounterparty && 
                                                                 r.CounterpartyId == cpId.Value);
            }

            if (matchedRule == null && !string.IsNullOrEmpty(cleanCpName))
            {
                matchedRule = directionRules.FirstOrDefault(r => r.RuleType == CategoryRuleType.ByCounterparty && 
                                                                 !string.IsNullOrEmpty(r.CounterpartyName) &&
                                                                 string.Equals(r.CounterpartyName, cleanCpName, StringComparison.OrdinalIgnoreCase));
            }

            // Among matching keywords the longest one wins. Example: for the purpose "payment for
            // office rent" with keywords "rent" (4) and "office rent" (11), the "office rent" rule
            // is chosen.
            if (matchedRule == null && !string.IsNullOrWhiteSpace(purposeLower))
            {
                matchedRule = directionRules.Where(r => r.RuleType == CategoryRuleType.ByKeyword && !string.IsNullOrWhiteSpace(r.Keyword) &&
                                                        purposeLower.Contains(r.Keyword.ToLowerInvariant()))
                                            .OrderByDescending(r => r.Keyword.Length)
                                            .FirstOrDefault();
            }

            if (matchedRule != null)
            {
                catId = matchedRule.CategoryId;
                status = BankTransactionStatus.Recognized; 
            }

            // A row counts as a duplicate when a transaction has the same calendar date, amount,
            // direction and exact purpose. Caller-supplied transactions only count when they
            // belong to compIdToCheck, unless it is 0; stored transactions are checked next.
            bool isDup = existingTransactions != null && existingTransactions.Any(t =>
            {
                if (compIdToCheck != 0 && t.CompanyId != compIdToCheck) return false;
                return t.TransactionDate.Date == raw.Date.Date &&
                       t.Amount == raw.Amount &&
                       t.Direction == raw.Direction &&
                       t.Purpose == raw.Purpose;
            });

            if (!isDup && recentTransactions.Any(t => t.TransactionDate.Date == raw.Date.Date &&
                                                     t.Amount == raw.Amount &&
                                                     t.Direction == raw.Direction &&
                                                     t.Purpose == raw.Purpose))
            {
                isDup = true;
            }

            // Duplicates start unselected. The raw, untrimmed counterparty values are kept, and
            // the category comes only from the rule matched above.
            result.Transactions.Add(new BankTransactionPreviewDto
            {
                BankAccountId = targetAccountId,
                TransactionDate = raw.Date,
                Direction = raw.Direction,
                Amount = raw.Amount,
                CounterpartyId = cpId,
                CounterpartyName = raw.CounterpartyName,
                CounterpartyTaxId = raw.CounterpartyTaxId,
                CounterpartyIban = raw.CounterpartyIban,
                Purpose = raw.Purpose,
                CashFlowCategoryId = catId,
                Status = status,
                IsDuplicate = isDup,
                IsSelected = !isDup
            });
        }

        return result;
    }
}

/*
 * Turns a stored bank account's sync settings into a preview of its bank statement. It picks the
 * provider for the account's bank type, decrypts the stored token and fetches transactions for a
 * date range. It then labels each transaction as Duplicate, New, NewCounterparty or Recognized.
 * Duplicate checks, counterparty lookup and category rule matching all run in memory against lists
 * loaded once per call from a fresh context. No transaction rows are written; the only change
 * saved is the account's LastSyncAt stamp, which is set whether or not the bank returned any rows.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.BankSync.Dtos;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services.BankSync;

/// <summary>
/// Both providers are injected as concrete types and chosen by GetProvider. Each preview call
/// creates and disposes its own context through the factory.
/// </summary>
public class BankSyncService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly MonobankSyncProvider _monoProvider;
    private readonly PrivatBankSyncProvider _privatProvider;

    public BankSyncService(
        IDbContextFactory<AppDbContext> dbFactory,
        MonobankSyncProvider monoProvider,
        PrivatBankSyncProvider privatProvider)
    {
        _dbFactory = dbFactory;
        _monoProvider = monoProvider;
        _privatProvider = privatProvider;
    }

    /// <summary>
    /// Отримує доступний провайдер банку.
    /// </summary>
    public IBankSyncProvider GetProvider(BankSyncType bankSyncType)
    {
        // Only Monobank and PrivatBank map to a provider. None or any other value throws
        // NotSupportedException, so a caller that skips its own None check still fails here
        // instead of getting null.
        return bankSyncType switch
        {
            BankSyncType.Monobank => _monoProvider,
            BankSyncType.PrivatBank => _privatProvider,
            _ => throw new NotSupportedException("Невідомий тип провайдера або синхронізацію вимкнено.")
        };
    }

    /// <summary>
    /// Тестує токен та витягує список доступних рахунків із вказаного банку.
    /// </summary>
    public async Task<List<ExternalAccountDto>> FetchAccountsFromBankAsync(BankSyncType bankSyncType, string apiToken)
    {
        // The token is passed through as given, while the preview path below decrypts a stored
        // token first.
        var provider = GetProvider(bankSyncType);
        return await provider.GetAccountsAsync(apiToken);
    }

    /// <summary>
    /// Завантажує транзакції з банку та зіставляє їх із локальними рахунками, контрагентами та правилами категорій для попереднього перегляду.
    /// </summary>
    public async Task<List<BankTransactionPreviewDto>> GetTransactionsForPreviewAsync(int bankAccountId, DateTime from, DateTime to)
    {
        // The context stays open for the whole method because the loaded account is tracked and
        // its LastSyncAt is saved at the end.
        using var db = await _dbFactory.CreateDbContextAsync();
        var account = await db.BankAccounts
            .Include(b => b.Company)
            .FirstOrDefaultAsync(b => b.Id == bankAccountId);

        if (account == null)
            throw new InvalidOperationException("Банківський рахунок не знайдено.");

        if (account.BankSyncType == BankSyncType.None || string.IsNullOrWhiteSpace(account.ApiToken))
            throw new InvalidOperationException("Для цього рахунку не налаштовано інтеграцію з банком (відсутній API-токен).");

        var provider = GetProvider(account.BankSyncType);
        // The provider's account id falls back to the IBAN when no external id was stored, and a
        // blank ExternalAccountId counts as missing.
        var accountIdentifier = string.IsNullOrWhiteSpace(account.ExternalAccountId) ? account.Iban : account.ExternalAccountId;
        var decryptedToken = Helpers.CryptoHelper.Decrypt(account.ApiToken);

        var externalTransactions = await provider.GetTransactionsAsync(decryptedToken, accountIdentifier, from, to);
        // An empty statement still counts as a sync, so the timestamp is saved before the empty
        // list is returned.
        if (!externalTransactions.Any())
        {
            account.LastSyncAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return new List<BankTransactionPreviewDto>();
        }

        // Завантажуємо існуючі транзакції в БД для перевірки на дублікати
        var minDate = from.Date.AddDays(-1);
        // The range is widened by one day on each side. For a range of days 10 to 12, stored rows
        // from day 9 at 00:00 up to day 13 at 00:00 inclusive are compared.
        var maxDate = to.Date.AddDays(1);

        // The filter is by the account's company, not the account itself, and IgnoreQueryFilters
        // lets rows excluded by any global filter on BankTransactions count as duplicates too.
        var existingTransactions = await db.BankTransactions
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(t => t.CompanyId == account.CompanyId && t.TransactionDate >= minDate && t.TransactionDate <= maxDate)
            .ToListAsync();

        // Завантажуємо контрагентів для розпізнавання
        var counterparties = await db.Counterparties.AsNoTracking().ToListAsync();
        // Category is included because the direction filter below reads Category.Type. Rules with
        // no category are never matched.
        var rules = await db.CategoryRules
            .AsNoTracking()
            .Include(r => r.Category)
            .Include(r => r.Counterparty)
            .ToListAsync();

        var previewList = new List<BankTransactionPreviewDto>();

        foreach (var ext in externalTransactions)
        {
            // A row is a duplicate when a stored row has the same non-empty external id. It is
            // also a duplicate when a stored row has the same calendar day, equal amount and
            // direction, and either the trimmed purposes match ignoring case or both sides carry
            // the same non-empty tax id. Two null purposes compare as equal here.
            var actualDuplicates = existingTransactions.Any(t =>
                (!string.IsNullOrEmpty(t.ExternalTransactionId) && t.ExternalTransactionId == ext.Id) ||
                (t.TransactionDate.Date == ext.Time.Date
                 && t.Amount == ext.Amount && t.Direction == ext.Direction
                 && (string.Equals(t.Purpose?.Trim(), ext.Description?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrEmpty(t.CounterpartyTaxId) && !string.IsNullOrEmpty(ext.CounterpartyTaxId) && t.CounterpartyTaxId == ext.CounterpartyTaxId)))
            );

            // Duplicates start unselected and all other rows start selected. The code below may
            // upgrade Status but never moves it away from Duplicate.
            var preview = new BankTransactionPreviewDto
            {
                BankAccountId = account.Id,
                ExternalTransactionId = ext.Id,
                TransactionDate = ext.Time,
                Direction = ext.Direction,
                Amount = ext.Amount,
                Purpose = ext.Description,
                CounterpartyName = ext.CounterpartyName,
                CounterpartyTaxId = ext.CounterpartyTaxId,
                CounterpartyIban = ext.CounterpartyIban,
                Status = actualDuplicates ? BankTransactionStatus.Duplicate : BankTransactionStatus.New,
                IsDuplicate = actualDuplicates,
                IsSelected = !actualDuplicates
            };

            // Пошук контрагента за ЄДРПОУ
            int? cpId = default;
            // Counterparties are matched only by exact equality with the trimmed tax id. A miss
            // marks a non-duplicate row NewCounterparty, which a later rule match can still change
            // to Recognized.
            if (!string.IsNullOrWhiteSpace(ext.CounterpartyTaxId))
            {
                var cp = counterparties.FirstOrDefault(c => c.TaxId == ext.CounterpartyTaxId.Trim());
                if (cp != null)
                {
                    preview.CounterpartyId = cp.Id;
                    cpId = cp.Id;
                }
                else
                {
                    // Якщо контрагент не знайдений - вимагаємо створення нового
                    if (!actualDuplicates)
                        preview.Status = BankTransactionStatus.NewCounterparty;
                }
            }

            // Пошук категорії за правилами
            var dirRules = rules.Where(r => r.Category != null && r.Category.Type == ext.Direction).ToList();
            // Rules are tried in four stages, each only when the earlier ones found nothing: the
            // rule's tax id equals the trimmed tax id, the rule's counterparty id equals the one
            // just found, the rule's counterparty name matches ignoring case, and finally keyword.
            // Only rules whose category type equals the transaction direction take part, and
            // within the first three stages the first rule in load order wins.
            CategoryRule? matchedRule = null;

            var cleanTaxId = ext.CounterpartyTaxId?.Trim() ?? string.Empty;
            var cleanCpName = ext.CounterpartyName?.Trim() ?? string.Empty;
            var purposeLower = ext.Description?.ToLowerInvariant() ?? string.Empty;

            if (!string.IsNullOrEmpty(cleanTaxId))
            {
                matchedRule = dirRules.FirstOrDefault(r =>
                    r.RuleType == CategoryRuleType.ByCounterparty &&
                    !string.IsNullOrEmpty(r.CounterpartyTaxId) &&
                    r.CounterpartyTaxId == cleanTaxId);
            }

            if (matchedRule == null && cpId.HasValue)
            {
                matchedRule = dirRules.FirstOrDefault(r =>
                    r.RuleType == CategoryRuleType.ByCounterparty &&
                    r.CounterpartyId == cpId.Value);
            }

            if (matchedRule == null && !string.IsNullOrEmpty(cleanCpName))
            {
                matchedRule = dirRules.FirstOrDefault(r =>
                    r.RuleType == CategoryRuleType.ByCounterparty &&
                    !string.IsNullOrEmpty(r.CounterpartyName) &&
                    string.Equals(r.CounterpartyName, cleanCpName, StringComparison.OrdinalIgnoreCase));
            }

            if (matchedRule == null && !string.IsNullOrWhiteSpace(purposeLower))
            {
                // Among keywords found in the lower-cased purpose, the longest wins. For purpose
                // "payment for fuel delivery", both "fuel" and "fuel delivery" match and "fuel
                // delivery" is chosen. Ties keep the earlier rule because the ordering is stable.
                matchedRule = dirRules
                    .Where(r => r.RuleType == CategoryRuleType.ByKeyword && 
                                !string.IsNullOrWhiteSpace(r.Keyword) && 
                                purposeLower.Contains(r.Keyword.ToLowerInvariant()))
                    .OrderByDescending(r => r.Keyword.Length)
                    .FirstOrDefault();
            }

            if (matchedRule != null)
            {
                // A duplicate still receives the category but keeps its Duplicate status.
                preview.CashFlowCategoryId = matchedRule.CategoryId;
                if (!actualDuplicates)
                    preview.Status = BankTransactionStatus.Recognized;
            }

            previewList.Add(preview);
        }

        // The account is the only entity changed here, since the transaction, counterparty and
        // rule lists were loaded without tracking.
        account.LastSyncAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        return previewList;
    }
}

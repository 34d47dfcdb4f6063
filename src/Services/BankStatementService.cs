/*
 * Manages a company's bank transactions and the cash-flow categorisation rules applied to them,
 * creating a fresh database context from the factory for every call. Imported rows flow from
 * preview DTOs into SaveTransactionsAsync. It drops rows already stored, deleted ones included,
 * and runs ProcessAutoMatchingAsync to fill in counterparty, category and linked document. It then
 * inserts what remains and asks PrimaryDocumentService to recalculate each linked document. Soft
 * delete, restore and hard delete follow the same pattern inside one database transaction run by
 * the execution strategy: change the rows, save, recalculate the affected documents, save again.
 * Default categories and keyword rules are seeded when their tables are found empty.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.BankSync;
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Services
{
    /// <summary>
    /// Holds no state beyond its two injected services, so each method sees the database as
    /// committed at the moment it creates its context.
    /// </summary>
    public class BankStatementService
    {
        /// <summary>
        /// Each method creates and disposes its own context from this factory instead of sharing
        /// one across calls.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        /// <summary>
        /// Receives the calling method's context while its transaction is open, so the following
        /// SaveChangesAsync and commit cover whatever it changes through that context.
        /// </summary>
        private readonly PrimaryDocumentService _docService;

        public BankStatementService(IDbContextFactory<AppDbContext> dbFactory, PrimaryDocumentService docService)
        {
            _dbFactory = dbFactory;
            _docService = docService;
        }

        // 1. Отримання транзакцій для UI з фільтрацією та SoftDelete
        public async Task<List<BankTransaction>> GetTransactionsAsync(int? companyId, int? bankAccountId = null, string? searchQuery = null, bool isDeleted = false)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();

            // isDeleted selects exactly one side: false gives active rows and true gives
            // recycle-bin rows; this method never returns both at once.
            var query = db.BankTransactions
                .IgnoreQueryFilters() // Обходимо глобальний фільтр IsDeleted==false, щоб взяти видалені
                .Where(t => t.IsDeleted == isDeleted) // Фільтруємо строго те, що потрібно
                .Include(t => t.Counterparty)
                .Include(t => t.CashFlowCategory)
                .Include(t => t.BankAccount)
                .Include(t => t.PrimaryDocument)
                .AsNoTracking()
                .AsQueryable();

            // A null or non-positive companyId applies no company filter, so the result spans
            // every company; bankAccountId below follows the same rule.
            if (companyId.HasValue && companyId.Value > 0)
            {
                query = query.Where(t => t.CompanyId == companyId.Value);
            }

            if (bankAccountId.HasValue && bankAccountId.Value > 0)
            {
                query = query.Where(t => t.BankAccountId == bankAccountId.Value);
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // The query text is trimmed and lower-cased once. Name, purpose and document
                // number are lower-cased in the query before comparing, while tax ID and IBAN are
                // matched as stored. A hit in any single field is enough.
                var q = searchQuery.Trim().ToLowerInvariant();
                query = query.Where(t =>
                    (t.CounterpartyName != null && t.CounterpartyName.ToLower().Contains(q)) ||
                    (t.CounterpartyTaxId != null && t.CounterpartyTaxId.Contains(q)) ||
                    (t.Purpose != null && t.Purpose.ToLower().Contains(q)) ||
                    (t.PrimaryDocument != null && t.PrimaryDocument.DocNumber.ToLower().Contains(q)) ||
                    (t.BankAccount != null && t.BankAccount.Iban.Contains(q))
                );
            }

            // Newest transaction date first; rows sharing a date come back in no fixed order.
            return await query.OrderByDescending(t => t.TransactionDate).ToListAsync();
        }

        public async Task<(int ActiveCount, int DeletedCount)> GetCountsAsync(int companyId)
        {
            // The active count relies on the global query filter to exclude deleted rows. The
            // deleted count drops that filter and selects IsDeleted rows explicitly. An unknown
            // companyId yields two zeros.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Кількість активних (які ПОЙДУТЬ у розрахунки та коригування)
            int activeCount = await db.BankTransactions.CountAsync(t => t.CompanyId == companyId);
            
            // Кількість видалених (лежать у кошику)
            int deletedCount = await db.BankTransactions.IgnoreQueryFilters().CountAsync(t => t.CompanyId == companyId && t.IsDeleted);
            
            return (activeCount, deletedCount);
        }

        public async Task<List<BankAccount>> GetCompanyBankAccountsAsync(int companyId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Sorting IsPrimary descending puts primary accounts first, since true orders after
            // false; the rest follow alphabetically by bank name.
            return await db.BankAccounts
                           .AsNoTracking()
                           .Where(b => b.CompanyId == companyId)
                           .OrderByDescending(b => b.IsPrimary)
                           .ThenBy(b => b.BankName)
                           .ToListAsync();
        }

        public async Task<List<BankAccount>> GetSyncAccountsAsync(int companyId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Returns only accounts configured for a sync type other than None that also have a
            // non-empty API token, with Company loaded alongside each account.
            return await db.BankAccounts
                           .AsNoTracking()
                           .Include(b => b.Company)
                           .Where(b => b.CompanyId == companyId && b.BankSyncType != BankSyncType.None && !string.IsNullOrEmpty(b.ApiToken))
                           .ToListAsync();
        }

        // 2. Додавання транзакцій із попереднього перегляду до БД (з резолвом рахунку)
        public async Task<int> ImportTransactionsPreviewAsync(int companyId, List<BankTransactionPreviewDto> itemsToImport)
        {
            // Null or empty input returns 0 without opening a context.
            if (itemsToImport == null || !itemsToImport.Any()) return 0;

            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Завантажуємо список рахунків компанії, щоб визначити їх актуальні CompanyId
            var accounts = await db.BankAccounts
                                   .AsNoTracking()
                                   .Where(a => a.CompanyId == companyId)
                                   .ToListAsync();

            // The accounts list holds only this company's accounts, so a DTO account id that is
            // not among them leaves the row on the passed companyId.
            var transactionsToSave = itemsToImport.Select(dto =>
            {
                var actualCompanyId = companyId;
                if (dto.BankAccountId.HasValue && dto.BankAccountId.Value > 0)
                {
                    var myAccount = accounts.FirstOrDefault(a => a.Id == dto.BankAccountId.Value);
                    if (myAccount != null)
                    {
                        actualCompanyId = myAccount.CompanyId;
                    }
                }

                // Null DTO strings become empty strings, and an account id of zero or less becomes
                // null. The date keeps only its calendar day and is labelled UTC without shifting
                // the clock: a DTO time of 23:30 lands on that same day at 00:00 UTC. A category
                // id above zero marks the row Recognized up front; otherwise it starts as New and
                // may still be recognized while saving.
                return new BankTransaction
                {
                    CompanyId = actualCompanyId,
                    BankAccountId = dto.BankAccountId is > 0 ? dto.BankAccountId : null,
                    ExternalTransactionId = dto.ExternalTransactionId ?? string.Empty,
                    TransactionDate = DateTime.SpecifyKind(dto.TransactionDate.Date, DateTimeKind.Utc),
                    Direction = dto.Direction,
                    Amount = dto.Amount,
                    FeeAmount = dto.FeeAmount,
                    CounterpartyId = dto.CounterpartyId,
                    CounterpartyName = dto.CounterpartyName ?? string.Empty,
                    CounterpartyTaxId = dto.CounterpartyTaxId ?? string.Empty,
                    CounterpartyIban = dto.CounterpartyIban ?? string.Empty,
                    Purpose = dto.Purpose ?? string.Empty,
                    CashFlowCategoryId = dto.CashFlowCategoryId,
                    Status = dto.CashFlowCategoryId is > 0 ? BankTransactionStatus.Recognized : BankTransactionStatus.New,
                    IsDeleted = false
                };
            }).ToList();

            // SaveTransactionsAsync may skip some rows as duplicates, so the count returned below
            // is the number submitted, not necessarily the number inserted.
            await SaveTransactionsAsync(transactionsToSave);
            return transactionsToSave.Count;
        }

        // 3. Збереження транзакцій з відсіюванням дублікатів
        public async Task SaveTransactionsAsync(List<BankTransaction> transactions)
        {
            // Null or empty input returns without touching the database.
            if (transactions == null || !transactions.Any()) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            // The user transaction is opened inside the execution strategy because EF Core
            // requires this when a retrying strategy is configured; the whole lambda is the unit a
            // retry repeats.
            var strategy = db.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // The batch is treated as belonging to the first item's company. Duplicates
                    // are searched only among that company's rows, and ProcessAutoMatchingAsync
                    // uses the same company for open documents.
                    var companyId = transactions.First().CompanyId;
                    
                    // The candidate window is widened by a day on each side. Example: items dated
                    // day 10 to day 12 load stored rows from 00:00 of day 9 up to and including
                    // 00:00 of day 13. The check below still requires the same calendar date
                    // unless external ids match.
                    DateTime minDate = transactions.Min(t => t.TransactionDate).Date.AddDays(-1);
                    DateTime maxDate = transactions.Max(t => t.TransactionDate).Date.AddDays(1);

                    // Завантажуємо кандидатів разом із видаленими, щоб випадково не додати повторно видалені з кошику
                    var existing = await db.BankTransactions
                                           .IgnoreQueryFilters()
                                           .AsNoTracking()
                                           .Where(t => t.CompanyId == companyId &&
                                                       t.TransactionDate >= minDate &&
                                                       t.TransactionDate <= maxDate)
                                           .ToListAsync();

                    // Collects the items that survive the duplicate check; the input list itself
                    // is not changed.
                    var filteredToInsert = new List<BankTransaction>();

                    foreach (var item in transactions)
                    {
                        // Each incoming item is compared only with stored rows, never with other
                        // items of the same batch.
                        var duplicate = existing.FirstOrDefault(e =>
                        {
                            // Equal non-empty external ids make a duplicate outright. Differing or
                            // missing ids do not rule one out, because the field comparison below
                            // still runs.
                            if (!string.IsNullOrEmpty(e.ExternalTransactionId) &&
                                !string.IsNullOrEmpty(item.ExternalTransactionId) &&
                                e.ExternalTransactionId == item.ExternalTransactionId)
                            {
                                return true;
                            }

                            // The fallback match needs the same calendar date, amount and
                            // direction, the same purpose after trimming and ignoring case, and
                            // equal tax ids unless either side is empty. Example: a stored purpose
                            // ' Payment ' and an incoming 'payment' with one tax id empty count as
                            // the same payment.
                            bool isSameDate = e.TransactionDate.Date == item.TransactionDate.Date;
                            bool isSameAmount = e.Amount == item.Amount;
                            bool isSameDirection = e.Direction == item.Direction;
                            bool isSamePurpose = string.Equals(e.Purpose?.Trim(), item.Purpose?.Trim(), StringComparison.OrdinalIgnoreCase);
                            bool taxIdMatch = string.IsNullOrEmpty(e.CounterpartyTaxId) || string.IsNullOrEmpty(item.CounterpartyTaxId) || e.CounterpartyTaxId == item.CounterpartyTaxId;

                            return isSameDate && isSameAmount && isSameDirection && isSamePurpose && taxIdMatch;
                        });

                        if (duplicate != null)
                        {
                            // Removing the matched row lets each stored row absorb only one
                            // incoming item. Example: two identical incoming 100.00 payments
                            // against one stored one; the first is matched and dropped, the second
                            // is inserted.
                            existing.Remove(duplicate);
                        }
                        else
                        {
                            filteredToInsert.Add(item);
                        }
                    }

                    // When nothing is new, the empty transaction is committed and no auto-matching
                    // or recalculation runs.
                    if (!filteredToInsert.Any())
                    {
                        await tx.CommitAsync();
                        return;
                    }

                    // --- ЗАПУСК АВТОМАТИЧНОГО РОЗПІЗНАВАННЯ ТРАНЗАКЦІЙ ---
                    await ProcessAutoMatchingAsync(db, filteredToInsert);
                    // -----------------------------------------------------

                    await db.BankTransactions.AddRangeAsync(filteredToInsert);
                    // Auto-matching ran before AddRange, so the counterparty, category, document
                    // and status it set are part of this insert. This first save writes the rows
                    // inside the open transaction before any document is recalculated.
                    await db.SaveChangesAsync();

                    // Only documents linked to the newly inserted rows are recalculated, each once
                    // even when several rows point to it.
                    var affectedDocIds = filteredToInsert
                        .Where(t => t.PrimaryDocumentId.HasValue)
                        .Select(t => t.PrimaryDocumentId!.Value)
                        .Distinct()
                        .ToList();

                    foreach (var docId in affectedDocIds)
                    {
                        await _docService.RecalculatePaymentStatusAsync(docId, db);
                    }

                    // The second save writes whatever the recalculation changed through this
                    // context; the commit then makes inserts and status changes visible together.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                }
                catch
                {
                    // Any failure rolls back both saves and rethrows, leaving the retry decision
                    // to the execution strategy and the error to the caller.
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        public async Task UpdateCategoryAsync(int transactionId, int categoryId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // An unknown id makes FindAsync return null, and the method then does nothing.
            var tx = await db.BankTransactions.FindAsync(transactionId);
            if (tx != null)
            {
                // Zero or a negative categoryId clears the category. The status falls back to New
                // only when the row has neither a category nor a linked document. Example:
                // categoryId 0 on a row linked to a document leaves it Recognized.
                tx.CashFlowCategoryId = categoryId <= 0 ? null : categoryId;
                tx.Status = (categoryId <= 0 && tx.PrimaryDocumentId == null) 
                              ? BankTransactionStatus.New 
                              : BankTransactionStatus.Recognized;
                await db.SaveChangesAsync();
            }
        }

        public async Task UpdateCategoryBatchAsync(List<int> transactionIds, int categoryId)
        {
            if (transactionIds == null || !transactionIds.Any()) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Loads all requested rows in one query; ids that are not found are skipped silently.
            var txs = await db.BankTransactions.Where(t => transactionIds.Contains(t.Id)).ToListAsync();
            
            if (txs.Any())
            {
                foreach (var tx in txs)
                {
                    // Applies the same clearing and status rule as UpdateCategoryAsync, per row,
                    // because each row's document link decides its own status.
                    tx.CashFlowCategoryId = categoryId <= 0 ? null : categoryId;
                    tx.Status = (categoryId <= 0 && tx.PrimaryDocumentId == null) 
                                  ? BankTransactionStatus.New 
                                  : BankTransactionStatus.Recognized;
                }
                await db.SaveChangesAsync();
            }
        }

        public async Task UpdateTransactionFeeAsync(int transactionId, decimal feeAmount)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var transaction = await db.BankTransactions.FindAsync(transactionId);
            if (transaction != null)
            {
                // Negative fees are stored as zero: -5 becomes 0, while 3.50 is kept.
                transaction.FeeAmount = Math.Max(0, feeAmount);
                await db.SaveChangesAsync();
            }
        }

        // 4. Перекладання у видалені з перерахунком статусу оплати документа
        public async Task SoftDeleteTransactionsAsync(List<int> transactionIds)
        {
            // Null or empty input returns before a context is created.
            if (transactionIds == null || !transactionIds.Any()) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var strategy = db.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // Знаходимо транзакції по ID
                    var transactions = await db.BankTransactions
                                               .Where(t => transactionIds.Contains(t.Id))
                                               .ToListAsync();

                    // The lookup runs under the global filter, so ids that are already deleted or
                    // unknown are not found and are left as they are. If nothing is found, the
                    // transaction just commits.
                    if (transactions.Any())
                    {
                        // Отримаємо ID всіх унікальних документів, які вони закривали
                        var affectedDocIds = transactions
                            .Where(t => t.PrimaryDocumentId.HasValue)
                            .Select(t => t.PrimaryDocumentId!.Value)
                            .Distinct()
                            .ToList();

                        // DateTime.UtcNow is read per row, so rows deleted in one call can carry
                        // slightly different DeletedAt values.
                        foreach (var tr in transactions)
                        {
                            tr.IsDeleted = true;
                            tr.DeletedAt = DateTime.UtcNow;
                        }

                        // Saving first writes the deletion flags inside the transaction before any
                        // document is recalculated; the second save below writes the
                        // recalculation's changes.
                        await db.SaveChangesAsync();

                        // Перераховуємо статус для всіх зачеплених документів
                        foreach (var docId in affectedDocIds)
                        {
                            await _docService.RecalculatePaymentStatusAsync(docId, db);
                        }

                        await db.SaveChangesAsync();
                    }

                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        // 5. Відновлення з видалених
        public async Task RestoreTransactionsAsync(List<int> transactionIds)
        {
            if (transactionIds == null || !transactionIds.Any()) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var strategy = db.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // Вибираємо дані через IgnoreQueryFilters, щоб обійти фільтр видалених
                    var transactions = await db.BankTransactions
                                               .IgnoreQueryFilters()
                                               .Where(t => transactionIds.Contains(t.Id) && t.IsDeleted)
                                               .ToListAsync();

                    // Only rows that are currently deleted are restored; active or unknown ids are
                    // ignored.
                    if (transactions.Any())
                    {
                        var affectedDocIds = transactions
                            .Where(t => t.PrimaryDocumentId.HasValue)
                            .Select(t => t.PrimaryDocumentId!.Value)
                            .Distinct()
                            .ToList();

                        foreach (var tr in transactions)
                        {
                            tr.IsDeleted = false;
                            tr.DeletedAt = null;
                        }

                        // Uses the same two-step save as deletion: cleared flags first, then the
                        // recalculated document statuses.
                        await db.SaveChangesAsync();

                        // Перераховуємо статус для документів знов
                        foreach (var docId in affectedDocIds)
                        {
                            await _docService.RecalculatePaymentStatusAsync(docId, db);
                        }

                        await db.SaveChangesAsync();
                    }

                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        // 6. Фізичне видалення (Hard Delete)
        public async Task HardDeleteTransactionsAsync(List<int> transactionIds)
        {
            if (transactionIds == null || !transactionIds.Any()) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var strategy = db.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // Filters are ignored so that both active and recycle-bin rows with these ids
                    // are removed.
                    var transactions = await db.BankTransactions
                                               .IgnoreQueryFilters()
                                               .Where(t => transactionIds.Contains(t.Id))
                                               .ToListAsync();

                    if (transactions.Any())
                    {
                        // Document ids are captured while the rows are still loaded, before they
                        // are removed from the database.
                        var affectedDocIds = transactions
                            .Where(t => t.PrimaryDocumentId.HasValue)
                            .Select(t => t.PrimaryDocumentId!.Value)
                            .Distinct()
                            .ToList();

                        db.BankTransactions.RemoveRange(transactions);
                        // Removal is saved inside the same transaction as the recalculation, so a
                        // rollback restores the rows and undoes the status changes together.
                        await db.SaveChangesAsync();

                        // Перераховуємо статус для документів
                        foreach (var docId in affectedDocIds)
                        {
                            await _docService.RecalculatePaymentStatusAsync(docId, db);
                        }

                        await db.SaveChangesAsync();
                    }

                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        // 7. Автоматичне розпізнавання транзакції
        private async Task ProcessAutoMatchingAsync(AppDbContext db, List<BankTransaction> transactions)
        {
            // Завантажуємо правила разом зі статтями та контрагентами
            var allRules = await db.CategoryRules
                                   .Include(r => r.Category)
                                   .Include(r => r.Counterparty)
                                   .AsNoTracking()
                                   .ToListAsync();
            // No company condition is applied to rules or counterparties here, unlike open
            // documents below.
            var counterparties = await db.Counterparties.AsNoTracking().ToListAsync();

            // Отримуємо відкриті документи для матчингу
            var companyId = transactions.First().CompanyId;
            // Open means this company, not archived and not Paid. The list is loaded once and no
            // document is removed from it after a match, so several transactions in one batch can
            // link to the same document.
            var openDocs = await db.PrimaryDocuments
                                  .Where(d => d.CompanyId == companyId && !d.IsArchived && d.Status != PrimaryDocStatus.Paid)
                                  .AsNoTracking()
                                  .ToListAsync();

            // Each transaction runs three steps in order. A counterparty found in step 1 feeds the
            // id-based rule lookup in step 2 and the counterparty-and-amount document match in
            // step 3.
            foreach (var tx in transactions)
            {
                // --- 1. Резолв отримувача через контрагентів ---
                if (!string.IsNullOrWhiteSpace(tx.CounterpartyTaxId))
                {
                    // The transaction's tax id is trimmed but the directory TaxId is compared as
                    // stored. A match replaces any CounterpartyId already on the row; no match
                    // leaves it unchanged.
                    var matchedCp = counterparties.FirstOrDefault(c => c.TaxId == tx.CounterpartyTaxId.Trim());
                    if (matchedCp != null)
                    {
                        tx.CounterpartyId = matchedCp.Id;
                    }
                }

                // --- 2. Резолв статті витрат / доходів з урахуванням типу статті ---
                if (tx.CashFlowCategoryId == null)
                {
                    // Step 2 runs only for rows with no category yet, so a category chosen in the
                    // preview is never overridden.
                    var cleanTaxId = tx.CounterpartyTaxId?.Trim() ?? string.Empty;
                    var cleanCpName = tx.CounterpartyName?.Trim() ?? string.Empty;
                    var purposeLower = tx.Purpose?.ToLowerInvariant() ?? string.Empty;

                    // Фільтруємо правила строго за відповідним типом транзакції (Дохід/Витрата)
                    var matchingRules = allRules.Where(r => r.Category != null && r.Category.Type == tx.Direction).ToList();

                    // Only rules whose category type equals the transaction direction are
                    // considered, so an income rule never categorises an expense. The checks below
                    // run in fixed priority and stop at the first hit: tax id, then counterparty
                    // id, then counterparty name, then keyword.
                    CategoryRule? matchedRule = null;

                    // А) Точний збіг за кодом ЄДРПОУ / ІПН
                    if (!string.IsNullOrEmpty(cleanTaxId))
                    {
                        // Rules are taken in load order, so when several by-counterparty rules
                        // share a tax id, the first one loaded wins.
                        matchedRule = matchingRules.FirstOrDefault(r => 
                            r.RuleType == CategoryRuleType.ByCounterparty && 
                            !string.IsNullOrEmpty(r.CounterpartyTaxId) && 
                            r.CounterpartyTaxId == cleanTaxId);
                    }

                    // Б) Збіг за ID довідника АБО за літералом CounterpartyName
                    if (matchedRule == null)
                    {
                        if (tx.CounterpartyId.HasValue)
                        {
                            matchedRule = matchingRules.FirstOrDefault(r => 
                                r.RuleType == CategoryRuleType.ByCounterparty && 
                                r.CounterpartyId == tx.CounterpartyId.Value);
                        }
                    }

                    if (matchedRule == null && !string.IsNullOrEmpty(cleanCpName))
                    {
                        // Compares the trimmed transaction name with the rule name as stored,
                        // ignoring case.
                        matchedRule = matchingRules.FirstOrDefault(r => 
                            r.RuleType == CategoryRuleType.ByCounterparty && 
                            !string.IsNullOrEmpty(r.CounterpartyName) &&
                            string.Equals(r.CounterpartyName, cleanCpName, StringComparison.OrdinalIgnoreCase));
                    }

                    // В) Збіг за ключовим словом у призначенні -> стрічці
                    if (matchedRule == null && !string.IsNullOrWhiteSpace(purposeLower))
                    {
                        // Both purpose and keyword are lower-cased invariantly, so the case of
                        // stored keywords does not matter. Example: with rules 'оренд' and 'оренда
                        // офісу' both found in the purpose, the 12-character keyword beats the
                        // 5-character one; equal lengths keep load order.
                        matchedRule = matchingRules
                            .Where(r => r.RuleType == CategoryRuleType.ByKeyword && 
                                        !string.IsNullOrWhiteSpace(r.Keyword) &&
                                        purposeLower.Contains(r.Keyword.ToLowerInvariant()))
                            .OrderByDescending(r => r.Keyword.Length) // Більш специфічні ключові слова — пріоритетніші
                            .FirstOrDefault();
                    }

                    // Якщо знайшли правило — прив'язуємо стаття
                    if (matchedRule != null)
                    {
                        // Recognized is set only on a match; an unmatched row keeps the status it
                        // came with.
                        tx.CashFlowCategoryId = matchedRule.CategoryId;
                        tx.Status = BankTransactionStatus.Recognized;
                    }
                }

                // --- 3. Резолв закриття документів реалізації/зарплатних відомостей по призначенню платежу ---
                if (tx.PrimaryDocumentId == null && !string.IsNullOrWhiteSpace(tx.Purpose))
                {
                    // A document matches when its number appears in the purpose as a separate
                    // token (not part of a longer number, date or word), or when counterparty
                    // and total are equal; the first open document in load order wins.
                    var matchedDoc = openDocs.FirstOrDefault(doc => 
                        ContainsDocNumber(tx.Purpose, doc.DocNumber) || 
                        (tx.CounterpartyId.HasValue && doc.CounterpartyId == tx.CounterpartyId.Value && doc.TotalAmount == tx.Amount));

                    // The counterparty-and-amount branch also runs only when Purpose is not blank,
                    // because the whole step is guarded by that check. The amount must equal the
                    // document total exactly.
                    if (matchedDoc != null)
                    {
                        // Linking a document marks the row Recognized even when no category was
                        // found.
                        tx.PrimaryDocumentId = matchedDoc.Id;
                        tx.Status = BankTransactionStatus.Recognized;
                    }
                }
            }
        }

        /// <summary>
        /// Searches every case-insensitive occurrence of the trimmed number and accepts the first
        /// one whose neighbours on both sides are not part of a longer token. A blank document
        /// number never matches.
        /// </summary>
        private static bool ContainsDocNumber(string text, string? docNumber)
        {
            if (string.IsNullOrWhiteSpace(docNumber)) return false;
            var number = docNumber.Trim();
            int idx = text.IndexOf(number, StringComparison.OrdinalIgnoreCase);
            while (idx >= 0)
            {
                // Example with number '15': in 'invoice 115, paid' the hit inside '115' is
                // rejected because a digit precedes it. In 'invoice 15.03' a '.' followed by a
                // digit rejects it. In 'invoice 15, thanks' the ',' is followed by a space, so it
                // matches.
                if (!IsNumberPart(text, idx - 1, -1) && !IsNumberPart(text, idx + number.Length, 1)) return true;
                // The search restarts one character after the previous hit, so overlapping
                // occurrences are also tried.
                idx = text.IndexOf(number, idx + 1, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// A pos outside the text counts as a boundary. A letter or digit at pos always joins the
        /// token. One of . , / - : joins it only when the character one step further in the same
        /// direction is a digit; step is -1 looking left and 1 looking right. Example: looking left
        /// from '15' in '12/15', '/' is preceded by '2', so '15' belongs to a longer number.
        /// </summary>
        private static bool IsNumberPart(string text, int pos, int step)
        {
            if (pos < 0 || pos >= text.Length) return false;
            char c = text[pos];
            if (char.IsLetterOrDigit(c)) return true;
            int next = pos + step;
            return (c == '.' || c == ',' || c == '/' || c == '-' || c == ':') &&
                   next >= 0 && next < text.Length && char.IsDigit(text[next]);
        }

        public async Task<List<CashFlowCategory>> GetCategoriesAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            var cats = await db.CashFlowCategories.AsNoTracking().ToListAsync();
            // An empty category table is seeded with the defaults before returning, so the first
            // call writes to the database.
            if (!cats.Any())
            {
                cats = await SeedDefaultCategoriesAsync(db);
            }
            
            // Sorted by the numeric value of Type, then by name with the default string
            // comparison.
            return cats.OrderBy(c => c.Type).ThenBy(c => c.Name).ToList();
        }

        public async Task<List<CategoryRule>> GetRulesAsync()
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Переконуємось, що категорії існують перед показом
            if (!await db.CashFlowCategories.AnyAsync())
            {
                // Categories are seeded first because SeedDefaultRulesAsync looks them up by name
                // and adds no rule for a category it cannot find.
                await SeedDefaultCategoriesAsync(db);
            }

            var rules = await db.CategoryRules
                                .Include(r => r.Category)
                                .Include(r => r.Counterparty)
                                .AsNoTracking()
                                .ToListAsync();

            // Whenever the rule table is empty, including after every rule has been removed with
            // DeleteRuleAsync, the default rules are written again.
            if (!rules.Any())
            {
                rules = await SeedDefaultRulesAsync(db);
            }

            return rules;
        }

        public async Task SaveRuleAsync(CategoryRule rule)
        {
            if (rule == null) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Id 0 marks a new rule, which is inserted; any other id is treated as an existing
            // row.
            if (rule.Id == 0)
            {
                await db.CategoryRules.AddAsync(rule);
            }
            else
            {
                // Update attaches the rule together with any entities reachable through its
                // navigations, marking those with set keys as modified, so all their columns are
                // written.
                db.CategoryRules.Update(rule);
            }

            await db.SaveChangesAsync();
        }

        public async Task DeleteRuleAsync(int ruleId)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // An unknown id is ignored without error.
            var rule = await db.CategoryRules.FindAsync(ruleId);
            if (rule != null)
            {
                db.CategoryRules.Remove(rule);
                await db.SaveChangesAsync();
            }
        }

        private static async Task<List<CashFlowCategory>> SeedDefaultCategoriesAsync(AppDbContext db)
        {
            // Defines thirteen system categories, five income and eight expense. The names matter
            // beyond display: SeedDefaultRulesAsync finds categories by substrings of these names,
            // so renaming one can leave its rules unseeded.
            var defaults = new List<CashFlowCategory>
            {
                // ПРИБУТКОВІ (Income)
                new CashFlowCategory 
                { 
                    Name = "Оплата від покупців / замовників", 
                    Type = TransactionDirection.Income, 
                    ColorCode = "#198754", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.DirectTaxableIncome
                },
                new CashFlowCategory 
                { 
                    Name = "Зарахування еквайрингу (термінал)", 
                    Type = TransactionDirection.Income, 
                    ColorCode = "#20c997", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.AcquiringSettlement
                },
                new CashFlowCategory 
                { 
                    Name = "Внесення власних коштів ФОП", 
                    Type = TransactionDirection.Income, 
                    ColorCode = "#0dcaf0", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Повернення коштів від постачальника", 
                    Type = TransactionDirection.Income, 
                    ColorCode = "#6c757d", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Інші доходи", 
                    Type = TransactionDirection.Income, 
                    ColorCode = "#adb5bd", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.DirectTaxableIncome
                },

                // ВИТРАТНІ (Expense)
                new CashFlowCategory 
                { 
                    Name = "Повернення коштів покупцям", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#fd7e14", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.IncomeDeduction
                },
                new CashFlowCategory 
                { 
                    Name = "Сплата податків (ЄП, ЄСВ, ПДФО, ВЗ)", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#b02a37", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Послуги банку та комісії", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#fd7e14", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Оплата постачальникам за товари/послуги", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#dc3545", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Виплата заробітної плати", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#d63384", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Оренда та комунальні платежі", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#6f42c1", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Виведення чистого доходу ФОП", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#198754", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                },
                new CashFlowCategory 
                { 
                    Name = "Інші витрати", 
                    Type = TransactionDirection.Expense, 
                    ColorCode = "#6c757d", 
                    IsSystem = true,
                    TaxTreatment = FopIncomeTreatment.NotTaxable
                }
            };

            // The inserted instances are returned, and after SaveChangesAsync they carry their
            // generated ids.
            await db.CashFlowCategories.AddRangeAsync(defaults);
            await db.SaveChangesAsync();
            return defaults;
        }

        private static async Task<List<CategoryRule>> SeedDefaultRulesAsync(AppDbContext db)
        {
            // Categories are found by case-insensitive substrings of their names, taking the first
            // hit in load order. Among the seeded names, 'плати' occurs only in the salary
            // category.
            var cats = await db.CashFlowCategories.ToListAsync();
            var taxCat = cats.FirstOrDefault(c => c.Name.Contains("податк", StringComparison.OrdinalIgnoreCase));
            var bankCat = cats.FirstOrDefault(c => c.Name.Contains("банку", StringComparison.OrdinalIgnoreCase));
            var rentCat = cats.FirstOrDefault(c => c.Name.Contains("Оренда", StringComparison.OrdinalIgnoreCase));
            var salaryCat = cats.FirstOrDefault(c => c.Name.Contains("плати", StringComparison.OrdinalIgnoreCase));
            var acqCat = cats.FirstOrDefault(c => c.Name.Contains("еквайринг", StringComparison.OrdinalIgnoreCase));
            // Two seeded names contain 'Повернення коштів', and this condition accepts either, so
            // which one is picked depends on the order the categories are read. Matching keeps
            // only rules whose category type equals the transaction direction, so the resulting
            // refund rule fires for just that one direction.
            var refundCat = cats.FirstOrDefault(c => c.TaxTreatment == FopIncomeTreatment.IncomeDeduction || c.Name.Contains("Повернення коштів", StringComparison.OrdinalIgnoreCase));

            // Each keyword group is added only when its category was found. If none is found,
            // nothing is written and the reload below returns whatever rules exist.
            var rules = new List<CategoryRule>();

            if (taxCat != null)
            {
                // Keywords are stored in mixed case; matching lower-cases both sides, so 'ЄСВ' and
                // 'LiqPay' match whatever their case in the purpose.
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "ЄСВ", CategoryId = taxCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "єдиний податок", CategoryId = taxCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "ПДФО", CategoryId = taxCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "військовий збір", CategoryId = taxCat.Id });
            }

            if (bankCat != null)
            {
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "комісія", CategoryId = bankCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "обслуговування рахунку", CategoryId = bankCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "СЕП", CategoryId = bankCat.Id });
            }

            if (rentCat != null)
            {
                // 'оренд' here and 'зарплат' below are stems, so any purpose containing a longer
                // word built on them also matches.
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "оренд", CategoryId = rentCat.Id });
            }

            if (salaryCat != null)
            {
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "зарплат", CategoryId = salaryCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "аванс", CategoryId = salaryCat.Id });
            }

            if (acqCat != null)
            {
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "еквайринг", CategoryId = acqCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "відшкодування", CategoryId = acqCat.Id });
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "LiqPay", CategoryId = acqCat.Id });
            }

            if (refundCat != null)
            {
                rules.Add(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "повернення", CategoryId = refundCat.Id });
            }

            if (rules.Any())
            {
                await db.CategoryRules.AddRangeAsync(rules);
                await db.SaveChangesAsync();
            }

            // Reloaded from the database so each rule comes back with Category and Counterparty
            // populated, the same shape GetRulesAsync returns for existing rules.
            return await db.CategoryRules
                           .Include(r => r.Category)
                           .Include(r => r.Counterparty)
                           .AsNoTracking()
                           .ToListAsync();
        }
    }
}

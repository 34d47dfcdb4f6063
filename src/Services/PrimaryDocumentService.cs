/*
 * Manages primary accounting documents. It lists, counts and loads documents; issues sequential
 * numbers; computes line and document discounts, VAT and totals; derives new documents from
 * existing ones; and saves, archives, restores or deletes them. Every public method creates its
 * own short-lived context from the factory, so no state is shared between calls. Write operations
 * run inside an execution strategy and a transaction. Saving recalculates totals, refreshes the
 * requisite snapshots, writes the document, then rebuilds stock movements and the payment status
 * in that order, all before commit. After each committed write, the optional notifier and presence
 * services are told that "Documents" changed.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ElbeDor.Services
{
    /// <summary>
    /// Stateless apart from the injected dependencies. Each method builds its own AppDbContext, so
    /// entities returned from one call are detached from the context used by any other call.
    /// </summary>
    public class PrimaryDocumentService
    {
        /// <summary>
        /// Factory used instead of a single context, so each operation gets a fresh context that it
        /// disposes at the end of the call.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        /// <summary>
        /// Optional: when null, write operations finish without sending the "Documents" change
        /// notification.
        /// </summary>
        private readonly AppNotifierService? _notifier;
        /// <summary>
        /// Optional like the notifier: when null, no presence broadcast is made after a write.
        /// </summary>
        private readonly PresenceService? _presence;

        /// <summary>
        /// Only the factory is required; the two notification services default to null so the
        /// service also works without them.
        /// </summary>
        public PrimaryDocumentService(IDbContextFactory<AppDbContext> dbFactory, AppNotifierService? notifier = null, PresenceService? presence = null)
        {
            _dbFactory = dbFactory;
            _notifier = notifier;
            _presence = presence;
        }

        /// <summary>
        /// Асинхронно отримує список документів з фільтрацією та включенням навігаційних властивостей.
        /// </summary>
        public async Task<List<PrimaryDocument>> GetDocumentsAsync(int? companyId = null, string? docType = null, string? searchQuery = null, bool isArchived = false)
        {
            // Disposed when the method returns; AsNoTracking below means the returned documents
            // are plain detached objects.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Global query filters are bypassed so archived rows can be reached at all; the
            // explicit IsArchived condition then selects either the active list or the archive
            // list.
            IQueryable<PrimaryDocument> query = db.PrimaryDocuments
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Include(d => d.Company)
                .Include(d => d.Counterparty)
                .Include(d => d.BankAccount)
                .Include(d => d.ParentDocument)
                .Include(d => d.Items)
                .Where(d => d.IsArchived == isArchived);

            // A null or non-positive companyId means no company restriction, so documents of all
            // companies are returned.
            if (companyId.HasValue && companyId.Value > 0)
            {
                query = query.Where(d => d.CompanyId == companyId.Value);
            }

            // "Всі" acts as the "all types" choice, like an empty value, and adds no type
            // condition.
            if (!string.IsNullOrWhiteSpace(docType) && docType != "Всі")
            {
                query = query.Where(d => d.DocType == docType);
            }

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // The search text is trimmed and lower-cased once, and each searched column is
                // lowered inside the query. The match is therefore a case-insensitive substring
                // test: "  Акт " becomes "акт" and matches any number, counterparty name, snapshot
                // name, note or basis text containing it.
                var q = searchQuery.Trim().ToLowerInvariant();
                query = query.Where(d => 
                    d.DocNumber.ToLower().Contains(q) || 
                    (d.Counterparty != null && d.Counterparty.Name.ToLower().Contains(q)) ||
                    (d.SnapshotCounterpartyName != null && d.SnapshotCounterpartyName.ToLower().Contains(q)) ||
                    (d.Notes != null && d.Notes.ToLower().Contains(q)) ||
                    (d.BasisDocumentText != null && d.BasisDocumentText.ToLower().Contains(q)));
            }

            // Newest document date first; Id descending breaks ties, so documents on the same date
            // keep a stable order, with the later-created one on top.
            return await query.OrderByDescending(d => d.DocDate).ThenByDescending(d => d.Id).ToListAsync();
        }

        /// <summary>
        /// Отримує лічильники документів: активні та в архіві.
        /// </summary>
        public async Task<(int Active, int Archived)> GetCountsAsync(int companyId)
        {
            // Two separate queries run on the same context, so the counts are read one after the
            // other rather than as one snapshot.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // This count keeps the global query filters, while the archived count below ignores
            // them, because archived rows would otherwise not be visible to it.
            var active = await db.PrimaryDocuments
                .CountAsync(d => d.CompanyId == companyId && !d.IsArchived);
                
            var archived = await db.PrimaryDocuments
                .IgnoreQueryFilters()
                .CountAsync(d => d.CompanyId == companyId && d.IsArchived);
                
            // Returned as a named tuple, so callers read result.Active and result.Archived.
            return (active, archived);
        }

        /// <summary>
        /// Отримує документ за ID разом з усіма його позиціями та зв'язками.
        /// </summary>
        public async Task<PrimaryDocument?> GetByIdAsync(int id)
        {
            // Unlike the list query, this one also loads the Person of the company and of the
            // counterparty.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Filters are ignored so an archived document can still be opened by Id; null is
            // returned when no row has that Id.
            return await db.PrimaryDocuments
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Include(d => d.Company).ThenInclude(c => c!.Person)
                .Include(d => d.Counterparty).ThenInclude(c => c!.Person)
                .Include(d => d.BankAccount)
                .Include(d => d.ParentDocument)
                .Include(d => d.Items)
                .FirstOrDefaultAsync(d => d.Id == id);
        }

        /// <summary>
        /// Отримати список документів (накладні, рахунки, акти), які ще не повністю оплачені.
        /// </summary>
        public async Task<List<PrimaryDocument>> GetUnpaidDocumentsAsync(int companyId, int? counterpartyId = null)
        {
            // Used to pick documents that payments can be linked to; the result is detached and
            // has no navigation properties loaded.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Global filters apply here, and on top of that archived documents and Paid documents
            // are excluded. Formed, PartiallyPaid and any other non-Paid status all count as
            // unpaid.
            var query = db.PrimaryDocuments
                .AsNoTracking()
                .Where(d => d.CompanyId == companyId 
                         && !d.IsArchived 
                         && d.Status != PrimaryDocStatus.Paid);

            // A null or non-positive counterpartyId lists unpaid documents of every counterparty
            // in the company.
            if (counterpartyId.HasValue && counterpartyId.Value > 0)
            {
                query = query.Where(d => d.CounterpartyId == counterpartyId.Value);
            }

            // Newest first by document date only, with no tie-breaker.
            return await query.OrderByDescending(d => d.DocDate).ToListAsync();
        }

        /// <summary>
        /// Атомарно генерує наступний порядковий номер для документа певного типу в поточному році.
        /// </summary>
        public async Task<string> GenerateNextDocNumberAsync(int companyId, string docType)
        {
            // Public entry point with its own context; SaveAsync calls the internal variant with
            // its transactional context instead, so the lookup runs inside that transaction.
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The number is computed from the rows that exist now and nothing is stored here;
            // uniqueness is enforced again when the document is saved.
            return await GenerateNextDocNumberInternalAsync(db, companyId, docType);
        }

        /// <summary>
        /// Builds numbers shaped "{company prefix}-{type prefix}-{sequence}". The sequence restarts
        /// for each year of DocDate and is unique among all numbers already stored for this company
        /// and type.
        /// </summary>
        private static async Task<string> GenerateNextDocNumberInternalAsync(AppDbContext db, int companyId, string docType)
        {
            // FindAsync may return a company already tracked by this context; a missing company or
            // a null DocumentPrefix both fall back to "ДОК".
            var company = await db.Companies.FindAsync(companyId);
            string prefix = company?.DocumentPrefix ?? "ДОК";

            // Визначаємо префікс типу документу
            var typeInfo = PrimaryDocumentTypes.Get(docType);
            // The type prefix comes from the type catalogue, so documents of different types with
            // the same company prefix form separate sequences.
            string typePrefix = typeInfo.NumberPrefix;

            // Taken from the local system date, so the new number belongs to the current local
            // year whatever DocDate the document will have.
            int currentYear = DateTime.Today.Year;

            // Шукаємо останній номер цього типу в поточному році (включно з архівними)
            var patternPrefix = $"{prefix}-{typePrefix}-";
            
            // The sequence counts by DocDate's year, not the creation time, so a document dated in
            // another year does not count toward this year's sequence. Archived documents are
            // included so that their numbers are never issued again.
            var existingNumbers = await db.PrimaryDocuments
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(d => d.CompanyId == companyId 
                         && d.DocType == docType 
                         && d.DocNumber.StartsWith(patternPrefix))
                .Select(d => new { d.DocNumber, d.DocDate.Year })
                .ToListAsync();

            // Starts at 0, so the first document of a year gets sequence 1, formatted as "0001".
            int maxSeq = 0;
            // Only numbers of documents dated in the current year take part in the maximum;
            // numbers from other years are used only in the skip loop below.
            foreach (var num in existingNumbers.Where(d => d.Year == currentYear).Select(d => d.DocNumber))
            {
                // Виділяємо порядковий номер після префікса
                var match = Regex.Match(num, Regex.Escape(patternPrefix) + @"(\d+)");
                // The regex is not anchored at the end, so for pattern prefix "P-T-" the number
                // "P-T-0012/A" yields 12. Numbers without digits after the prefix, or too large
                // for int, are ignored.
                if (match.Success && int.TryParse(match.Groups[1].Value, out int seq))
                {
                    if (seq > maxSeq)
                        maxSeq = seq;
                }
            }

            // For example, if this year has P-T-0003 and P-T-0007, nextSeq becomes 8.
            int nextSeq = maxSeq + 1;
            // Numbers are unique across years (IX_PrimaryDocuments_DocNumber_Unique), so a number
            // already issued in an earlier year is skipped.
            while (existingNumbers.Any(d => d.DocNumber == $"{prefix}-{typePrefix}-{nextSeq:D4}"))
                nextSeq++;
            // D4 pads to at least four digits: 8 gives "0008", while 12345 stays "12345".
            // Continuing the example, if a document dated in another year already holds P-T-0008,
            // the loop above moves on and the result is P-T-0009.
            return $"{prefix}-{typePrefix}-{nextSeq:D4}";
        }

        /// <summary>
        /// Перераховує підсумкові суми та ПДВ на основі позицій.
        /// </summary>
        public void CalculateTotals(PrimaryDocument doc)
        {
            // Works in place on the document and its items without touching the database. Per
            // line, the discount is resolved first and the line total after it; document-level
            // figures then build on the line totals.
            foreach (var item in doc.Items)
            {
                // Рядкова сума до знижки
                decimal grossLineTotal = Math.Round(item.Quantity * item.Price, 2, MidpointRounding.AwayFromZero);
                
                // With a fixed-amount discount, the amount is the input and the percent is derived
                // from it.
                if (item.DiscountType == DiscountType.FixedAmount)
                {
                    // Сценарій А: Користувач ввів грошову суму (Грн)
                    item.DiscountAmount = Math.Clamp(item.DiscountAmount, 0M, grossLineTotal);
                    // A zero gross total, from zero quantity or price, gives 0% instead of
                    // dividing by zero.
                    item.DiscountPercent = grossLineTotal > 0 
                        ? Math.Round((item.DiscountAmount / grossLineTotal) * 100m, 2, MidpointRounding.AwayFromZero) 
                        : 0M;
                }
                else
                {
                    // Сценарій Б: Користувач ввів відсоток (за замовчуванням або при зміні ціни/к-сті)
                    if (item.DiscountPercent > 0)
                    {
                        // The percent is the input here: it is capped at 100 and the amount is
                        // recomputed from it, so 10% of a gross of 150 gives 15.00.
                        item.DiscountPercent = Math.Clamp(item.DiscountPercent, 0M, 100M);
                        // Because the amount is always recomputed from the percent in this branch,
                        // a change of quantity or price updates the discount amount on the next
                        // calculation.
                        item.DiscountAmount = Math.Round(grossLineTotal * (item.DiscountPercent / 100m), 2, MidpointRounding.AwayFromZero);
                    }
                    else if (item.DiscountAmount > 0)
                    {
                        // Якщо відсоток 0, але є сума (йдеться про зворотній ввід або обчислення через базу)
                        item.DiscountPercent = grossLineTotal > 0 
                            ? Math.Round((item.DiscountAmount / grossLineTotal) * 100m, 2, MidpointRounding.AwayFromZero) 
                            : 0M;
                    }
                    else
                    {
                        // Both values at or below zero reset to exactly zero, so negative inputs
                        // never remain on a line.
                        item.DiscountAmount = 0M;
                        item.DiscountPercent = 0M;
                    }
                }

                // Never negative: a discount amount larger than the gross total yields a line
                // total of 0.
                item.LineTotal = Math.Max(0M, grossLineTotal - item.DiscountAmount);
            }

            // Загальна сума до знижки
            doc.SubTotal = Math.Round(doc.Items.Sum(i => i.LineTotal), 2, MidpointRounding.AwayFromZero);

            // Same two-scenario rules as for lines, applied to SubTotal: a fixed amount is capped
            // at SubTotal and the percent is derived; otherwise a positive percent, capped at 100,
            // drives the amount.
            if (doc.DiscountType == DiscountType.FixedAmount)
            {
                // Сценарій А: Користувач ввів грошову суму (Грн) знижки по документу
                doc.DiscountAmount = Math.Clamp(doc.DiscountAmount, 0M, doc.SubTotal);
                // A SubTotal of 0 gives 0% instead of a division by zero.
                doc.DiscountPercent = doc.SubTotal > 0 
                    ? Math.Round((doc.DiscountAmount / doc.SubTotal) * 100m, 2, MidpointRounding.AwayFromZero) 
                    : 0M;
            }
            else
            {
                // Сценарій Б: Загальний відсоток знижки
                if (doc.DiscountPercent > 0)
                {
                    doc.DiscountPercent = Math.Clamp(doc.DiscountPercent, 0M, 100M);
                    // Recomputed on every call, so the document discount follows any change in
                    // item totals when the discount is given as a percent.
                    doc.DiscountAmount = Math.Round(doc.SubTotal * (doc.DiscountPercent / 100m), 2, MidpointRounding.AwayFromZero);
                }
                else if (doc.DiscountAmount > 0)
                {
                    // Percent at 0 with a positive amount: the amount is kept unchanged and only
                    // the percent is derived.
                    doc.DiscountPercent = doc.SubTotal > 0 
                        ? Math.Round((doc.DiscountAmount / doc.SubTotal) * 100m, 2, MidpointRounding.AwayFromZero) 
                        : 0M;
                }
                else
                {
                    // Non-positive inputs are normalised to zero.
                    doc.DiscountAmount = 0M;
                    doc.DiscountPercent = 0M;
                }
            }

            // The taxable base after the document discount, floored at 0.
            decimal finalSubTotal = Math.Max(0M, doc.SubTotal - doc.DiscountAmount);

            if (doc.HasVat)
            {
                // VAT at a fixed 20% of the discounted base, rounded to two decimals: a base of
                // 1000.03 gives 200.006 → 200.01, and a total of 1200.04.
                doc.VatAmount = Math.Round(finalSubTotal * 0.2m, 2, MidpointRounding.AwayFromZero);
                doc.TotalAmount = finalSubTotal + doc.VatAmount;
            }
            else
            {
                // Without VAT, the total equals the discounted base.
                doc.VatAmount = 0m;
                doc.TotalAmount = finalSubTotal;
            }
        }

        /// <summary>
        /// Створює новий документ на підставі існуючого (напр. Рахунок або Прибуткова накладна на основі Відвантаження).
        /// </summary>
        public async Task<PrimaryDocument> CreateBasedOnAsync(PrimaryDocument sourceDoc, string targetDocType)
        {
            // The target type decides the default direction of the new document.
            var targetTypeInfo = PrimaryDocumentTypes.Get(targetDocType);
            // The number is generated in its own context and is not stored; SaveAsync checks it
            // again for duplicates when the new document is saved.
            string nextNum = await GenerateNextDocNumberAsync(sourceDoc.CompanyId, targetDocType);

            string? contractNumber = sourceDoc.ContractNumber;
            DateTime? contractDate = sourceDoc.ContractDate;
            // When the source is an invoice with no contract, the invoice itself becomes the
            // contract reference, and its number and date fill the contract fields.
            if (string.IsNullOrWhiteSpace(contractNumber) && sourceDoc.DocType == "Рахунок-фактура")
            {
                contractNumber = "Рахунок-фактура № " + sourceDoc.DocNumber;
                contractDate = sourceDoc.DocDate;
            }

            // The new document is only built in memory, with Id 0, and is not saved. Navigation
            // properties are set to null and only foreign-key ids are copied, so a later save does
            // not try to insert or attach the related entities.
            var newDoc = new PrimaryDocument
            {
                CompanyId = sourceDoc.CompanyId,
                Company = null,
                CounterpartyId = sourceDoc.CounterpartyId,
                Counterparty = null,
                BankAccountId = sourceDoc.BankAccountId > 0 ? sourceDoc.BankAccountId : null,
                BankAccount = null,
                HasVat = sourceDoc.HasVat,
                ContractNumber = contractNumber,
                ContractDate = contractDate,
                DocType = targetDocType,
                Direction = targetTypeInfo.DefaultDirection,
                DocNumber = nextNum,
                DocDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc),
                ParentDocumentId = sourceDoc.Id,
                ParentDocument = null,
                BasisDocumentText = $"{sourceDoc.DocType} № {sourceDoc.DocNumber} від {sourceDoc.DocDate:dd.MM.yyyy} р.",
                Notes = null,
                Status = PrimaryDocStatus.Formed,
                
                // Copy discounts
                DiscountType = sourceDoc.DiscountType,
                DiscountPercent = sourceDoc.DiscountPercent,
                DiscountAmount = sourceDoc.DiscountAmount,

                // Копіюємо знімки для історичної консистенції
                SnapshotCompanyName = sourceDoc.SnapshotCompanyName,
                SnapshotCompanyTaxId = sourceDoc.SnapshotCompanyTaxId,
                SnapshotCompanyAddress = sourceDoc.SnapshotCompanyAddress,
                SnapshotAccountIban = sourceDoc.SnapshotAccountIban,
                SnapshotAccountBankName = sourceDoc.SnapshotAccountBankName,
                SnapshotCounterpartyName = sourceDoc.SnapshotCounterpartyName,
                SnapshotCounterpartyTaxId = sourceDoc.SnapshotCounterpartyTaxId,
                SnapshotCounterpartyAddress = sourceDoc.SnapshotCounterpartyAddress,

                // Копіюємо рядки
                Items = sourceDoc.Items.Select(item => new PrimaryDocumentItem
                {
                    Id = 0,
                    NomenclatureId = item.NomenclatureId > 0 ? item.NomenclatureId : null,
                    Name = item.Name,
                    ClassifierCode = item.ClassifierCode,
                    Unit = item.Unit,
                    Quantity = item.Quantity,
                    Price = item.Price,
                    DiscountType = item.DiscountType,
                    DiscountPercent = item.DiscountPercent,
                    DiscountAmount = item.DiscountAmount,
                    LineTotal = item.LineTotal
                }).ToList()
            };

            // Runs the copied discounts and items through the same rules, so the totals are
            // consistent even if the source's stored values were not.
            CalculateTotals(newDoc);

            return newDoc;
        }

        /// <summary>
        /// Зберігає або оновлює документ, синхронізуючи дані з довідниками.
        /// </summary>
        public async Task SaveAsync(PrimaryDocument doc)
        {
            // A null document is ignored without error and without notification.
            if (doc == null) return;

            // Totals are always recomputed before storing, so saved sums match the items whatever
            // the caller set.
            CalculateTotals(doc);

            // Захист від зсуву дат через часові пояси
            doc.DocDate = DateTime.SpecifyKind(doc.DocDate.Date, DateTimeKind.Utc);
            // Dates are cut to midnight and only relabelled as Utc; SpecifyKind does not convert
            // the time, so the calendar day the user picked is kept.
            if (doc.ContractDate.HasValue)
            {
                doc.ContractDate = DateTime.SpecifyKind(doc.ContractDate.Value.Date, DateTimeKind.Utc);
            }

            // Очищаємо нульові FKs для уникнення порушення FK констрейнтів
            if (doc.ParentDocumentId.HasValue && doc.ParentDocumentId.Value <= 0)
                doc.ParentDocumentId = null;
                
            // Ids of zero or below are treated as "no link", because such ids cannot reference an
            // existing row.
            if (doc.BankAccountId.HasValue && doc.BankAccountId.Value <= 0)
                doc.BankAccountId = null;

            // The same normalisation is applied to each item's nomenclature link.
            foreach (var item in doc.Items)
            {
                if (item.NomenclatureId.HasValue && item.NomenclatureId.Value <= 0)
                    item.NomenclatureId = null;
            }

            // One context serves the whole save, including the stock and payment steps, so all of
            // them share the transaction below.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            // Обгортаємо збереження в стратегію виконання PostgreSQL, 
            // щоб транзакція могла безпечно повторюватись при збої з'єднання.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                // The transaction is opened inside the strategy delegate, so a retry starts over
                // with a new transaction and repeats every step.
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // 1. Перевірка унікальності номера документу в межах підприємства та типу (порушуємо фільтр архіву для коректного пошуку)
                    if (doc.Id == 0 && !string.IsNullOrWhiteSpace(doc.DocNumber))
                    {
                        var exists = await db.PrimaryDocuments
                            .IgnoreQueryFilters()
                            .AnyAsync(d => d.CompanyId == doc.CompanyId
                                        && d.DocType == doc.DocType
                                        && d.DocNumber == doc.DocNumber);
                        // The exception goes to the general catch below, which rolls back and
                        // rethrows it unchanged, so the caller sees this message.
                        if (exists)
                        {
                            throw new InvalidOperationException($"Документ «{doc.DocType}» з номером «{doc.DocNumber}» вже існує в системі. Вкажіть інший номер або згенеруйте його автоматично.");
                        }
                    }

                    // 2. Оновлення знімків реквізитів
                    var company = await db.Companies
                        .Include(c => c.Person)
                        .AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == doc.CompanyId);
                        
                    // Company requisites are copied into the document on every save; if the
                    // company row is missing, the previous snapshot values stay.
                    if (company != null)
                    {
                        doc.SnapshotCompanyName = company.FullLegalName;
                        doc.SnapshotCompanyTaxId = company.TaxId;
                        doc.SnapshotCompanyAddress = company.DisplayAddress;
                    }

                    // Counterparty snapshots are refreshed only for a positive counterparty id.
                    if (doc.CounterpartyId > 0)
                    {
                        var counterparty = await db.Counterparties
                            .Include(c => c.Person)
                            .AsNoTracking()
                            .FirstOrDefaultAsync(c => c.Id == doc.CounterpartyId);
                            
                        if (counterparty != null)
                        {
                            // The name is overwritten unless the counterparty is the one-off buyer
                            // "Разовий покупець" and the document already holds a different,
                            // custom name. This lets a name typed for a one-off buyer survive
                            // later saves.
                            if (!string.Equals(counterparty.Name, "Разовий покупець", StringComparison.OrdinalIgnoreCase) ||
                                string.IsNullOrWhiteSpace(doc.SnapshotCounterpartyName) ||
                                string.Equals(doc.SnapshotCounterpartyName, "Разовий покупець", StringComparison.OrdinalIgnoreCase))
                            {
                                // For a Fop counterparty, the snapshot name is the prefix followed
                                // by the person's upper-cased last, first and patronymic names;
                                // without a Person it uses the upper-cased counterparty name.
                                // Other types keep Name as is.
                                string mappedName = counterparty.Type == CounterpartyType.Fop
                                    ? $"ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ {(counterparty.Person != null ? $"{counterparty.Person.LastName} {counterparty.Person.FirstName} {counterparty.Person.Patronymic}".Trim().ToUpper() : counterparty.Name.ToUpper())}"
                                    : counterparty.Name;
                                doc.SnapshotCounterpartyName = mappedName;
                            }
                            // Tax id and address are refreshed even when the name is kept.
                            doc.SnapshotCounterpartyTaxId = counterparty.TaxId;
                            doc.SnapshotCounterpartyAddress = counterparty.DisplayAddress;
                        }
                    }

                    // The IBAN and bank name are refreshed only when a positive bank account id is
                    // set and that account exists.
                    if (doc.BankAccountId.HasValue && doc.BankAccountId.Value > 0)
                    {
                        var account = await db.BankAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == doc.BankAccountId);
                        if (account != null)
                        {
                            doc.SnapshotAccountIban = account.Iban;
                            doc.SnapshotAccountBankName = account.BankName;
                        }
                    }

                    // Holds the entity tracked by this context; its Id is used by the stock and
                    // payment steps after the first SaveChanges.
                    PrimaryDocument savedDoc;

                    // 3. Збереження або оновлення
                    if (doc.Id == 0)
                    {
                        // Якщо номер порожній — генеруємо автоматично
                        if (string.IsNullOrWhiteSpace(doc.DocNumber))
                        {
                            // Uses this transaction's context. A number taken concurrently by
                            // another save surfaces as a unique violation, which is handled by the
                            // 23505 catch below.
                            doc.DocNumber = await GenerateNextDocNumberInternalAsync(db, doc.CompanyId, doc.DocType);
                        }

                        // Navigation properties are cleared so that Add inserts only the document
                        // and its items, not the loaded company, counterparty, account or parent
                        // graphs.
                        doc.Company = null;
                        doc.Counterparty = null;
                        doc.BankAccount = null;
                        doc.ParentDocument = null;
                        foreach (var item in doc.Items)
                        {
                            // Forces every item to be inserted as a new row, even if the caller's
                            // objects carried ids.
                            item.Id = 0;
                            item.Nomenclature = null;
                        }
                        // The caller's own object is tracked and receives its generated Id after
                        // SaveChanges.
                        db.PrimaryDocuments.Add(doc);
                        savedDoc = doc;
                    }
                    else
                    {
                        // Завантажуємо відстежуваний примірник документу з БД
                        var existing = await db.PrimaryDocuments
                            .IgnoreQueryFilters()
                            .Include(d => d.Items)
                            .FirstOrDefaultAsync(d => d.Id == doc.Id);

                        // Raised if the document was removed after the caller loaded it.
                        if (existing == null)
                            throw new InvalidOperationException($"Документ з ID {doc.Id} не знайдено для редагування.");

                        // Оновлюємо скалярні поля головного документа
                        db.Entry(existing).CurrentValues.SetValues(doc);

                        // Видаляємо рядки, які було видалено з таблиці
                        foreach (var existingItem in existing.Items.ToList())
                        {
                            // A stored row is deleted when no incoming item has the same non-zero
                            // Id; incoming items with Id 0 never match a stored row.
                            if (!doc.Items.Any(i => i.Id == existingItem.Id && i.Id != 0))
                            {
                                db.PrimaryDocumentItems.Remove(existingItem);
                            }
                        }

                        // Оновлюємо існуючі та додаємо нові рядки
                        foreach (var item in doc.Items)
                        {
                            // Items with a non-zero Id that matches a stored row are updated in
                            // place; everything else is added as new.
                            var existingItem = existing.Items.FirstOrDefault(i => i.Id == item.Id && i.Id != 0);
                            if (existingItem != null)
                            {
                                db.Entry(existingItem).CurrentValues.SetValues(item);
                            }
                            else
                            {
                                // Unmatched items, including ones with stale ids, are inserted as
                                // new rows under this document.
                                item.Id = 0;
                                item.PrimaryDocumentId = existing.Id;
                                item.Nomenclature = null; // Навігаційна властивість має бути порожньою, 
                                                          // щоб EF Core не намагався додати пов'язану номенклатуру повторно
                                existing.Items.Add(item);
                            }
                        }
                        // From here on the tracked copy, not the caller's object, is used for the
                        // rest of the save.
                        savedDoc = existing;
                    }

                    // This first save assigns the Id of a new document, which the stock movements
                    // and the payment query below need.
                    await db.SaveChangesAsync();

                    // Синхронізуємо складський рух при збереженні (якщо docType = "Прибуткова накладна" або "Видаткова накладна"
                    // і документ не архівовано)
                    await SyncStockMovementsForDocumentAsync(db, savedDoc);

                    // Перераховуємо статус оплати (на випадок зміни суми документу)
                    await RecalculatePaymentStatusAsync(savedDoc.Id, db);
                    // Saves the status change from RecalculatePaymentStatusAsync; because a
                    // context was passed in, that method does not save on its own.
                    await db.SaveChangesAsync();

                    // Every write of this save becomes visible only at commit; any exception
                    // before this point undoes all of them.
                    await transaction.CommitAsync();

                    // Notification is sent only after a successful commit, so listeners reload
                    // committed data.
                    if (_notifier != null) await _notifier.NotifyDataChangedAsync("Documents");
                    if (_presence != null) _presence.BroadcastDataChangedAsync("Documents");
                }
                catch (DbUpdateException dbEx) when (
                    (dbEx.InnerException as Npgsql.PostgresException)?.SqlState == "23505")
                {
                    // 23505 is PostgreSQL's unique-violation code; the raw database error is
                    // replaced with a message naming the conflicting number.
                    await transaction.RollbackAsync();
                    throw new InvalidOperationException($"Документ з номером «{doc.DocNumber}» вже існує в системі.");
                }
                catch
                {
                    // Any other failure is rolled back and rethrown as is.
                    await transaction.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Синхронізувати складські рухи для прибуткових/видаткових накладних.
        /// </summary>
        private static async Task SyncStockMovementsForDocumentAsync(AppDbContext db, PrimaryDocument doc)
        {
            // Only goods receipt and goods issue notes produce stock movements; for other types
            // the method still removes old movements.
            bool isRelevantDocType = doc.DocType == "Прибуткова накладна" || doc.DocType == "Видаткова накладна";

            // 1. Видаляємо всі старі рухи, прив'язані до цього документа
            var existingMovements = await db.StockMovements
                .Where(sm => sm.PrimaryDocumentId == doc.Id)
                .ToListAsync();

            // Old movements of this document are always deleted and saved first. The whole set is
            // then rebuilt, and the average-cost query below no longer sees this document's
            // previous rows.
            if (existingMovements.Any())
            {
                db.StockMovements.RemoveRange(existingMovements);
                await db.SaveChangesAsync();
            }

            // Якщо тип не складський або документ в архіві — далі не йдемо
            if (!isRelevantDocType || doc.IsArchived)
            {
                // Archived documents, and documents of other types, end up with no movements at
                // all.
                return;
            }

            // 2. Отримуємо головний склад для компанії (або перший доступний)
            var warehouse = await db.Warehouses
                .FirstOrDefaultAsync(w => w.CompanyId == doc.CompanyId && w.IsDefault);
            
            // With no default warehouse, any warehouse of the company is taken; which one is not
            // defined, because the query has no ordering.
            if (warehouse == null)
            {
                warehouse = await db.Warehouses
                    .FirstOrDefaultAsync(w => w.CompanyId == doc.CompanyId);
            }

            // Якщо склад зовсім відсутній, автоматично створюємо "Головний склад"
            if (warehouse == null)
            {
                // Created only when the company has no warehouse at all, and saved right away so
                // its Id can be used on the movements.
                warehouse = new Warehouse
                {
                    CompanyId = doc.CompanyId,
                    Name = "Головний склад",
                    IsDefault = true,
                    CreatedAt = DateTime.UtcNow
                };
                db.Warehouses.Add(warehouse);
                await db.SaveChangesAsync();
            }

            // 3. Створюємо нові складські рухи для кожного рядка документа
            var mType = doc.DocType == "Прибуткова накладна" ? StockMovementType.GoodsReceipt : StockMovementType.GoodsIssue;
            // Receipts add stock and issues subtract it, so both quantity and total cost carry
            // this sign.
            decimal sign = doc.DocType == "Прибуткова накладна" ? 1.0m : -1.0m;

            // Items without a positive nomenclature id, such as services, produce no movement.
            foreach (var item in doc.Items)
            {
                // Списуємо лише товари з номенклатури (ігноруємо загальні послуги без прив'язки)
                if (item.NomenclatureId.HasValue && item.NomenclatureId.Value > 0)
                {
                    // The default unit cost is the discounted line price per unit: a LineTotal of
                    // 90 for 4 units gives 22.50. A quantity of zero or less falls back to the
                    // item price.
                    decimal unitCost = item.Quantity > 0 
                        ? Math.Round(item.LineTotal / item.Quantity, 2, MidpointRounding.AwayFromZero) 
                        : item.Price;

                    // For issues, the sale price is replaced by a cost taken from earlier stock
                    // movements.
                    if (mType == StockMovementType.GoodsIssue)
                    {
                        // Для видаткової накладної отримуємо середньозважену собівартість з усіх попередніх рухів цього товару
                        var aggregation = await db.StockMovements
                            .Where(sm => sm.WarehouseId == warehouse.Id && sm.NomenclatureId == item.NomenclatureId.Value)
                            .GroupBy(sm => sm.NomenclatureId)
                            .Select(g => new { 
                                Qty = g.Sum(x => x.Quantity), 
                                Total = g.Sum(x => x.TotalCost) 
                            })
                            .FirstOrDefaultAsync();

                        // The average is used only when both the remaining quantity and the
                        // remaining value are positive; otherwise the fallback applies.
                        if (aggregation != null && aggregation.Qty > 0 && aggregation.Total > 0)
                        {
                            unitCost = Math.Round(aggregation.Total / aggregation.Qty, 2, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            // Fallback до базової вхідної ціни в номенклатурі
                            var nomenclature = await db.Nomenclatures
                                .AsNoTracking()
                                .FirstOrDefaultAsync(n => n.Id == item.NomenclatureId.Value);

                            // Falls back to the nomenclature's BasePrice when it is positive, or
                            // else to the item's own price.
                            unitCost = (nomenclature != null && nomenclature.BasePrice > 0) 
                                ? nomenclature.BasePrice 
                                : item.Price;
                        }
                    }

                    // The total cost is rounded first and then signed: 2.5 units at 10.01 give
                    // 25.025 → 25.03, stored as −25.03 for an issue. The movement date is the
                    // document date.
                    db.StockMovements.Add(new StockMovement
                    {
                        CompanyId = doc.CompanyId,
                        WarehouseId = warehouse.Id,
                        NomenclatureId = item.NomenclatureId.Value,
                        PrimaryDocumentId = doc.Id,
                        MovementDate = doc.DocDate,
                        MovementType = mType,
                        Quantity = item.Quantity * sign,
                        UnitCost = unitCost,
                        TotalCost = Math.Round(item.Quantity * unitCost, 2, MidpointRounding.AwayFromZero) * sign,
                        Comment = $"Автоматично з {doc.DocType.ToLower()} № {doc.DocNumber}"
                    });
                }
            }

            // Saves all new movements together; the caller commits them with the rest of the
            // transaction.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Відправити документ в архів, скасувавши його складські рухи та від'єднавши платежі.
        /// </summary>
        public async Task ArchiveAsync(int docId)
        {
            // Archiving does not change the document's status or amounts; it marks the document
            // and removes its stock and payment links.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // Filters are ignored so the row is found even if it is already archived. A
                    // missing Id leads to an empty commit, but the notification is still sent.
                    var doc = await db.PrimaryDocuments
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(d => d.Id == docId);

                    if (doc != null)
                    {
                        doc.IsArchived = true;
                        // Recorded in UTC, unlike DocDate, which stores only a calendar day.
                        doc.ArchivedAt = DateTime.UtcNow;
                        
                        // Видаляємо складські рухи для цього документа
                        var movements = await db.StockMovements
                            .Where(sm => sm.PrimaryDocumentId == doc.Id)
                            .ToListAsync();
                            
                        if (movements.Any())
                        {
                            // Removing the movements takes the document's quantities out of stock
                            // and out of later average-cost calculations.
                            db.StockMovements.RemoveRange(movements);
                        }

                        // Від'єднуємо платежі (банківські транзакції)
                        var transactions = await db.BankTransactions
                            .Where(t => t.PrimaryDocumentId == doc.Id)
                            .ToListAsync();

                        foreach (var t in transactions)
                        {
                            // Transactions are kept but no longer point at the document, so they
                            // stop counting toward its payment status.
                            t.PrimaryDocumentId = null;
                        }

                        // One save writes the archive flag, the removed movements and the unlinked
                        // transactions together.
                        await db.SaveChangesAsync();
                    }
                    
                    await transaction.CommitAsync();

                    if (_notifier != null) await _notifier.NotifyDataChangedAsync("Documents");
                    if (_presence != null) _presence.BroadcastDataChangedAsync("Documents");
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Відновити документ з архіву, перепроведення його залишки/платежі.
        /// </summary>
        public async Task RestoreAsync(int docId)
        {
            // Reverses archiving: clears the flag, rebuilds stock movements and reevaluates the
            // payment status.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // Items are loaded because the stock rebuild creates one movement per item.
                    var doc = await db.PrimaryDocuments
                        .IgnoreQueryFilters()
                        .Include(d => d.Items)
                        .FirstOrDefaultAsync(d => d.Id == docId);

                    if (doc != null)
                    {
                        doc.IsArchived = false;
                        doc.ArchivedAt = null;
                        // The flag is saved before the rebuild, inside the same transaction.
                        await db.SaveChangesAsync();

                        // Перепроводимо складські рухи для накладних
                        await SyncStockMovementsForDocumentAsync(db, doc);

                        // Перераховуємо статус оплати за відновленими транзакціями
                        await RecalculatePaymentStatusAsync(doc.Id, db);
                        // Persists any status change. Archiving unlinked all transactions, so
                        // unless some were linked again the status stays as it was.
                        await db.SaveChangesAsync();
                    }
                    
                    await transaction.CommitAsync();

                    if (_notifier != null) await _notifier.NotifyDataChangedAsync("Documents");
                    if (_presence != null) _presence.BroadcastDataChangedAsync("Documents");
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Повністю видаляє документ без можливості відновлення.
        /// </summary>
        public async Task HardDeleteAsync(int docId)
        {
            // Removes the document permanently after detaching everything that references it, all
            // within one transaction.
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // Filters are ignored so archived documents can be deleted too; a missing Id
                    // only commits an empty transaction.
                    var existing = await db.PrimaryDocuments
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(d => d.Id == docId);

                    if (existing != null)
                    {
                        // Від'єднуємо дочірні документи та транзакції, щоб уникнути порушення посилальної цілісності
                        var children = await db.PrimaryDocuments
                            .IgnoreQueryFilters()
                            .Where(d => d.ParentDocumentId == docId)
                            .ToListAsync();
                        
                        // Child documents lose their parent link instead of being deleted.
                        foreach (var c in children)
                        {
                            c.ParentDocumentId = null;
                        }

                        var transactions = await db.BankTransactions
                            .IgnoreQueryFilters()
                            .Where(t => t.PrimaryDocumentId == docId)
                            .ToListAsync();
                        
                        // Linked transactions are unlinked; those without a positive cash-flow
                        // category also go back to the New status.
                        foreach (var t in transactions)
                        {
                            t.PrimaryDocumentId = null;
                            if (!t.CashFlowCategoryId.HasValue || t.CashFlowCategoryId.Value <= 0)
                            {
                                t.Status = BankTransactionStatus.New;
                            }
                        }

                        // Видаляємо складські рухи
                        var movements = await db.StockMovements
                            .Where(sm => sm.PrimaryDocumentId == docId)
                            .ToListAsync();
                            
                        // Stock movements are deleted, so the document's quantities leave the
                        // stock balances.
                        if (movements.Any())
                        {
                            db.StockMovements.RemoveRange(movements);
                        }

                        db.PrimaryDocuments.Remove(existing);
                        // A single save applies the unlinking, the movement removal and the
                        // document removal together.
                        await db.SaveChangesAsync();
                    }
                    
                    await transaction.CommitAsync();

                    if (_notifier != null) await _notifier.NotifyDataChangedAsync("Documents");
                    if (_presence != null) _presence.BroadcastDataChangedAsync("Documents");
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Перераховує статус оплати для документу на основі прив'язаних та не видалених банківських транзакцій.
        /// </summary>
        public async Task RecalculatePaymentStatusAsync(int primaryDocumentId, AppDbContext? context = null)
        {
            // Ownership rule: with a passed-in context, the caller saves and disposes it; without
            // one, this method creates, saves and disposes its own.
            bool isLocalContext = context == null;
            var db = context ?? await _dbFactory.CreateDbContextAsync();

            try
            {
                // Filters are ignored so archived documents can also be reevaluated; an unknown Id
                // changes nothing.
                var doc = await db.PrimaryDocuments
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(d => d.Id == primaryDocumentId);

                if (doc != null)
                {
                    // Only transactions not flagged IsDeleted count; this query also keeps any
                    // global query filters.
                    var activeTransactions = await db.BankTransactions
                        .Where(t => t.PrimaryDocumentId == primaryDocumentId && !t.IsDeleted)
                        .ToListAsync();

                    // With no counting transactions, the current status is left unchanged and not
                    // reset.
                    if (activeTransactions.Any())
                    {
                        // Amounts are summed as stored, so negative amounts reduce the paid sum.
                        decimal paid = activeTransactions.Sum(t => t.Amount);
                        
                        // Paid requires a positive total. With a total of 1200, payments of 500 +
                        // 700 give Paid, while 500 alone gives PartiallyPaid; a total of 0 with a
                        // 100 payment also gives PartiallyPaid.
                        if (paid >= doc.TotalAmount && doc.TotalAmount > 0)
                        {
                            doc.Status = PrimaryDocStatus.Paid;
                        }
                        else if (paid > 0)
                        {
                            doc.Status = PrimaryDocStatus.PartiallyPaid;
                        }
                        else
                        {
                            // A non-positive sum, such as a payment and a refund that cancel out,
                            // returns the document to Formed.
                            doc.Status = PrimaryDocStatus.Formed;
                        }
                    }

                    if (isLocalContext)
                    {
                        // Saves only when this method owns the context; with a shared context the
                        // caller's SaveChangesAsync writes the change.
                        await db.SaveChangesAsync();
                    }
                }
            }
            finally
            {
                if (isLocalContext)
                {
                    // Disposed in finally so an owned context is released even when a query
                    // throws; a borrowed context is never disposed here.
                    await db.DisposeAsync();
                }
            }
        }
    }
}

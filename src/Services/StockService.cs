/*
 * Builds stock balances and histories for a company from stock movement rows, and posts stock
 * corrections. GetStockBalancesAsync sums movements per nomenclature and joins product metadata.
 * GetInventoryDraftAsync uses those balances to prefill an audit sheet. SaveInventoryAuditAsync
 * turns an edited sheet into a posted inventory act plus signed correcting movements, all in one
 * transaction. CreateManualAdjustmentAsync writes a single movement with no document. Each method
 * opens its own short-lived context from the factory, so no tracked state is shared between calls.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

/// <summary>
/// Спеціалізований сервіс для перерахунку ЗАЛИШКІВ ТОВАРІВ (Ledger) на складах.
/// </summary>
public class StockService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so the service holds no
    /// context between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public StockService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Обчислює поточні залишки товарів (кількість та середня собівартість).
    /// </summary>
    public async Task<List<StockBalanceDto>> GetStockBalancesAsync(int companyId, int? warehouseId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var query = db.StockMovements.AsNoTracking().Where(sm => sm.CompanyId == companyId);
        // A null, zero or negative warehouse id means no warehouse filter, and movements from all
        // warehouses of the company are summed together.
        if (warehouseId.HasValue && warehouseId.Value > 0)
            query = query.Where(sm => sm.WarehouseId == warehouseId.Value);

        // The balance is the sum of signed movement quantities and costs per nomenclature,
        // computed in the database. For example, +10 and −4 give 6.
        var movements = await query
            .GroupBy(sm => sm.NomenclatureId)
            .Select(g => new
            {
                NomenclatureId = g.Key,
                CurrentQuantity = g.Sum(x => x.Quantity),
                TotalCost = g.Sum(x => x.TotalCost)
            })
            .ToListAsync();

        // With no movements, the method returns before running the metadata lookup.
        if (!movements.Any())
            return new List<StockBalanceDto>();

        var nomenclatureIds = movements.Select(m => m.NomenclatureId).ToList();
        // Metadata is loaded only for nomenclatures that have movements. Ids are unique because
        // they come from GroupBy, so ToDictionaryAsync cannot hit a duplicate key.
        var products = await db.Nomenclatures.AsNoTracking()
            .Where(n => nomenclatureIds.Contains(n.Id))
            .ToDictionaryAsync(n => n.Id);

        var result = new List<StockBalanceDto>();

        foreach (var item in movements)
        {
            decimal qty  = item.CurrentQuantity;
            decimal cost = item.TotalCost;

            // Якщо залишку немає, обнуляємо і вартість.
            if (qty <= 0 && cost != 0)
            {
                // A balance of 0 with cost 15.20, or −3 with cost −30, is reported with cost 0. A
                // positive quantity keeps its summed cost.
                cost = 0;
            }

            // An archived product is skipped only at exactly zero. An archived product with a
            // negative balance is still listed.
            if (products.TryGetValue(item.NomenclatureId, out var product))
            {
                // Архівний товар без залишку не показуємо
                if (product.IsArchived && qty == 0)
                    continue;

                result.Add(new StockBalanceDto
                {
                    NomenclatureId = item.NomenclatureId,
                    Name = product.Name,
                    ClassifierCode = product.ClassifierCode,
                    Unit = product.Unit,
                    CurrentQuantity = qty,
                    TotalCost = cost
                });
            }
            else
            {
                // БД втратила метадані товару (видалено постійно)
                result.Add(new StockBalanceDto
                {
                    NomenclatureId = item.NomenclatureId,
                    Name = $"Товар #{item.NomenclatureId}",
                    ClassifierCode = "—",
                    Unit = "шт",
                    CurrentQuantity = qty,
                    TotalCost = cost
                });
            }
        }

        // Sorting by Name places placeholder rows for missing products among the real names
        // alphabetically.
        return result.OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Ледгер-рухи (історія) вибраного товару із зв'язком до документів.
    /// </summary>
    public async Task<List<StockMovement>> GetStockHistoryAsync(int companyId, int nomenclatureId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Include loads the linked primary document for each movement. Movements made by manual
        // adjustment have no document. Ties on date are ordered by Id descending, so the newest
        // row comes first within a day.
        return await db.StockMovements
            .AsNoTracking()
            .Include(sm => sm.PrimaryDocument)
            .Where(sm => sm.CompanyId == companyId && sm.NomenclatureId == nomenclatureId)
            .OrderByDescending(sm => sm.MovementDate)
            .ThenByDescending(sm => sm.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Формує чернетку інвентаризації складу: повний перелік товарів складу з поточними залишками.
    /// </summary>
    public async Task<List<InventoryAuditItemDto>> GetInventoryDraftAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Only active, non-service items of the company appear. Archived goods and services never
        // get an audit line, even if they have balances.
        var allNomenclature = await db.Nomenclatures
            .AsNoTracking()
            // Обмежуємо виведення: відображаємо лише справжні ТМЦ для коректного аудиту складу
            .Where(n => n.CompanyId == companyId && !n.IsArchived && n.Type != NomenclatureType.Service)
            .OrderBy(n => n.Name)
            .ToListAsync();

        // Підтягуємо залишки, сформовані ледгером
        var balances = (await GetStockBalancesAsync(companyId))
            .ToDictionary(b => b.NomenclatureId);

        // No warehouse id is passed above, so the book quantity is the total across all
        // warehouses.
        var draft = new List<InventoryAuditItemDto>();

        foreach (var nom in allNomenclature)
        {
            // Items with no movements start at zero quantity and zero cost.
            decimal bookQty = 0;
            decimal avgCost = 0;

            if (balances.TryGetValue(nom.Id, out var b))
            {
                bookQty = b.CurrentQuantity;
                avgCost = b.AverageUnitCost;
            }

            // ActualQuantity starts equal to the book quantity, and the user edits it.
            draft.Add(new InventoryAuditItemDto
            {
                NomenclatureId = nom.Id,
                Name = nom.Name,
                ClassifierCode = nom.ClassifierCode,
                Unit = nom.Unit,
                BookQuantity = bookQty,
                ActualQuantity = bookQty, // Автоматично за замовчуванням
                UnitCost = avgCost > 0 ? avgCost : nom.BasePrice
            });
        }

        return draft;
    }

    /// <summary>
    /// Зберігає документ інвентаризації та проводить корегуючі рухи.
    /// </summary>
    public async Task<int> SaveInventoryAuditAsync(int companyId, DateTime auditDate, List<InventoryAuditItemDto> items, string? comment)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The execution strategy wraps the whole transaction so that a retrying strategy can
        // re-run every step as one unit. EF Core requires this when a user-started transaction is
        // used with such a strategy.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await db.Database.BeginTransactionAsync();
            try
            {
                // 1. Реквізити компанії та нумерація
                var company = await db.Companies.FindAsync(companyId);
                var prefix = company?.DocumentPrefix ?? "ДОК";
                // The time of day is dropped, and the midnight is labelled UTC without any shift
                // of clock time.
                var utcDate = DateTime.SpecifyKind(auditDate.Date, DateTimeKind.Utc);
                var yearCount = await db.PrimaryDocuments
                    .CountAsync(d => d.CompanyId == companyId && d.DocType == "Акт інвентаризації" && d.DocDate.Year == utcDate.Year);
                // The number is one past this year's count of acts, padded to four digits. For
                // example, with 3 acts it ends in -0004. If that number is taken, the loop below
                // tries -0005, and so on.
                var docNumber = $"{prefix}-ІНВ-{(yearCount + 1):D4}";
                // Numbers are unique across years, so one already issued in an earlier year is skipped.
                while (await db.PrimaryDocuments.IgnoreQueryFilters().AnyAsync(d => d.CompanyId == companyId && d.DocType == "Акт інвентаризації" && d.DocNumber == docNumber))
                    docNumber = $"{prefix}-ІНВ-{(++yearCount + 1):D4}";

                // 2. Головний склад
                var warehouse = await db.Warehouses
                    .FirstOrDefaultAsync(w => w.CompanyId == companyId && w.IsDefault);
                // A missing default warehouse is created and saved right away, so its generated Id
                // is available for the movements.
                if (warehouse == null)
                {
                    warehouse = new Warehouse
                    {
                        CompanyId = companyId,
                        Name      = "Головний склад",
                        IsDefault = true,
                        CreatedAt = DateTime.UtcNow
                    };
                    db.Warehouses.Add(warehouse);
                    await db.SaveChangesAsync();
                }

                // 3. Внутрішній контрагент
                var compTaxId = company?.TaxId?.Trim() ?? string.Empty;
                var internalName = company?.Name ?? "Внутрішній підрозділ";
                // This lookup is not limited by company. It matches any non-archived Internal
                // counterparty, or one whose TaxId equals the company's. The empty-string guard
                // keeps a blank tax id from matching.
                var internalCp = await db.Counterparties
                    .FirstOrDefaultAsync(c => !c.IsArchived && (c.Role == CounterpartyRole.Internal || (!string.IsNullOrEmpty(compTaxId) && c.TaxId == compTaxId)));
                if (internalCp == null)
                {
                    internalCp = new Counterparty
                    {
                        Name    = internalName + " (Власний склад)",
                        TaxId   = compTaxId,
                        Type    = CounterpartyType.LegalEntity,
                        Role    = CounterpartyRole.Internal
                    };
                    db.Counterparties.Add(internalCp);
                    // The counterparty is saved here so that its Id exists before the document
                    // references it.
                    await db.SaveChangesAsync();
                }

                // 4. Документ первинного обліку (Акт інвентаризації)
                var inventoryDoc = new PrimaryDocument
                {
                    CompanyId       = companyId,
                    CounterpartyId  = internalCp.Id,
                    DocType         = "Акт інвентаризації",
                    Direction       = PrimaryDocDirection.Internal,
                    Status          = PrimaryDocStatus.Posted,
                    DocNumber       = docNumber,
                    DocDate         = utcDate,
                    Notes           = string.IsNullOrWhiteSpace(comment) ? "Інвентаризація складу (Переоблік)" : comment.Trim(),
                    Items = items.Select(i => new PrimaryDocumentItem
                    {
                        NomenclatureId  = i.NomenclatureId,
                        Name            = i.Name,
                        ClassifierCode  = i.ClassifierCode,
                        Unit            = i.Unit,
                        Quantity        = i.ActualQuantity,
                        Price           = i.UnitCost,
                        LineTotal       = Math.Round(i.ActualQuantity * i.UnitCost, 2, MidpointRounding.AwayFromZero)
                    }).ToList()
                };
                // The totals are sums of already-rounded lines, so they match the printed lines.
                inventoryDoc.SubTotal   = inventoryDoc.Items.Sum(x => x.LineTotal);
                inventoryDoc.TotalAmount = inventoryDoc.SubTotal;

                db.PrimaryDocuments.Add(inventoryDoc);
                // The act is saved before the movements so that inventoryDoc.Id holds a real value
                // for PrimaryDocumentId.
                await db.SaveChangesAsync();

                // 5. Ledger movements (корегуючі рухи по ledger-історії)
                var diffItems = items.Where(i => i.Difference != 0).ToList();
                // All corrections post to the default warehouse. Each correction carries the
                // difference as a signed quantity.
                foreach (var diff in diffItems)
                {
                    var mType = diff.Difference > 0 ? StockMovementType.Surplus : StockMovementType.WriteOff;

                    db.StockMovements.Add(new StockMovement
                    {
                        CompanyId      = companyId,
                        WarehouseId    = warehouse.Id,
                        NomenclatureId = diff.NomenclatureId,
                        PrimaryDocumentId = inventoryDoc.Id,
                        MovementDate    = utcDate,
                        MovementType    = mType,
                        Quantity        = diff.Difference, // Має знак (+ або -)
                        UnitCost        = diff.UnitCost,
                        TotalCost       = Math.Abs(diff.DifferenceSum) * (diff.Difference > 0 ? 1 : -1),
                        Comment         = $"Переоблік за Актом № {docNumber}"
                    });
                }

                // If nothing differs, no second save is made, and the act stands alone.
                if (diffItems.Any())
                    await db.SaveChangesAsync();

                await transaction.CommitAsync();
                return inventoryDoc.Id;
            }
            catch (DbUpdateException dbEx)
            {
                // A database failure rolls back the act and any new warehouse or counterparty
                // together. The innermost provider message is surfaced in the thrown error.
                await transaction.RollbackAsync();
                var innerMessage = dbEx.InnerException?.Message ?? dbEx.Message;
                throw new InvalidOperationException("Помилка збереження в БД: " + innerMessage, dbEx);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                throw new InvalidOperationException("Помилка проведення інвентаризації: " + ex.Message, ex);
            }
        });
    }

    /// <summary>
    /// Ручне списання або приходування товарів без первинного документа.
    /// </summary>
    public async Task CreateManualAdjustmentAsync(int companyId, int nomenclatureId, decimal quantityAdjust, decimal unitCost, StockMovementType type, DateTime movementDate, string? comment)
    {
        // A zero adjustment returns before any database work, so no warehouse is created.
        if (quantityAdjust == 0) return;

        await using var db = await _dbFactory.CreateDbContextAsync();

        var warehouse = await db.Warehouses
            .FirstOrDefaultAsync(w => w.CompanyId == companyId && w.IsDefault);
        // There is no transaction here, so a newly created warehouse stays saved even if the
        // movement save below fails.
        if (warehouse == null)
        {
            warehouse = new Warehouse
            {
                CompanyId = companyId,
                Name      = "Головний склад",
                IsDefault = true,
                CreatedAt = DateTime.UtcNow
            };
            db.Warehouses.Add(warehouse);
            await db.SaveChangesAsync();
        }

        var utcDate = DateTime.SpecifyKind(movementDate.Date, DateTimeKind.Utc);
        // The sign comes from the type alone. WriteOff is always negative and every other type is
        // positive, whatever sign the caller passed. For example, 5 with WriteOff gives −5.
        var quantity = type == StockMovementType.WriteOff ? -Math.Abs(quantityAdjust) : Math.Abs(quantityAdjust);

        var sm = new StockMovement
        {
            CompanyId      = companyId,
            WarehouseId    = warehouse.Id,
            NomenclatureId = nomenclatureId,
            MovementType   = type,
            MovementDate   = utcDate,
            Quantity       = quantity,
            UnitCost       = unitCost,
            TotalCost      = Math.Round(quantity * unitCost, 2, MidpointRounding.AwayFromZero),
            Comment        = comment
        };

        db.StockMovements.Add(sm);
        await db.SaveChangesAsync();
    }
}

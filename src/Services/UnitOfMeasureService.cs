/*
 * Reads and maintains the units-of-measure table through Entity Framework Core. Each public method
 * opens its own short-lived context from the factory and disposes it before returning. Listing
 * units also acts as the setup step: GetAllAsync fills an empty table with a fixed default set,
 * and on a non-empty table it moves the "шт" unit back to the first sort position. Lookups return
 * untracked entities, so a caller's edits reach the database only through SaveAsync,
 * ToggleActiveAsync or DeleteAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services;

public class UnitOfMeasureService
{
    /// <summary>
    /// A factory rather than one context, so every call gets a fresh context and no tracked
    /// entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public UnitOfMeasureService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    // 1) ОТРИМАТИ ВСІ ОДИНИЦІ ВИМІРУ (З ПОЧАТКОВИМ ЗАПОВНЕННЯМ ТИПОВИМИ)
    public async Task<List<UnitOfMeasure>> GetAllAsync(bool activeOnly = false)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Якщо база даних повністю порожня з перших кроків, ініціалізуємо її типовими одиницями за замовчуванням
        await EnsureDefaultUnitsSeededAsync(db);

        // Seeding runs on this same context before the query, so units inserted on the first call
        // against an empty table are already in the returned list.
        var query = db.UnitsOfMeasure.AsNoTracking();
        if (activeOnly)
        {
            query = query.Where(u => u.IsActive);
        }

        // Sorted by SortOrder with Name breaking ties, so two units both at SortOrder 3 come back
        // alphabetically.
        return await query.OrderBy(u => u.SortOrder).ThenBy(u => u.Name).ToListAsync();
    }

    // 2) ОТРИМАТИ ОДИН ЮНІТ ЗА ID
    public async Task<UnitOfMeasure?> GetByIdAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns null when no row has this id; unlike GetAllAsync it never seeds the table.
        return await db.UnitsOfMeasure.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
    }

    // 3) ЗБЕРЕГТИ АБО ОНОВИТИ ЮНІТ
    public async Task SaveAsync(UnitOfMeasure unit)
    {
        // A null unit is ignored silently rather than reported.
        if (unit == null) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Id 0 is taken as a new unit and inserted. Any other id is sent as an update of the row
        // with that key, with every property marked modified so all stored columns take the
        // caller's values.
        if (unit.Id == 0)
        {
            db.UnitsOfMeasure.Add(unit);
        }
        else
        {
            db.UnitsOfMeasure.Update(unit);
        }

        await db.SaveChangesAsync();
    }

    // 4) УВІМКНУТИ / ВИМКНУТИ АКТИВНІСТЬ ЮНІТА
    public async Task ToggleActiveAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // FindAsync returns a tracked entity, so flipping the flag and saving writes just that
        // change; an unknown id does nothing.
        var unit = await db.UnitsOfMeasure.FindAsync(id);
        if (unit != null)
        {
            unit.IsActive = !unit.IsActive;
            await db.SaveChangesAsync();
        }
    }

    // 5) ФІЗИЧНЕ ВИДАЛЕННЯ ЮНІТА
    public async Task DeleteAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Removes the row itself instead of deactivating it; an unknown id is a no-op.
        var unit = await db.UnitsOfMeasure.FindAsync(id);
        if (unit != null)
        {
            db.UnitsOfMeasure.Remove(unit);
            await db.SaveChangesAsync();
        }
    }

    // --- ПРИВАТНІ ХЕЛПЕРИ ДЛЯ ПІДГОТОВКИ БАЗИ ---
    private static async Task EnsureDefaultUnitsSeededAsync(AppDbContext db)
    {
        // Seeding happens only when the table has no rows at all, so deleting some of the defaults
        // does not bring them back.
        if (!await db.UnitsOfMeasure.AnyAsync())
        {
            // All twelve defaults start active and are numbered 1 to 12, so GetAllAsync returns
            // them in this order.
            var defaultUnits = new List<UnitOfMeasure>
            {
                new UnitOfMeasure { Code = "2009", Symbol = "шт", Name = "Штука", Category = "Кількість", AppliesTo = UnitAppliesTo.All, IsActive = true, SortOrder = 1 },
                new UnitOfMeasure { Code = "2454", Symbol = "послуга", Name = "Послуга", Category = "Послуги", AppliesTo = UnitAppliesTo.Services, IsActive = true, SortOrder = 2 },
                new UnitOfMeasure { Code = "0175", Symbol = "год", Name = "Година", Category = "Час", AppliesTo = UnitAppliesTo.Services, IsActive = true, SortOrder = 3 },
                new UnitOfMeasure { Code = "0171", Symbol = "міс", Name = "Місяць", Category = "Час", AppliesTo = UnitAppliesTo.All, IsActive = true, SortOrder = 4 },
                new UnitOfMeasure { Code = "2750", Symbol = "компл", Name = "Комплект", Category = "Кількість", AppliesTo = UnitAppliesTo.All, IsActive = true, SortOrder = 5 },
                new UnitOfMeasure { Code = "0123", Symbol = "кв. м", Name = "Метр квадратний", Category = "Площа", AppliesTo = UnitAppliesTo.All, IsActive = true, SortOrder = 6 },
                new UnitOfMeasure { Code = "2070", Symbol = "уп", Name = "Упаковка", Category = "Упаковка", AppliesTo = UnitAppliesTo.Goods, IsActive = true, SortOrder = 7 },
                new UnitOfMeasure { Code = "0301", Symbol = "кг", Name = "Кілограм", Category = "Маса", AppliesTo = UnitAppliesTo.Goods, IsActive = true, SortOrder = 8 },
                new UnitOfMeasure { Code = "0305", Symbol = "т", Name = "Тонна", Category = "Маса", AppliesTo = UnitAppliesTo.Goods, IsActive = true, SortOrder = 9 },
                new UnitOfMeasure { Code = "0101", Symbol = "м", Name = "Метр", Category = "Довжина", AppliesTo = UnitAppliesTo.Goods, IsActive = true, SortOrder = 10 },
                new UnitOfMeasure { Code = "0134", Symbol = "куб. м", Name = "Метр кубічний", Category = "Об'єм", AppliesTo = UnitAppliesTo.Goods, IsActive = true, SortOrder = 11 },
                new UnitOfMeasure { Code = "0253", Symbol = "л", Name = "Літр", Category = "Об'єм", AppliesTo = UnitAppliesTo.Goods, IsActive = true, SortOrder = 12 }
            };
            // One SaveChangesAsync inserts the whole set together.
            await db.UnitsOfMeasure.AddRangeAsync(defaultUnits);
            await db.SaveChangesAsync();
        }
        else
        {
            // Міграційна синхронізація: якщо основна одиниця 'шт' має неправильний порядок - виправляємо його.
            var pieceUnit = await db.UnitsOfMeasure.FirstOrDefaultAsync(u => u.Symbol == "шт");
            // Only the first unit with symbol "шт" is examined; if there is none, no reordering
            // happens.
            if (pieceUnit != null)
            {
                if (pieceUnit.SortOrder != 1)
                {
                    // For example, "шт" at 3 and "послуга" at 1 become 1 and 2; a "послуга" at any
                    // value other than 1 is left as it is.
                    pieceUnit.SortOrder = 1;
                    var srv = await db.UnitsOfMeasure.FirstOrDefaultAsync(u => u.Symbol == "послуга");
                    if (srv != null && srv.SortOrder == 1)
                    {
                        srv.SortOrder = 2;
                    }
                    // Saves only when "шт" was out of place, so later calls with a correct order
                    // write nothing.
                    await db.SaveChangesAsync();
                }
            }
        }
    }
}

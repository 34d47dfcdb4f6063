/*
 * Keeps a local table of monthly inflation indexes in step with a remote JSON file keyed by year
 * string, then month string. InitializeAsync merges every year in the file and swallows any
 * failure, while SyncYearFromNbuAsync merges one year and reports a count or an error message.
 * SaveManualIndexAsync stores a user value and marks it manual. Both sync paths skip rows flagged
 * manual, so a manual save shields that month from later remote values. Each method opens and
 * disposes its own context from the factory.
 */
using ElbeDor.Domain;
using System.ComponentModel.DataAnnotations;
using ElbeDor.Data;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;

namespace ElbeDor.Services;

public class InflationSyncService
{
    private readonly HttpClient _http;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    // URL джерела індексів інфляції
    private const string DataUrl = "https://tax-data.example/ua-tax-data/main/inflation.json";

    public InflationSyncService(IHttpClientFactory httpClientFactory, IDbContextFactory<AppDbContext> dbFactory)
    {
        // One client is created here and reused for the service's lifetime.
        _http = httpClientFactory.CreateClient();
        _dbFactory = dbFactory;
    }

    public async Task<List<InflationIndex>> GetIndexesForYearAsync(int year)
    {
        // Read-only listing without change tracking, ordered by month within the requested year.
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        return await db.InflationIndexes
            .AsNoTracking()
            .Where(i => i.Year == year)
            .OrderBy(i => i.Month)
            .ToListAsync().ConfigureAwait(false);
    }

    public async Task InitializeAsync()
    {
        try
        {
            // Expects an object whose keys are year strings, each mapping month strings to decimal
            // values; a null or empty result ends the merge with no database work.
            var remoteData = await _http.GetFromJsonAsync<Dictionary<string, Dictionary<string, decimal>>>(DataUrl).ConfigureAwait(false);
            if (remoteData is null || remoteData.Count == 0) return;

            await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
            // All stored rows are loaded once and matched in memory, so the whole merge needs a
            // single query instead of one per month.
            var existingRecords = await db.InflationIndexes.ToListAsync().ConfigureAwait(false);
            bool changed = false;

            foreach (var yearKvp in remoteData)
            {
                // Keys that are not integers are skipped without error; the month value is not
                // range-checked.
                if (!int.TryParse(yearKvp.Key, out int year)) continue;

                foreach (var monthKvp in yearKvp.Value)
                {
                    if (!int.TryParse(monthKvp.Key, out int month)) continue;

                    decimal remoteValue = monthKvp.Value;
                    var existing = existingRecords.FirstOrDefault(x => x.Year == year && x.Month == month);

                    if (existing is not null)
                    {
                        // Оновлюємо, тільки якщо значення не ручне і відрізняється від віддаленого
                        if (!existing.IsManual && existing.Value != remoteValue)
                        {
                            existing.Value = remoteValue;
                            existing.UpdatedAt = DateTime.UtcNow;
                            changed = true;
                        }
                    }
                    else
                    {
                        // Додаємо новий місяць з віддаленого джерела
                        db.InflationIndexes.Add(new InflationIndex
                        {
                            Year = year,
                            Month = month,
                            Value = remoteValue,
                            IsManual = false,
                            UpdatedAt = DateTime.UtcNow
                        });
                        changed = true;
                    }
                }
            }

            // Saves only when a row was added or changed, so an unchanged feed causes no write.
            if (changed)
            {
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // Ігноруємо помилки мережі при запуску, щоб програма не гальмувала без інтернету
        }
    }

    public async Task<(int UpdatedCount, string? ErrorMessage)> SyncYearFromNbuAsync(int year)
    {
        try
        {
            var remoteData = await _http.GetFromJsonAsync<Dictionary<string, Dictionary<string, decimal>>>(DataUrl).ConfigureAwait(false);
            // A missing year is returned as an error message, not thrown.
            if (remoteData is null || !remoteData.TryGetValue(year.ToString(), out var yearData))
            {
                return (0, $"Дані за {year} рік ще не опубліковані або відсутні");
            }

            await using var db = await _dbFactory.CreateDbContextAsync();
            int updatedCount = 0;

            // Only months 1 to 12 are looked up, each with its own query; other month keys in the
            // feed are ignored.
            for (int month = 1; month <= 12; month++)
            {
                var existing = await db.InflationIndexes.FirstOrDefaultAsync(i => i.Year == year && i.Month == month).ConfigureAwait(false);
                if (yearData.TryGetValue(month.ToString(), out decimal val))
                {
                    if (existing is not null)
                    {
                        if (!existing.IsManual && existing.Value != val)
                        {
                            existing.Value = val;
                            existing.UpdatedAt = DateTime.UtcNow;
                            // The count covers rows both updated and added; manual rows and
                            // unchanged values are not counted.
                            updatedCount++;
                        }
                    }
                    else
                    {
                        db.InflationIndexes.Add(new InflationIndex
                        {
                            Year = year,
                            Month = month,
                            Value = val,
                            IsManual = false,
                            UpdatedAt = DateTime.UtcNow
                        });
                        updatedCount++;
                    }
                }
            }

            if (updatedCount > 0)
            {
                await db.SaveChangesAsync().ConfigureAwait(false);
            }

            return (updatedCount, null);
        }
        catch (Exception ex)
        {
            // Any failure, whether network, parsing or saving, becomes a zero count plus the
            // exception's message.
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// Inserts or overwrites the index for one month and always saves, even when the value is
    /// unchanged.
    /// </summary>
    public async Task SaveManualIndexAsync(int year, int month, decimal value)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = await db.InflationIndexes.FirstOrDefaultAsync(i => i.Year == year && i.Month == month).ConfigureAwait(false);

        if (existing is not null)
        {
            existing.Value = value;
            // Setting this flag is what makes both sync methods leave this month untouched
            // afterwards.
            existing.IsManual = true;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            db.InflationIndexes.Add(new InflationIndex
            {
                Year = year,
                Month = month,
                Value = value,
                IsManual = true,
                UpdatedAt = DateTime.UtcNow
            });
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
    }
}

/*
 * Queries the audit log table with optional filters and paging, and lists the distinct user emails
 * and entity names stored in it. Each method opens its own short-lived context from the factory
 * and reads without change tracking. GetLogsAsync adds one Where clause for each filter supplied,
 * counts the filtered rows, then returns one page, newest first, together with that total.
 */
using Microsoft.EntityFrameworkCore;
using ElbeDor.Data;
using ElbeDor.Domain;

namespace ElbeDor.Services;

/// <summary>
/// PageNumber starts at 1. A blank value or "ALL" for the user, entity or action means no filter on
/// that field.
/// </summary>
public record AuditLogFilterParams(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    string? UserEmail = null,
    string? EntityName = null,
    string? Action = null,
    string? SearchQuery = null,
    int PageNumber = 1,
    int PageSize = 50);

public class AuditLogQueryResult
{
    public List<AuditLog> Items { get; set; } = new();
    public int TotalCount { get; set; }
}

public class AuditLogService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public AuditLogService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<AuditLogQueryResult> GetLogsAsync(AuditLogFilterParams filter)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.AuditLogs.AsNoTracking().AsQueryable();

        if (filter.FromDate.HasValue)
        {
            // Keeps only the date part and marks it as UTC without converting, so the lower bound
            // is midnight UTC of that day.
            var fromUtc = DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Utc);
            query = query.Where(l => l.Timestamp >= fromUtc);
        }

        if (filter.ToDate.HasValue)
        {
            // Inclusive end of day: any time on the given date becomes 23:59:59.9999999, one tick
            // before the next midnight.
            var toUtc = DateTime.SpecifyKind(
                filter.ToDate.Value.Date.AddDays(1).AddTicks(-1),
                DateTimeKind.Utc);
            query = query.Where(l => l.Timestamp <= toUtc);
        }

        if (!string.IsNullOrWhiteSpace(filter.UserEmail) && filter.UserEmail != "ALL")
        {
            query = query.Where(l => l.UserEmail == filter.UserEmail.Trim());
        }

        if (!string.IsNullOrWhiteSpace(filter.EntityName) && filter.EntityName != "ALL")
        {
            query = query.Where(l => l.EntityName == filter.EntityName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(filter.Action) && filter.Action != "ALL")
        {
            query = query.Where(l => l.Action == filter.Action.Trim());
        }

        if (!string.IsNullOrWhiteSpace(filter.SearchQuery))
        {
            // Lowercases both the term and the columns, so the match ignores case; ChangesJson is
            // checked for null first.
            var q = filter.SearchQuery.Trim().ToLowerInvariant();
            query = query.Where(l =>
                l.EntityTitle.ToLower().Contains(q) ||
                l.UserFullName.ToLower().Contains(q) ||
                l.UserEmail.ToLower().Contains(q) ||
                (l.ChangesJson != null && l.ChangesJson.ToLower().Contains(q)));
        }

        // Counts before paging, so TotalCount covers every match and not just the current page.
        var totalCount = await query.CountAsync();
        // For example, page 3 with size 50 skips 100 rows and returns rows 101 to 150 in
        // newest-first order.
        var items = await query.OrderByDescending(l => l.Timestamp)
                               .Skip((filter.PageNumber - 1) * filter.PageSize)
                               .Take(filter.PageSize)
                               .ToListAsync();

        return new AuditLogQueryResult
        {
            Items = items,
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// Each email appears once, sorted in ascending order.
    /// </summary>
    public async Task<List<string>> GetDistinctUsersAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.AuditLogs.AsNoTracking()
                                 .Select(l => l.UserEmail)
                                 .Distinct()
                                 .OrderBy(e => e)
                                 .ToListAsync();
    }

    public async Task<List<string>> GetDistinctEntitiesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.AuditLogs.AsNoTracking()
                                 .Select(l => l.EntityName)
                                 .Distinct()
                                 .OrderBy(e => e)
                                 .ToListAsync();
    }
}

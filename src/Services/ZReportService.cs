/*
 * Lists, counts, saves and soft-deletes, restores or permanently removes ZReport rows. Each method
 * opens its own short-lived context from the factory, so no tracked entities carry over between
 * calls. Queries that call IgnoreQueryFilters test IsDeleted themselves. The others see only what
 * the context's filters let through.
 */
using Microsoft.EntityFrameworkCore;
using ElbeDor.Domain;
using ElbeDor.Data;

namespace ElbeDor.Services
{
    public class ZReportService
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        public ZReportService(IDbContextFactory<AppDbContext> dbFactory) { _dbFactory = dbFactory; }

        public async Task<List<ZReport>> GetZReportsAsync(int? companyId = null, int? year = null, int? month = null, bool isDeleted = false)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            // isDeleted selects either the active list or the trash list; ignoring the filters is
            // what lets deleted rows be read.
            var query = db.ZReports.IgnoreQueryFilters().Include(z => z.Company).Where(z => z.IsDeleted == isDeleted);

            // A companyId or month of null or 0 means no filter, while any year value filters.
            if (companyId.HasValue && companyId.Value > 0)
                query = query.Where(z => z.CompanyId == companyId.Value);
            if (year.HasValue)
                query = query.Where(z => z.ReportDate.Year == year.Value);
            if (month.HasValue && month.Value > 0)
                query = query.Where(z => z.ReportDate.Month == month.Value);

            return await query.AsNoTracking()
                .OrderByDescending(z => z.ReportDate)
                .ThenByDescending(z => z.Id)
                .ToListAsync();
        }

        public async Task<(int Active, int Trash)> GetCountsAsync(int companyId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            // No IsDeleted test is made here; the active count depends on the context's filters.
            int active = await db.ZReports
                .CountAsync(z => z.CompanyId == companyId);
            
            int trash = await db.ZReports
                .IgnoreQueryFilters()
                .CountAsync(z => z.CompanyId == companyId && z.IsDeleted);
                
            return (active, trash);
        }

        public async Task SaveZReportsAsync(List<ZReport> reports)
        {
            if (reports == null || !reports.Any()) return;
            using var db = await _dbFactory.CreateDbContextAsync();
            foreach (var r in reports)
            {
                // Id 0 inserts the row; otherwise its values are copied onto the loaded row, and
                // an Id that is not found is skipped silently. All changes are saved in one
                // SaveChanges call.
                if (r.Id == 0) db.ZReports.Add(r);
                else
                {
                    var existing = await db.ZReports.FirstOrDefaultAsync(z => z.Id == r.Id);
                    if (existing != null) db.Entry(existing).CurrentValues.SetValues(r);
                }
            }
            await db.SaveChangesAsync();
        }

        public async Task SoftDeleteZReportsAsync(List<int> reportIds)
        {
            if (reportIds == null || !reportIds.Any()) return;
            using var db = await _dbFactory.CreateDbContextAsync();
            // This query goes through the filtered set, so rows the filters hide are not marked
            // again; DeletedAt is stored in UTC.
            var reports = await db.ZReports.Where(r => reportIds.Contains(r.Id)).ToListAsync();
            foreach (var report in reports)
            {
                report.IsDeleted = true;
                report.DeletedAt = DateTime.UtcNow;
            }
            await db.SaveChangesAsync();
        }

        public async Task RestoreZReportsAsync(List<int> reportIds)
        {
            if (reportIds == null || !reportIds.Any()) return;
            using var db = await _dbFactory.CreateDbContextAsync();
            // Only rows that are currently deleted are restored, so ids of active rows are
            // ignored.
            var reports = await db.ZReports.IgnoreQueryFilters().Where(r => reportIds.Contains(r.Id) && r.IsDeleted).ToListAsync();
            foreach (var report in reports)
            {
                report.IsDeleted = false;
                report.DeletedAt = null;
            }
            await db.SaveChangesAsync();
        }

        public async Task HardDeleteZReportsAsync(List<int> reportIds)
        {
            if (reportIds == null || !reportIds.Any()) return;
            using var db = await _dbFactory.CreateDbContextAsync();
            // Ignoring the filters means both active and trashed rows are removed for good.
            var reports = await db.ZReports.IgnoreQueryFilters().Where(r => reportIds.Contains(r.Id)).ToListAsync();
            if (reports.Any())
            {
                db.ZReports.RemoveRange(reports);
                await db.SaveChangesAsync();
            }
        }
    }
}

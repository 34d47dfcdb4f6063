/*
 * Lists, saves and deletes job descriptions for a company, and every call uses a short-lived
 * context from the factory. SaveAsync treats Id zero as a new record and inserts the passed
 * object; otherwise it copies the editable fields onto the stored row.
 */
using ElbeDor.Domain;
using System.ComponentModel.DataAnnotations;
using ElbeDor.Data;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

public class JobDescriptionService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public JobDescriptionService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<JobDescription>> GetByCompanyAsync(int companyId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.JobDescriptions
            .AsNoTracking()
            .Where(j => j.CompanyId == companyId)
            .ToListAsync();
    }

    public async Task SaveAsync(JobDescription jd)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A zero Id means the record has not been stored yet.
        if (jd.Id == 0)
        {
            db.JobDescriptions.Add(jd);
        }
        else
        {
            // Only the six fields below are copied; CompanyId and any other properties of the
            // passed object are not. If no row has this Id, nothing is written and no error is
            // raised.
            var existing = await db.JobDescriptions.FirstOrDefaultAsync(j => j.Id == jd.Id);
            if (existing != null)
            {
                existing.Position = jd.Position;
                existing.ProfessionCode = jd.ProfessionCode;
                existing.GeneralTerms = jd.GeneralTerms;
                existing.Duties = jd.Duties;
                existing.Rights = jd.Rights;
                existing.Responsibilities = jd.Responsibilities;
            }
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Deleting an Id that does not exist does nothing and skips saving.
        var jd = await db.JobDescriptions.FindAsync(id);
        if (jd != null)
        {
            db.JobDescriptions.Remove(jd);
            await db.SaveChangesAsync();
        }
    }
}

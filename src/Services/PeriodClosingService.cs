/*
 * Builds a pre-closing audit for one company up to a target date and stores that company's period
 * lock date. RunAuditAsync runs four independent read-only counts: bank transactions without a
 * cash-flow category, items with a negative stock balance, documents not yet paid, posted or
 * cancelled, and incomplete payrolls. It returns them in a PeriodAuditReportDto. SetLockDateAsync
 * writes the lock date separately, and nothing in this code makes it depend on the audit result.
 * Each method opens and disposes its own context from the factory.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services
{
    public class PeriodAuditReportDto
    {
        public DateTime TargetDate { get; set; }
        public int UnassignedBankTransactionsCount { get; set; }
        public int NegativeStockCount { get; set; }
        public int UnpaidDocumentsCount { get; set; }
        public int IncompletePayrollsCount { get; set; }
        /// <summary>
        /// Only unassigned bank transactions and negative stock make this true; unpaid documents
        /// and incomplete payrolls are reported but never count as critical.
        /// </summary>
        public bool HasCriticalIssues => UnassignedBankTransactionsCount > 0 || NegativeStockCount > 0;
    }

    public class PeriodClosingService
    {
        private readonly IDbContextFactory<AppDbContext> _dbFactory;

        public PeriodClosingService(IDbContextFactory<AppDbContext> dbFactory) => _dbFactory = dbFactory;

        /// <summary>
        /// Аудит системы перед установкой даты закрытия периода.
        /// </summary>
        public async Task<PeriodAuditReportDto> RunAuditAsync(int companyId, DateTime targetDate)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Moves to the last tick of the target day, so a 15:30 input becomes 23:59:59.9999999
            // of that day and the <= filters include the whole day; SpecifyKind only relabels the
            // value as UTC, it does not convert it.
            var dateUtc = DateTime.SpecifyKind(targetDate.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc);

            var report = new PeriodAuditReportDto { TargetDate = targetDate };

            // 1. Проверка: Есть ли банковские транзакции без статьи (по targetDate включительно)
            report.UnassignedBankTransactionsCount = await db.BankTransactions.AsNoTracking()
                .Where(t => t.CompanyId == companyId && t.TransactionDate <= dateUtc && (t.CashFlowCategoryId == null || t.CashFlowCategoryId <= 0))
                .CountAsync();

            // 2. Проверка: Массовые сальдо по складу в минус на дату
            var totalBalances = await db.StockMovements.AsNoTracking()
                .Where(sm => sm.CompanyId == companyId && sm.MovementDate <= dateUtc)
                .GroupBy(sm => sm.NomenclatureId)
                .Select(g => new { NomenclatureId = g.Key, Total = g.Sum(x => x.Quantity) })
                .ToListAsync();

            // The sums are compared in memory, so an item counts once here if its net quantity
            // across all movements up to the date is below zero.
            report.NegativeStockCount = totalBalances.Count(x => x.Total < 0);

            // 3. Незакрытые документы за текущие периоды до targetDate
            report.UnpaidDocumentsCount = await db.PrimaryDocuments.AsNoTracking()
                .Where(d => d.CompanyId == companyId && d.DocDate <= dateUtc && d.Status != PrimaryDocStatus.Paid && d.Status != PrimaryDocStatus.Posted && d.Status != PrimaryDocStatus.Cancelled)
                .CountAsync();

            // 4. Ведомости зарплат с нулевой суммой или без табеля
            int targetYear = targetDate.Year;
            int targetMonth = targetDate.Month;
            // Covers every month up to the target month, including earlier years; a target in
            // month 3 still counts payrolls for month 12 of the previous year.
            report.IncompletePayrollsCount = await db.MonthlyPayrolls.AsNoTracking()
                .Where(p => p.CompanyId == companyId && 
                           (p.Year < targetYear || (p.Year == targetYear && p.Month <= targetMonth)) &&
                           (p.GrossSalary == 0 || p.DailyStatuses == null || p.DailyStatuses == ""))
                .CountAsync();

            return report;
        }

        /// <summary>
        /// Установка жесткой даты блокировки учета компании.
        /// </summary>
        public async Task SetLockDateAsync(int companyId, DateTime? lockDate)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var company = await db.Companies.FindAsync(companyId);
            // An unknown company id is silently ignored, with no exception and no save.
            if (company != null)
            {
                // Keeps only the date part; passing null clears the lock.
                company.PeriodLockDate = lockDate.HasValue ? DateTime.SpecifyKind(lockDate.Value.Date, DateTimeKind.Utc) : null;
                await db.SaveChangesAsync();
            }
        }
    }
}

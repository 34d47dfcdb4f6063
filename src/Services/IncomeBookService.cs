/*
 * Works out income figures for sole-proprietor companies from bank transactions, Z-reports and
 * payroll records, for tax limit checks and for an income book. Every public method opens its own
 * short-lived context from the factory and reads without tracking. All three share one rule.
 * Income counts at amount plus fee unless it is an acquiring settlement, found by category
 * treatment or, with no category, by purpose keywords. Expenses reduce income only when their
 * category is marked as an income deduction. GetIncomeBookAsync calls
 * GetRolling12MonthsIncomeAsync for general-system companies, so that method opens a second
 * context while the first is still open.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services;

    /// <summary>
    /// Stateless apart from the context factory, so one instance can serve concurrent calls, each
    /// with its own context.
    /// </summary>
    public class IncomeBookService
    {
        /// <summary>
        /// Contexts from this factory are created per call and disposed by `await using`; no
        /// context is kept between calls.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;

        public IncomeBookService(IDbContextFactory<AppDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        /// <summary>
        /// Sums taxable income over a rolling window that runs from the first day of the month
        /// eleven months before the as-of month through the end of the as-of day. For an as-of day
        /// of the 15th of month 3, the window starts on the 1st of month 4 of the previous year.
        /// Returns StartDate as that first day and EndDate as the as-of date, both without time.
        /// </summary>
        public async Task<Rolling12MonthsVatDto> GetRolling12MonthsIncomeAsync(int companyId, DateTime? asOfDate = null)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            
            var as_date = asOfDate ?? DateTime.Today;
            // SpecifyKind only relabels the value as UTC and does not shift the clock, so the
            // local calendar day is compared as is. AddDays(1).AddTicks(-1) gives the last tick of
            // the as-of day, so the inclusive bound covers the whole day.
            var endUtc = DateTime.SpecifyKind(as_date.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc);
            var startOfCurrentMonth = new DateTime(as_date.Year, as_date.Month, 1);
            var startUtc = DateTime.SpecifyKind(startOfCurrentMonth.AddMonths(-11), DateTimeKind.Utc);

            // A missing company is not an error here: hasVat falls back to false and the income is
            // still computed.
            var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId);
            bool hasVat = company?.HasVat ?? false;

            // Projects only the fields the loop needs. TaxTreatment is null when the transaction
            // has no category, and a null Purpose becomes empty so the keyword check can run on
            // it.
            var bankTransactions = await db.BankTransactions
                .Include(t => t.CashFlowCategory)
                .Where(t => t.CompanyId == companyId && t.TransactionDate >= startUtc && t.TransactionDate <= endUtc)
                .Select(t => new { 
                    t.Direction, 
                    t.Amount, 
                    t.FeeAmount, 
                    TaxTreatment = t.CashFlowCategory != null ? (FopIncomeTreatment?)t.CashFlowCategory.TaxTreatment : null,
                    Purpose = t.Purpose ?? string.Empty
                })
                .AsNoTracking()
                .ToListAsync();

            decimal bankIncome = 0;
            decimal expenses = 0;
            // Income is counted at Amount plus FeeAmount, which is the amount before the bank fee,
            // when it is not an acquiring settlement and is either uncategorised or direct taxable
            // income. Acquiring settlements are left out because card takings enter through the
            // Z-report card amounts below. Only expenses marked IncomeDeduction are subtracted, at
            // Amount without fee.
            foreach (var tx in bankTransactions)
            {
                if (tx.Direction == TransactionDirection.Income)
                {
                    bool isAcquiring = tx.TaxTreatment == FopIncomeTreatment.AcquiringSettlement ||
                                       (tx.TaxTreatment == null && IsAcquiringSettlementPurpose(tx.Purpose));
                    if (!isAcquiring && (tx.TaxTreatment == null || tx.TaxTreatment == FopIncomeTreatment.DirectTaxableIncome))
                        bankIncome += tx.Amount + tx.FeeAmount;
                }
                else if (tx.Direction == TransactionDirection.Expense)
                {
                    if (tx.TaxTreatment == FopIncomeTreatment.IncomeDeduction) expenses += tx.Amount;
                }
            }

            var zReportsSum = await db.ZReports
                .Where(z => z.CompanyId == companyId && z.ReportDate >= startUtc && z.ReportDate <= endUtc)
                .Select(z => new { Total = z.CashAmount + z.CardAmount, z.ReturnAmount })
                .AsNoTracking()
                .ToListAsync();

            // Each Z-report adds cash plus card takings minus returns. No reports gives 0.
            decimal cashIncome = zReportsSum.Sum(z => z.Total - z.ReturnAmount);
            // Clamped at zero: bank 100, cash 50 and deductions 200 give 0, not -50.
            decimal total = Math.Max(0, bankIncome + cashIncome - expenses);

            return new Rolling12MonthsVatDto
            {
                CompanyId = companyId,
                StartDate = startUtc.Date,
                EndDate = as_date.Date,
                TotalIncome = total,
                IsAlreadyVatPayer = hasVat
            };
        }

        /// <summary>
        /// Builds one limit row per active sole-proprietor company. A general-system company
        /// without VAT is measured against the mandatory VAT limit over a rolling 12 months. Every
        /// other company is measured against its group income limit for the calendar year.
        /// General-system companies already paying VAT are filtered out. All data is fetched in a
        /// few batched queries and then split per company in memory.
        /// </summary>
        public async Task<List<FopLimitDashboardDto>> GetFopDashboardSummariesAsync(int year, TaxService taxService, DateTime? asOfDate = null)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();

            var companies = await db.Companies
                .AsNoTracking()
                .Include(c => c.Person)
                .Where(c => !c.IsArchived && c.CompanyType == CompanyType.Fop && 
                           (c.TaxSystem != TaxSystemType.General || c.HasVat == false))
                .ToListAsync();

            // Returning early skips every later query when no company matches.
            if (!companies.Any())
                return new List<FopLimitDashboardDto>();

            var companyIds = companies.Select(c => c.Id).ToList();
            // With no as-of date, the current year uses today and any other year uses 31 December
            // of that year.
            var referenceDate = asOfDate ?? (year == DateTime.Today.Year ? DateTime.Today : new DateTime(year, 12, 31));

            // Unlike startOfYear, this value has Unspecified kind. It is also the rolling period
            // start reported for VAT-tracked rows.
            var startUtc = new DateTime(referenceDate.Year, referenceDate.Month, 1).AddMonths(-11);
            var startOfYear = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var endOfYear = new DateTime(year, 12, 31, 23, 59, 59, DateTimeKind.Utc);

            // Межі запиту для банку та РРО: календарний рік і ковзні 12 місяців
            var minQueryDate = startOfYear < startUtc ? startOfYear : startUtc;
            // The fetch window is the union of the calendar year and the rolling period, so one
            // bank query and one Z-report query serve both kinds of company. When the reference
            // date falls after the year end, the upper bound becomes the last tick of the
            // reference day.
            var maxQueryDate = endOfYear > referenceDate ? endOfYear : referenceDate.AddDays(1).AddTicks(-1);

            // Дохід з початку року до дати переходу
            var openingsDict = await db.CompanyOpeningBalances
                .Where(b => companyIds.Contains(b.CompanyId) && b.TransitionDate.Year == year)
                .AsNoTracking()
                .ToDictionaryAsync(b => b.CompanyId, b => b.PriorIncomeYearToDate);

            // 2. Транзакції банку, розбиті на два періоди
            var allBankTx = await db.BankTransactions
                .Where(t => companyIds.Contains(t.CompanyId) &&
                            t.TransactionDate >= minQueryDate && t.TransactionDate <= maxQueryDate)
                .Select(t => new 
                { 
                    t.CompanyId, 
                    t.Direction, 
                    t.Amount, 
                    t.FeeAmount, 
                    t.TransactionDate, 
                    TaxTreatment = t.CashFlowCategory != null ? (FopIncomeTreatment?)t.CashFlowCategory.TaxTreatment : null,
                    Purpose = t.Purpose ?? string.Empty
                })
                .AsNoTracking()
                .ToListAsync();

            // 3. Z-звіти РРО/ПРРО, розбиті на два періоди
            var allZReports = await db.ZReports
                .Where(z => companyIds.Contains(z.CompanyId) &&
                            z.ReportDate >= minQueryDate && z.ReportDate <= maxQueryDate)
                .Select(z => new { z.CompanyId, z.ReportDate, Total = z.CashAmount + z.CardAmount, z.ReturnAmount })
                .AsNoTracking()
                .ToListAsync();

            // Дати останніх банківських операцій і Z-звітів
            var maxBankTxDates = await db.BankTransactions
                .Where(t => companyIds.Contains(t.CompanyId))
                .GroupBy(t => t.CompanyId)
                .Select(g => new { CompanyId = g.Key, MaxDate = g.Max(t => t.TransactionDate) })
                .ToDictionaryAsync(x => x.CompanyId, x => x.MaxDate);

            // Like the bank query above, this one is not limited to the window, so the last
            // operation date can fall outside the year being shown.
            var maxZReportDates = await db.ZReports
                .Where(z => companyIds.Contains(z.CompanyId))
                .GroupBy(z => z.CompanyId)
                .Select(g => new { CompanyId = g.Key, MaxDate = g.Max(z => z.ReportDate) })
                .ToDictionaryAsync(x => x.CompanyId, x => x.MaxDate);

            var result = new List<FopLimitDashboardDto>();

            foreach (var comp in companies)
            {
                // Because of the company filter, a general-system company reaching here has no VAT
                // and is tracked for the VAT threshold.
                bool isVatTracking = comp.TaxSystem == TaxSystemType.General;
                // The limit comes from TaxService. For VAT tracking it is the year's
                // VatMandatoryLimit, otherwise the income limit for the company's tax system and
                // year.
                decimal limit = isVatTracking ? taxService.GetYearConfig(year).VatMandatoryLimit : taxService.GetIncomeLimit(comp.TaxSystem, year);
                string groupName = isVatTracking ? "Загальна (ПДВ 1 млн)" : TaxSystemHelper.GetDisplayName(comp.TaxSystem);

                decimal totalIncome = 0;
                DateTime? periodStart = null;
                DateTime? periodEnd = null;

                if (isVatTracking)
                {
                    // These bounds are compared on .Date, so time of day and DateTimeKind
                    // differences do not exclude records on the boundary days.
                    periodStart = startUtc;
                    periodEnd = referenceDate;

                    // Рахуємо РОЛЛІНГОВИЙ оборот (12 місяців)
                    var rollingBankTx = allBankTx.Where(t => t.CompanyId == comp.Id && t.TransactionDate.Date >= periodStart.Value.Date && t.TransactionDate.Date <= periodEnd.Value.Date);
                    decimal bankIncomeNoSales = 0;
                    decimal expensesNoSales = 0;
                    // Same classification as GetRolling12MonthsIncomeAsync, applied to the batch
                    // already in memory instead of a new query.
                    foreach (var t in rollingBankTx)
                    {
                        if (t.Direction == TransactionDirection.Income)
                        {
                            bool isAcquiring = t.TaxTreatment == FopIncomeTreatment.AcquiringSettlement ||
                                               (t.TaxTreatment == null && IsAcquiringSettlementPurpose(t.Purpose));
                            if (!isAcquiring && (t.TaxTreatment == null || t.TaxTreatment == FopIncomeTreatment.DirectTaxableIncome))
                                bankIncomeNoSales += t.Amount + t.FeeAmount;
                        }
                        else if (t.Direction == TransactionDirection.Expense)
                        {
                            if (t.TaxTreatment == FopIncomeTreatment.IncomeDeduction) expensesNoSales += t.Amount;
                        }
                    }

                    decimal cashIncome = allZReports.Where(z => z.CompanyId == comp.Id && z.ReportDate.Date >= periodStart.Value.Date && z.ReportDate.Date <= periodEnd.Value.Date)
                                                   .Sum(z => z.Total - z.ReturnAmount);

                    // Clamped at zero, matching GetRolling12MonthsIncomeAsync. The year total in
                    // the other branch is not clamped.
                    totalIncome = Math.Max(0, bankIncomeNoSales + cashIncome - expensesNoSales);
                }
                else
                {
                    // Income earned before the transition date is added only when that transition
                    // falls in this year. If a company has more than one such opening balance, the
                    // ToDictionaryAsync call above throws on the duplicate key.
                    decimal priorYear = openingsDict.TryGetValue(comp.Id, out var priV) ? priV : 0m;
                    decimal bankIncomeNoSales = 0;
                    decimal expensesNoSales = 0;
                    // This branch compares full timestamps against the UTC year bounds, unlike the
                    // .Date comparisons of the rolling branch.
                    var yearBankTx = allBankTx.Where(t => t.CompanyId == comp.Id && t.TransactionDate >= startOfYear && t.TransactionDate <= endOfYear);
                    foreach (var t in yearBankTx)
                    {
                        if (t.Direction == TransactionDirection.Income)
                        {
                            bool isAcquiring = t.TaxTreatment == FopIncomeTreatment.AcquiringSettlement ||
                                               (t.TaxTreatment == null && IsAcquiringSettlementPurpose(t.Purpose));
                            if (!isAcquiring && (t.TaxTreatment == null || t.TaxTreatment == FopIncomeTreatment.DirectTaxableIncome))
                                bankIncomeNoSales += t.Amount + t.FeeAmount;
                        }
                        else if (t.Direction == TransactionDirection.Expense)
                        {
                            if (t.TaxTreatment == FopIncomeTreatment.IncomeDeduction) expensesNoSales += t.Amount;
                        }
                    }

                    decimal zReportIncome = allZReports.Where(z => z.CompanyId == comp.Id && z.ReportDate >= startOfYear && z.ReportDate <= endOfYear)
                                                      .Sum(z => z.Total - z.ReturnAmount);

                    // No clamp here: deductions larger than income give a negative total.
                    totalIncome = bankIncomeNoSales + zReportIncome - expensesNoSales + priorYear;
                }

                DateTime? lastOpDate = maxBankTxDates.TryGetValue(comp.Id, out var bankDate) ? bankDate : (DateTime?)null;
                DateTime? lastZDate = maxZReportDates.TryGetValue(comp.Id, out var zDate) ? zDate : (DateTime?)null;
                // Takes the later of the last bank date and the last Z-report date, whichever
                // exists when only one does, or null when neither does.
                DateTime? finalLastOpDate = (lastOpDate.HasValue && lastZDate.HasValue) 
                    ? (lastOpDate.Value >= lastZDate.Value ? lastOpDate.Value : lastZDate.Value) 
                    : (lastOpDate ?? lastZDate);

                result.Add(new FopLimitDashboardDto
                {
                    Id = comp.Id,
                    Name = comp.FullName,
                    TaxId = comp.TaxId,
                    GroupName = groupName,
                    TotalIncome = totalIncome,
                    Limit = limit,
                    LastOperationDate = finalLastOpDate,
                    IsVatTracking = isVatTracking,
                    RollingPeriodStart = periodStart,
                    RollingPeriodEnd = periodEnd
                });
            }

            // Sorted by the DTO's PercentUsed, highest first, so companies closest to their limit
            // appear at the top.
            return result.OrderByDescending(x => x.PercentUsed).ToList();
        }

        /// <summary>
        /// Builds the year's income book. It produces daily entries, general-tax book rows, twelve
        /// monthly summaries and quarter totals, and for general-system companies the rolling
        /// 12-month figures. The month or quarter filter trims only the daily entries and the
        /// general-tax rows; summaries always cover the whole year.
        /// </summary>
        public async Task<IncomeBookResultDto> GetIncomeBookAsync(int companyId, int year, int? month = null, int? quarter = null)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();

            var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId);
            bool hasVat = company?.HasVat ?? false;
            bool isGeneral = company?.TaxSystem == TaxSystemType.General;

            // Takes the company's first opening balance whatever its year; it is applied only when
            // its transition year equals the requested year.
            var opening = await db.CompanyOpeningBalances.AsNoTracking().FirstOrDefaultAsync(b => b.CompanyId == companyId);
            decimal priorIncome = 0;
            int transitionQuarter = 1;

            if (opening != null && opening.TransitionDate.Year == year)
            {
                priorIncome = opening.PriorIncomeYearToDate;
                // Maps the transition month to its quarter: month 5 gives (4 / 3) + 1 = 2.
                transitionQuarter = ((opening.TransitionDate.Month - 1) / 3) + 1;
            }

            var startOfYear = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var endOfYear = new DateTime(year, 12, 31, 23, 59, 59, DateTimeKind.Utc);

            // Loads full entities with category, counterparty and document, ordered by date,
            // because the lists below need the category name and other fields beyond the
            // projection used elsewhere.
            var yearBankTx = await db.BankTransactions
                .Include(t => t.CashFlowCategory)
                .Include(t => t.Counterparty)
                .Include(t => t.PrimaryDocument)
                .Where(t => t.CompanyId == companyId && t.TransactionDate >= startOfYear && t.TransactionDate <= endOfYear)
                .OrderBy(t => t.TransactionDate)
                .AsNoTracking()
                .ToListAsync();

            // Same income rule as the other methods. IsAcquiringSettlement decides by category
            // treatment when a category exists and by purpose keywords only when none does.
            var taxableBankTx = yearBankTx.Where(t => t.Direction == TransactionDirection.Income && 
                                                       !IsAcquiringSettlement(t) &&
                                                       (t.CashFlowCategory == null || 
                                                        t.CashFlowCategory.TaxTreatment == FopIncomeTreatment.DirectTaxableIncome))
                                          .ToList();
            // Deductions are expenses whose category is explicitly IncomeDeduction; uncategorised
            // expenses are never deductions.
            var deductionBankTx = yearBankTx.Where(t => t.Direction == TransactionDirection.Expense && 
                                                         t.CashFlowCategory != null && 
                                                         t.CashFlowCategory.TaxTreatment == FopIncomeTreatment.IncomeDeduction)
                                            .ToList();
            // The complement of the deduction list among expenses, so each expense falls into
            // exactly one of the two lists.
            var expenseBankTx = yearBankTx.Where(t => t.Direction == TransactionDirection.Expense)
                                          .Where(t => t.CashFlowCategory == null || 
                                                      t.CashFlowCategory.TaxTreatment != FopIncomeTreatment.IncomeDeduction)
                                          .ToList();

            var zReports = await db.ZReports
                .Where(z => z.CompanyId == companyId && z.ReportDate >= startOfYear && z.ReportDate <= endOfYear)
                .OrderBy(z => z.ReportDate)
                .AsNoTracking()
                .ToListAsync();

            // Payroll rows are matched through the employee's company and the payroll year;
            // entries without an employee are excluded.
            var monthlyPayrolls = await db.MonthlyPayrolls
                .Include(p => p.Employee)
                .Where(p => p.Employee != null && p.Employee.CompanyId == companyId && p.Year == year)
                .AsNoTracking()
                .ToListAsync();

            var dailyEntries = new List<IncomeBookEntry>();
            var generalTaxRows = new List<GeneralTaxBookRowDto>();

            foreach (var tx in taxableBankTx)
            {
                // Example: amount 100 with fee 2 gives 102 with VAT. The no-VAT part divides by
                // TaxConstants.VatFactor and rounds to 2 places away from zero, but only for a VAT
                // payer; otherwise both equal the gross.
                decimal docAmountWithVat = tx.Amount + tx.FeeAmount;
                decimal docAmountNoVat = hasVat ? Math.Round(docAmountWithVat / TaxConstants.VatFactor, 2, MidpointRounding.AwayFromZero) : docAmountWithVat;
                // The fee note is appended only for a positive fee, so the document text shows
                // that the gross includes it.
                string feeNote = tx.FeeAmount > 0 ? $" (у т.ч. комісія банку {tx.FeeAmount:N2} ₴)" : "";

                generalTaxRows.Add(new GeneralTaxBookRowDto
                {
                    Date = tx.TransactionDate.Date,
                    GrossWithVat = hasVat ? docAmountWithVat : 0,
                    GrossNoVat = docAmountNoVat,
                    DocumentDetails = (!string.IsNullOrWhiteSpace(tx.Purpose) 
                        ? tx.Purpose 
                        : $"Виписка банку від {tx.TransactionDate:dd.MM.yyyy}") + feeNote
                });
            }

            // Deduction rows fill only ReturnedAmount and use CounterpartyName and Purpose
            // directly, so empty values leave blank text inside the message.
            foreach (var exp in deductionBankTx)
            {
                generalTaxRows.Add(new GeneralTaxBookRowDto
                {
                    Date = exp.TransactionDate.Date,
                    ReturnedAmount = exp.Amount,
                    DocumentDetails = $"Повернення коштів: {exp.CounterpartyName} ({exp.Purpose})"
                });
            }

            foreach (var z in zReports)
            {
                decimal zAmountWithVat = z.CashAmount + z.CardAmount;
                // Reports with zero or negative takings add no row. Z-report returns never appear
                // in these rows and show up only in the daily entries.
                if (zAmountWithVat > 0)
                {
                    decimal zAmountNoVat = hasVat ? Math.Round(zAmountWithVat / TaxConstants.VatFactor, 2, MidpointRounding.AwayFromZero) : zAmountWithVat;

                    generalTaxRows.Add(new GeneralTaxBookRowDto
                    {
                        Date = z.ReportDate.Date,
                        GrossWithVat = hasVat ? zAmountWithVat : 0,
                        GrossNoVat = zAmountNoVat,
                        DocumentDetails = $"Z-звіт (виручка РРО/ПРРО) від {z.ReportDate:dd.MM.yyyy}"
                    });
                }
            }

            // Payroll is grouped by month and dated on the last day of that month; month 2 of a
            // leap year gives day 29.
            foreach (var g in monthlyPayrolls.GroupBy(p => p.Month).OrderBy(g => g.Key))
            {
                int m = g.Key;
                var monthDate = new DateTime(year, m, DateTime.DaysInMonth(year, m));

                decimal sum = g.Sum(x => x.GrossSalary);
                decimal payroll = g.Sum(x => x.Esv + x.EsvDiff);

                // Months where both gross salary and contributions are zero add no row.
                if (sum > 0 || payroll > 0)
                {
                    generalTaxRows.Add(new GeneralTaxBookRowDto
                    {
                        Date = monthDate,
                        DocumentDetails = $"Розрахунково-платіжна відомість за {DateFormatter.GetMonthName(m)} {year} р.",
                        SalaryExpenses = sum,
                        TaxAndEsvExpenses = payroll
                    });
                }
            }

            foreach (var exp in expenseBankTx)
            {
                var cat = ResolveExpenseCategory(exp);
                if (cat == GeneralTaxExpenseCategory.Salary)
                {
                    // Salary is already reported from the payroll rows above, so bank expenses
                    // resolved as Salary are skipped here to avoid counting it twice.
                    continue;
                }

                decimal amountWithVat = exp.Amount;
                decimal amountNoVat = hasVat ? Math.Round(amountWithVat / TaxConstants.VatFactor, 2, MidpointRounding.AwayFromZero) : amountWithVat;

                var row = new GeneralTaxBookRowDto
                {
                    Date = exp.TransactionDate.Date,
                    DocumentDetails = BuildExpenseDocDetails(exp)
                };

                // Only materials and other expenses are split into with-VAT and no-VAT columns.
                // Taxes, contributions and depreciation carry the full amount. The default branch
                // covers Other and any category value not named here.
                switch (cat)
                {
                    case GeneralTaxExpenseCategory.Materials:
                        row.MaterialsWithVat = hasVat ? amountWithVat : 0;
                        row.MaterialsNoVat = amountNoVat;
                        break;
                    case GeneralTaxExpenseCategory.TaxesAndEsv:
                        row.TaxAndEsvExpenses = amountWithVat;
                        break;
                    case GeneralTaxExpenseCategory.Depreciation:
                        row.DepreciationExpenses = amountWithVat;
                        break;
                    default:
                        row.OtherWithVat = hasVat ? amountWithVat : 0;
                        row.OtherNoVat = amountNoVat;
                        break;
                }

                generalTaxRows.Add(row);
            }

            // OrderBy is stable, so rows on the same date keep the order they were added in:
            // income, deductions, Z-reports, payroll, then expenses.
            generalTaxRows = generalTaxRows.OrderBy(r => r.Date).ToList();

            // Payroll dates are not included, so payroll never creates a daily entry of its own.
            var allDates = taxableBankTx.Select(t => t.TransactionDate.Date)
                .Concat(deductionBankTx.Select(t => t.TransactionDate.Date))
                .Concat(expenseBankTx.Select(t => t.TransactionDate.Date))
                .Concat(zReports.Select(z => z.ReportDate.Date))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            foreach (var date in allDates)
            {
                // Each date rescans every list. The cost grows with dates times transactions,
                // which matters for companies with many operations.
                decimal salesFromTax = taxableBankTx.Where(t => t.TransactionDate.Date == date).Sum(t => t.Amount + t.FeeAmount);
                decimal returnedFromTax = deductionBankTx.Where(t => t.TransactionDate.Date == date).Sum(t => t.Amount);
                decimal goodsExpense = expenseBankTx.Where(t => t.TransactionDate.Date == date).Sum(t => t.Amount);

                var zForDate = zReports.Where(z => z.ReportDate.Date == date).ToList();
                decimal cashSales = zForDate.Sum(z => z.CashAmount);
                decimal cardSales = zForDate.Sum(z => z.CardAmount);

                // Z-report card takings are booked as bank income in the daily book, alongside the
                // taxable bank transactions.
                decimal bankTotal = salesFromTax + cardSales;

                // Returns combine bank deductions and Z-report returns. GoodsExpenseAmount
                // includes every non-deduction expense, even the salary-category ones that were
                // skipped in the general rows.
                dailyEntries.Add(new IncomeBookEntry
                {
                    Date = date,
                    BankAmount = bankTotal,
                    CashAmount = cashSales,
                    ReturnedAmount = returnedFromTax + zForDate.Sum(z => z.ReturnAmount),
                    GoodsExpenseAmount = goodsExpense
                });
            }

            var monthlySummaries = new List<MonthlyIncomeSummaryDto>();
            // All twelve months are produced even when they are empty, so quarter sums and month
            // names always line up with months 1 to 12.
            for (int m = 1; m <= 12; m++)
            {
                var entriesInMonth = dailyEntries.Where(e => e.Date.Month == m).ToList();
                decimal mBank = entriesInMonth.Sum(e => e.BankAmount);
                decimal mCash = entriesInMonth.Sum(e => e.CashAmount);
                decimal mReturned = entriesInMonth.Sum(e => e.ReturnedAmount);
                decimal mExpenses = entriesInMonth.Sum(e => e.TotalExpenseAmount);

                // Expenses are not subtracted: net income is bank plus cash minus returns, and
                // AdjustedIncome and TotalAmount both take that value.
                decimal mNet = mBank + mCash - mReturned;

                monthlySummaries.Add(new MonthlyIncomeSummaryDto
                {
                    MonthNumber = m,
                    MonthName = DateFormatter.GetMonthName(m),
                    QuarterNumber = ((m - 1) / 3) + 1,
                    CashTotal = mCash,
                    BankTotal = mBank,
                    ReturnedTotal = mReturned,
                    AdjustedIncome = mNet,
                    FreeGoodsTotal = 0,
                    TotalAmount = mNet,
                    TotalExpenses = mExpenses
                });
            }

            decimal q1 = monthlySummaries.Where(m => m.QuarterNumber == 1).Sum(m => m.TotalAmount);
            decimal q2 = monthlySummaries.Where(m => m.QuarterNumber == 2).Sum(m => m.TotalAmount);
            decimal q3 = monthlySummaries.Where(m => m.QuarterNumber == 3).Sum(m => m.TotalAmount);
            decimal q4 = monthlySummaries.Where(m => m.QuarterNumber == 4).Sum(m => m.TotalAmount);

            // Prior income is booked to the quarter before the transition: a transition in Q2 adds
            // it to Q1, Q3 to Q2 and Q4 to Q3. A Q1 transition falls back to Q1. Monthly summaries
            // do not include it.
            if (priorIncome > 0)
            {
                if (transitionQuarter == 2) q1 += priorIncome;
                else if (transitionQuarter == 3) q2 += priorIncome;
                else if (transitionQuarter >= 4) q3 += priorIncome;
                else q1 += priorIncome;
            }

            var summary = new IncomeBookSummary
            {
                Q1Total = q1,
                Q2Total = q2,
                Q3Total = q3,
                Q4Total = q4,
                Q1Expenses = monthlySummaries.Where(m => m.QuarterNumber == 1).Sum(m => m.TotalExpenses),
                Q2Expenses = monthlySummaries.Where(m => m.QuarterNumber == 2).Sum(m => m.TotalExpenses),
                Q3Expenses = monthlySummaries.Where(m => m.QuarterNumber == 3).Sum(m => m.TotalExpenses),
                Q4Expenses = monthlySummaries.Where(m => m.QuarterNumber == 4).Sum(m => m.TotalExpenses)
            };

            var filteredDaily = dailyEntries;
            // A month filter takes priority over a quarter filter. A value of zero or less means
            // no filter.
            if (month.HasValue && month.Value > 0)
            {
                filteredDaily = dailyEntries.Where(e => e.Date.Month == month.Value).ToList();
                generalTaxRows = generalTaxRows.Where(r => r.Date.Month == month.Value).ToList();
            }
            else if (quarter.HasValue && quarter.Value > 0)
            {
                // Quarter 2 gives months 4 to 6.
                int startMonth = ((quarter.Value - 1) * 3) + 1;
                int endMonth = startMonth + 2;
                filteredDaily = dailyEntries.Where(e => e.Date.Month >= startMonth && e.Date.Month <= endMonth).ToList();
                generalTaxRows = generalTaxRows.Where(r => r.Date.Month >= startMonth && r.Date.Month <= endMonth).ToList();
            }

            // Non-general companies keep this empty DTO, so the rolling fields hold its default
            // values.
            var rolling12 = new Rolling12MonthsVatDto();
            if (isGeneral)
            {
                // Uses the same reference date rule as the dashboard, so both views show the same
                // rolling window for a given year.
                var asOfDateRolling = year == DateTime.Today.Year ? DateTime.Today : new DateTime(year, 12, 31);
                rolling12 = await GetRolling12MonthsIncomeAsync(companyId, asOfDateRolling);
            }

            // VAT tracking is reported as active only for a general-system company that does not
            // pay VAT yet. A company that is already a VAT payer is reported with the other flag
            // instead.
            return new IncomeBookResultDto
            {
                Entries = filteredDaily,
                MonthlySummaries = monthlySummaries,
                Summary = summary,
                GeneralTaxRows = generalTaxRows,
                Rolling12MonthsIncome = rolling12.TotalIncome,
                Rolling12MonthsStart = rolling12.StartDate,
                Rolling12MonthsEnd = rolling12.EndDate,
                IsVatTrackingActive = isGeneral && !hasVat,
                IsAlreadyVatPayer = isGeneral && hasVat
            };
        }

        /// <summary>
        /// A category, when present, decides on its own, even when its treatment is null; the
        /// purpose keywords are used only for uncategorised transactions.
        /// </summary>
        private static bool IsAcquiringSettlement(BankTransaction tx)
        {
            if (tx.CashFlowCategory != null)
            {
                return tx.CashFlowCategory.TaxTreatment == FopIncomeTreatment.AcquiringSettlement;
            }
            return IsAcquiringSettlementPurpose(tx.Purpose);
        }

        /// <summary>
        /// Lowercases invariantly and looks for any of the listed phrases as a substring. Null or
        /// whitespace text is never a settlement.
        /// </summary>
        private static bool IsAcquiringSettlementPurpose(string? purpose)
        {
            if (string.IsNullOrWhiteSpace(purpose)) return false;
            var p = purpose.ToLowerInvariant();
            return p.Contains("еквайринг") || 
                   p.Contains("відшкодування за операціями") || 
                   p.Contains("pos-термінал") || 
                   p.Contains("зарахування торговельної виручки");
        }

        /// <summary>
        /// An explicit general-tax category on the cash-flow category wins. Otherwise the category
        /// name is matched by keyword in a fixed order, so a name matching both a materials word
        /// and a salary word resolves to Materials. No category gives an empty name and therefore
        /// Other.
        /// </summary>
        private static GeneralTaxExpenseCategory ResolveExpenseCategory(BankTransaction exp)
        {
            if (exp.CashFlowCategory != null && exp.CashFlowCategory.GeneralTaxCategory != GeneralTaxExpenseCategory.NotApplicable)
            {
                return exp.CashFlowCategory.GeneralTaxCategory;
            }

            string name = exp.CashFlowCategory?.Name?.ToLower() ?? "";

            if (name.Contains("товар") || name.Contains("тмц") || name.Contains("матеріал") || name.Contains("сировин"))
                return GeneralTaxExpenseCategory.Materials;
            
            if (name.Contains("зарплат") || name.Contains("аванс") || name.Contains("виплат"))
                return GeneralTaxExpenseCategory.Salary;

            if (name.Contains("подат") || name.Contains("єсв") || name.Contains("пдфо") || name.Contains("вз") || name.Contains("збір"))
                return GeneralTaxExpenseCategory.TaxesAndEsv;

            return GeneralTaxExpenseCategory.Other;
        }

        /// <summary>
        /// With a counterparty name, the result is the name followed by the purpose in parentheses,
        /// and an empty purpose leaves the parentheses empty. Without one, the purpose is used, or
        /// a bank statement line with the transaction date.
        /// </summary>
        private static string BuildExpenseDocDetails(BankTransaction tx)
        {
            if (!string.IsNullOrWhiteSpace(tx.CounterpartyName))
            {
                return (tx.CounterpartyName + " (" + (!string.IsNullOrWhiteSpace(tx.Purpose) ? tx.Purpose : "") + ")").Trim();
            }
            return string.IsNullOrWhiteSpace(tx.Purpose) 
                ? $"Виписка банку від {tx.TransactionDate:dd.MM.yyyy}" 
                : tx.Purpose;
        }

    }

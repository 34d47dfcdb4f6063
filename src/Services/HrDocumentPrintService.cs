/*
 * Produces a printable file for a stored HR document and opens it. It picks the generator by
 * document type and gathers extra data where a type needs it: vacation records from the database,
 * a vacation balance, or a date range read from the notes. The file may be converted to PDF before
 * opening. Each print uses its own short-lived database context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Payroll;
using ElbeDor.Services.PdfTemplates;
using ElbeDor.Services.Export;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Services
{
    public class HrDocumentPrintService
    {
        /// <summary>
        /// A factory rather than a shared context, so each print gets a fresh context that is
        /// disposed when the print ends.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly VacationCalculationService _vacationService;
        private readonly IDocumentConverterService _docConverter;

        public HrDocumentPrintService(IDbContextFactory<AppDbContext> dbFactory, VacationCalculationService vacationService, IDocumentConverterService docConverter)
        {
            _dbFactory = dbFactory;
            _vacationService = vacationService;
            _docConverter = docConverter;
        }

        /// <summary>
        /// The employee and company come from the caller and are not reloaded; openAsPdf only
        /// changes which file is opened, not which generator runs.
        /// </summary>
        public async Task PrintDocumentAsync(GeneratedDocument doc, Company comp, Employee emp, bool openAsPdf = false)
        {
            // Disposed when the method returns, so the context handed to generators must not be
            // kept past their await.
            await using var db = await _dbFactory.CreateDbContextAsync();
            string? filePath = null;

            // Types without a case leave filePath null, so nothing is opened for them.
            switch (doc.Type)
            {
                case DocumentType.HireApplication:
                    filePath = await HireStatementDocxService.GenerateAsync(comp, emp, doc);
                    break;
                case DocumentType.HireOrder:
                    filePath = await HireOrderDocxService.GenerateAsync(comp, emp, doc, db);
                    break;
                case DocumentType.EmploymentContract:
                    filePath = await HireContractDocxService.GenerateAsync(comp, emp, doc);
                    break;
                case DocumentType.DismissalApplication:
                    filePath = await DismissalStatementDocxService.GenerateAsync(comp, emp, doc);
                    break;
                case DocumentType.DismissalOrder:
                    // Days are taken in priority order: a non-cancelled compensation vacation tied
                    // to this order, else the document's DurationDays, else the remaining vacation
                    // balance. For example, with no compensation record and DurationDays of 5, the
                    // order prints 5.
                    int daysCount = 0;
                    var compVacation = await db.VacationSchedules.AsNoTracking().FirstOrDefaultAsync(v => v.OrderDocumentId == doc.Id && v.LeaveType == LeaveType.Compensation && v.Status != VacationStatus.Cancelled);
                    if (compVacation != null) daysCount = compVacation.DaysCount;
                    else if (doc.DurationDays.HasValue) daysCount = doc.DurationDays.Value;
                    else daysCount = (await _vacationService.GetVacationBalanceAsync(emp.Id)).Remaining;

                    filePath = await DismissalOrderDocxService.GenerateAsync(comp, emp, doc, daysCount);
                    break;
                case DocumentType.VacationApplication:
                    filePath = await VacationStatementDocxService.GenerateAsync(comp, emp, doc, db);
                    break;
                case DocumentType.VacationOrder:
                    // The vacation may be matched by order document id or by order number; a null
                    // result is still passed to the generator. The unpaid variant below uses the
                    // same lookup.
                    var vacOrder = await db.VacationSchedules.Include(v => v.ApplicationDocument).FirstOrDefaultAsync(v => v.OrderDocumentId == doc.Id || v.OrderNumber == doc.DocumentNumber);
                    filePath = await VacationOrderDocxService.GenerateAsync(comp, emp, doc, vacOrder);
                    break;
                case DocumentType.UnpaidVacationApplication:
                    filePath = await VacationStatementDocxService.GenerateAsync(comp, emp, doc, db);
                    break;
                case DocumentType.UnpaidVacationOrder:
                    var unpaidVacOrder = await db.VacationSchedules.Include(v => v.ApplicationDocument).FirstOrDefaultAsync(v => v.OrderDocumentId == doc.Id || v.OrderNumber == doc.DocumentNumber);
                    filePath = await VacationOrderDocxService.GenerateAsync(comp, emp, doc, unpaidVacOrder);
                    break;
                case DocumentType.MobilizationOrder:
                case DocumentType.SuspensionContractOrder:
                    filePath = await MobilizationOrderDocxService.GenerateAsync(comp, emp, doc);
                    break;
                case DocumentType.AlimonyOrder:
                    filePath = await AlimonyOrderDocxService.GenerateAsync(comp, emp, doc);
                    break;
                case DocumentType.SalaryCertificate:
                    // The three certificates read their period from the notes, falling back to the
                    // calendar year of CreatedAt.
                    var salCertRange = ParsePeriodFromNotes(doc.Notes, doc.CreatedAt);
                    // Null notes are replaced by a fixed default text before being passed on.
                    filePath = await SalaryCertificateDocxService.GenerateAsync(comp, emp, salCertRange.start, salCertRange.end, doc.DocumentNumber, doc.CreatedAt, doc.Notes ?? "За місцем вимоги", db);
                    break;
                case DocumentType.IncomeCertificateSubsidy:
                    var incCertRange = ParsePeriodFromNotes(doc.Notes, doc.CreatedAt);
                    filePath = await IncomeCertificateSubsidyDocxService.GenerateAsync(comp, emp, incCertRange.start, incCertRange.end, doc.DocumentNumber, doc.CreatedAt, db);
                    break;
                case DocumentType.InsuranceCertificate:
                    var insCertRange = ParsePeriodFromNotes(doc.Notes, doc.CreatedAt);
                    filePath = await InsuranceCertificateDocxService.GenerateAsync(comp, emp, insCertRange.start, insCertRange.end, doc.DocumentNumber, doc.CreatedAt, db);
                    break;
            }

            // An empty path also counts as no file, so neither conversion nor opening happens.
            if (!string.IsNullOrEmpty(filePath))
            {
                string targetPath = filePath;
                if (openAsPdf)
                {
                    // The converter's returned path is what gets opened, so the DOCX is shown only
                    // when openAsPdf is false.
                    targetPath = _docConverter.ConvertDocxToPdf(filePath, null);
                }

                await FileLauncherService.OpenAsync(targetPath, doc.DocumentName);
            }
        }

        /// <summary>
        /// Returns the first two dd.MM.yyyy dates found in the notes as start and end, in the order
        /// they appear.
        /// </summary>
        private static (DateTime start, DateTime end) ParsePeriodFromNotes(string? notes, DateTime fallbackDate)
        {
            // Default fallback: whole year of fallbackDate
            DateTime periodStart = new DateTime(fallbackDate.Year, 1, 1);
            // Both bounds start as the whole calendar year of fallbackDate, so notes with only one
            // date keep January 1 to December 31 of that year.
            DateTime periodEnd = new DateTime(fallbackDate.Year, 12, 31);

            if (!string.IsNullOrEmpty(notes))
            {
                // Two-digit day and month with a four-digit year only; a date written with single
                // digits does not match, and any third date is ignored.
                var matches = System.Text.RegularExpressions.Regex.Matches(notes, @"\d{2}\.\d{2}\.\d{4}");
                // With fewer than two matches both fallback bounds are kept, so the range never
                // mixes a fallback start with a parsed end for this reason.
                if (matches.Count >= 2)
                {
                    // The text is read as day.month.year whatever the culture. A failed parse keeps
                    // the fallback for that end only.
                    if (DateTime.TryParseExact(matches[0].Value, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime p1Start))
                        periodStart = p1Start;
                    if (DateTime.TryParseExact(matches[1].Value, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime p1End))
                        periodEnd = p1End;
                }
            }
            return (periodStart, periodEnd);
        }
    }
}

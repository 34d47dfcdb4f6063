/*
 * Loads one company's monthly payroll records from the database and turns them into report files:
 * form P-7 as Excel or PDF and report P-10 as XML or Excel. Each generator reads the company by id
 * and fetches the period's payrolls through GetPayrollsForPeriodAsync, so all four share the same
 * filter and name ordering, then writes totals and per-employee rows and returns the path of the
 * file it wrote. The P-7 Excel sheet follows the same sections, totals and rate-label rule as the
 * PDF template, while the PDF and XML bodies are produced by the template classes. Three
 * generators write to the user's Documents folder; the P-10 Excel file goes to a relative path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Infrastructure;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Services.PdfTemplates;
using ElbeDor.Services.XmlTemplates;

namespace ElbeDor.Services
{
    /// <summary>
    /// Holds only the injected database context; every method queries it anew, so each report
    /// reflects the data at the moment of the call.
    /// </summary>
    public class ReportingService
    {
        private readonly AppDbContext _db;

        public ReportingService(AppDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Filters by company, month and year and loads Employee so names are available to every
        /// report. Rows without an Employee sort as an empty name; a period with no records gives
        /// an empty list rather than null.
        /// </summary>
        public async Task<List<MonthlyPayroll>> GetPayrollsForPeriodAsync(int companyId, int month, int year)
        {
            return await _db.MonthlyPayrolls
                .Include(x => x.Employee)
                .Where(x => x.CompanyId == companyId && x.Month == month && x.Year == year)
                .OrderBy(x => x.Employee != null ? x.Employee.FullName : "")
                .ToListAsync();
        }

        public async Task<string> GenerateFormP7ExcelAsync(int companyId, int month, int year)
        {
            // A missing company falls back to a new default Company, so the sheet still builds
            // with whatever name and tax id that object carries.
            var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId) ?? new Company();
            var payrolls = await GetPayrollsForPeriodAsync(companyId, month, year);

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Same cleaning as the PDF template, so the Excel and PDF files share a name stem and
            // differ only in extension.
            string safeName = string.Concat((company.Name ?? "Company").Split(System.IO.Path.GetInvalidFileNameChars())).Replace("\"", "").Trim();
            string fileName = System.IO.Path.Combine(folder, $"Форма_П7_{safeName}_{month:D2}_{year}.xlsx");

            // The using declaration disposes the workbook when the method returns, after SaveAs
            // has run.
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("Форма П-7");

            ws.Cell("D1").Value = "Типова форма N П-7 (Додаток 7 до Методичних рекомендацій N 13)";
            ws.Cell("D1").Style.Font.Bold = true;
            ws.Cell("D1").Style.Font.FontSize = 11;

            // WrapText makes the embedded line breaks display as separate lines inside the cell.
            ws.Cell("A3").Value = "ЗАТВЕРДЖЕНО\nнаказом Держкомстату України\nвід 5 грудня 2008 р. N 489";
            ws.Cell("A3").Style.Alignment.WrapText = true;
            ws.Cell("A3").Style.Font.FontSize = 9;

            ws.Range("A6:E6").Merge();
            ws.Cell("A6").Value = company.Name;
            ws.Cell("A6").Style.Font.Bold = true;
            ws.Range("A6:E6").Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            ws.Range("A7:E7").Merge();
            ws.Cell("A7").Value = "Найменування підприємства (установи, організації)";
            ws.Cell("A7").Style.Font.FontSize = 8;
            ws.Cell("A7").Style.Font.Italic = true;

            ws.Cell("G3").Value = "Код ЄДРПОУ";
            ws.Cell("G3").Style.Font.FontSize = 8;
            ws.Cell("G4").Value = company.TaxId;
            ws.Range("G3:G4").Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            ws.Range("A9:H9").Merge();
            ws.Cell("A9").Value = $"РОЗРАХУНКОВО-ПЛАТІЖНА ВІДОМІСТЬ (зведена)\nза {month:D2}.{year} року";
            ws.Cell("A9").Style.Font.Bold = true;
            ws.Cell("A9").Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Column layout: A item number, B label with C left empty, D accrual amount; then E
            // number, F label with G empty, H deduction amount.
            ws.Cell("A11").Value = "№";
            ws.Cell("B11").Value = "Нараховано за видами оплат";
            ws.Cell("D11").Value = "Сума, грн";
            ws.Cell("E11").Value = "№";
            ws.Cell("F11").Value = "Утримано / виплачено";
            ws.Cell("H11").Value = "Сума, грн";

            var headerRange = ws.Range("A11:H11");
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            decimal totalGross = payrolls.Sum(p => p.GrossSalary);
            // Summed per payroll in one pass, this equals the PDF's PIT + levy + advance + alimony
            // total.
            decimal totalDeductions = payrolls.Sum(p => p.Pdfo + p.Vz + p.AdvanceAmount + p.AlimonyAmount);
            decimal totalNet = payrolls.Sum(p => p.NetSalary);
            decimal totalEsv = payrolls.Sum(p => p.Esv + p.EsvDiff);

            // The four paired item lines fill rows 12 to 15 and the totals land on row 16.
            int currentRow = 12;
            decimal salaryWorked = payrolls.Sum(p => p.SalaryForWorkedDays);
            // First positive applied rate in list order, else the TaxConstants default, the same
            // rule the PDF template uses so both labels agree.
            decimal pdfoRate = payrolls.FirstOrDefault(p => p.AppliedPdfoRate > 0)?.AppliedPdfoRate ?? TaxConstants.PdfoRate;
            decimal vzRate = payrolls.FirstOrDefault(p => p.AppliedVzRate > 0)?.AppliedVzRate ?? TaxConstants.MilitaryTaxRate;
            decimal suppl = payrolls.Sum(p => p.MinWageSupplement + p.IndexationAmount);
            decimal vacTotal = payrolls.Sum(p => p.VacationPay + p.VacationCompensation);
            decimal sickTotal = payrolls.Sum(p => p.SickPayEmployer + p.SickPayPfu);
            decimal advTotal = payrolls.Sum(p => p.AdvanceAmount);
            decimal pitTotal = payrolls.Sum(p => p.Pdfo);
            decimal vzTotal = payrolls.Sum(p => p.Vz);
            decimal alimTotal = payrolls.Sum(p => p.AlimonyAmount);

            // "0.00" shows two decimals without grouping while the cell keeps its numeric value,
            // so sums in Excel still work.
            ws.Cell(currentRow, 1).Value = "1."; ws.Cell(currentRow, 2).Value = "Оплата за окладом (відпрацьований час)"; ws.Cell(currentRow, 4).Value = salaryWorked; ws.Cell(currentRow, 4).Style.NumberFormat.Format = "0.00";
            ws.Cell(currentRow, 5).Value = "1."; ws.Cell(currentRow, 6).Value = "Видано аванс за I-у половину місяця"; ws.Cell(currentRow, 8).Value = advTotal; ws.Cell(currentRow, 8).Style.NumberFormat.Format = "0.00";
            currentRow++;

            ws.Cell(currentRow, 1).Value = "2."; ws.Cell(currentRow, 2).Value = "Доплати, індексація, надбавки"; ws.Cell(currentRow, 4).Value = suppl; ws.Cell(currentRow, 4).Style.NumberFormat.Format = "0.00";
            ws.Cell(currentRow, 5).Value = "2."; ws.Cell(currentRow, 6).Value = $"ПДФО ({pdfoRate:0.##}%)"; ws.Cell(currentRow, 8).Value = pitTotal; ws.Cell(currentRow, 8).Style.NumberFormat.Format = "0.00";
            currentRow++;

            ws.Cell(currentRow, 1).Value = "3."; ws.Cell(currentRow, 2).Value = "Відпускні та компенсації"; ws.Cell(currentRow, 4).Value = vacTotal; ws.Cell(currentRow, 4).Style.NumberFormat.Format = "0.00";
            ws.Cell(currentRow, 5).Value = "3."; ws.Cell(currentRow, 6).Value = $"Військовий збір ({vzRate:0.##}%)"; ws.Cell(currentRow, 8).Value = vzTotal; ws.Cell(currentRow, 8).Style.NumberFormat.Format = "0.00";
            currentRow++;

            ws.Cell(currentRow, 1).Value = "4."; ws.Cell(currentRow, 2).Value = "Оплата тимчасової непрацездатності"; ws.Cell(currentRow, 4).Value = sickTotal; ws.Cell(currentRow, 4).Style.NumberFormat.Format = "0.00";
            ws.Cell(currentRow, 5).Value = "4."; ws.Cell(currentRow, 6).Value = "Аліменти та інші утримання"; ws.Cell(currentRow, 8).Value = alimTotal; ws.Cell(currentRow, 8).Style.NumberFormat.Format = "0.00";
            currentRow++;

            // Labels are merged across A:C and E:G so they cover the number and label columns,
            // leaving amounts in D and H.
            ws.Cell(currentRow, 1).Value = "ВСЬОГО НАРАХОВАНО:"; ws.Range($"A{currentRow}:C{currentRow}").Merge(); ws.Range($"A{currentRow}:C{currentRow}").Style.Font.Bold = true;
            ws.Cell(currentRow, 4).Value = totalGross; ws.Cell(currentRow, 4).Style.NumberFormat.Format = "0.00"; ws.Cell(currentRow, 4).Style.Font.Bold = true;
            ws.Cell(currentRow, 5).Value = "ВСЬОГО УТРИМАНО ТА ВИПЛАЧЕНО:"; ws.Range($"E{currentRow}:G{currentRow}").Merge(); ws.Range($"E{currentRow}:G{currentRow}").Style.Font.Bold = true;
            ws.Cell(currentRow, 8).Value = totalDeductions; ws.Cell(currentRow, 8).Style.NumberFormat.Format = "0.00"; ws.Cell(currentRow, 8).Style.Font.Bold = true;
            ws.Range($"A{currentRow}:H{currentRow}").Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            // Skipping a row leaves a blank line, putting net pay on row 18 and ESV on row 19.
            currentRow += 2;

            // The label is merged across A:D and the value sits in E.
            ws.Cell(currentRow, 1).Value = "СУМА ДО ВИПЛАТИ (на руки):"; ws.Range($"A{currentRow}:D{currentRow}").Merge(); ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 5).Value = totalNet; ws.Cell(currentRow, 5).Style.NumberFormat.Format = "0.00"; ws.Cell(currentRow, 5).Style.Font.Bold = true;
            currentRow++;

            ws.Cell(currentRow, 1).Value = "Нараховано ЄСВ роботодавця:"; ws.Range($"A{currentRow}:D{currentRow}").Merge(); ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 5).Value = totalEsv; ws.Cell(currentRow, 5).Style.NumberFormat.Format = "0.00"; ws.Cell(currentRow, 5).Style.Font.Bold = true;
            // Another blank row: the section title lands on row 21, the employee header on 22 and
            // the first employee on 23.
            currentRow += 2;

            ws.Cell(currentRow, 1).Value = "Поіменний розрахунок по працівниках:";
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontSize = 9;
            currentRow++;

            ws.Cell(currentRow, 1).Value = "№";
            ws.Cell(currentRow, 2).Value = "ПІБ";
            ws.Cell(currentRow, 3).Value = "Нараховано";
            ws.Cell(currentRow, 4).Value = "Податки (ПДФО+ВЗ)";
            ws.Cell(currentRow, 5).Value = "Аванс";
            ws.Cell(currentRow, 6).Value = "До виплати";

            // The employee table uses only columns A to F, unlike the eight-column summary above.
            var empHeader = ws.Range(currentRow, 1, currentRow, 6);
            empHeader.Style.Font.Bold = true;
            empHeader.Style.Fill.BackgroundColor = XLColor.LightGray;
            empHeader.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            empHeader.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            empHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            currentRow++;

            // Example: with three payrolls employees fill rows 23 to 25, and after the loop's last
            // increment and the += 2 the signature lines go to row 28.
            int idx = 1;
            foreach (var p in payrolls)
            {
                ws.Cell(currentRow, 1).Value = idx++;
                ws.Cell(currentRow, 2).Value = p.Employee?.FullName ?? "Працівник";
                ws.Cell(currentRow, 3).Value = p.GrossSalary; ws.Cell(currentRow, 3).Style.NumberFormat.Format = "0.00";
                ws.Cell(currentRow, 4).Value = p.Pdfo + p.Vz; ws.Cell(currentRow, 4).Style.NumberFormat.Format = "0.00";
                ws.Cell(currentRow, 5).Value = p.AdvanceAmount; ws.Cell(currentRow, 5).Style.NumberFormat.Format = "0.00";
                ws.Cell(currentRow, 6).Value = p.NetSalary; ws.Cell(currentRow, 6).Style.NumberFormat.Format = "0.00";
                ws.Cell(currentRow, 6).Style.Font.Bold = true;
                // Only an outside border is drawn around each employee row, so inner vertical
                // lines appear in the header alone.
                ws.Range(currentRow, 1, currentRow, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                currentRow++;
            }

            currentRow += 2;
            ws.Cell(currentRow, 1).Value = "Керівник: ____________________";
            ws.Cell(currentRow, 4).Value = "Головний бухгалтер: ____________________";

            // Widths are fitted after every cell is written, so the longest content in each column
            // sets its width.
            ws.Columns().AdjustToContents();
            workbook.SaveAs(fileName);
            return fileName;
        }

        /// <summary>
        /// Uses the same company fallback and payroll query as the Excel variant; layout and choice
        /// of path are left to FormP7PdfTemplate.
        /// </summary>
        public async Task<string> GenerateFormP7PdfAsync(int companyId, int month, int year)
        {
            var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId) ?? new Company();
            var payrolls = await GetPayrollsForPeriodAsync(companyId, month, year);
            return FormP7PdfTemplate.GeneratePdf(company, payrolls, month, year);
        }

        /// <summary>
        /// The XML text comes from ZvitP10XmlTemplate and is saved to Documents. The name holds
        /// only month and year, so a later run for the same period, for any company, replaces the
        /// earlier file because WriteAllTextAsync overwrites.
        /// </summary>
        public async Task<string> GenerateZvitP10XmlAsync(int companyId, int month, int year)
        {
            var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId) ?? new Company();
            var payrolls = await GetPayrollsForPeriodAsync(companyId, month, year);
            string xml = ZvitP10XmlTemplate.GenerateXml(company, payrolls, month, year);
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string fileName = System.IO.Path.Combine(folder, $"P10_Zvit_{month:D2}_{year}.xml");
            await System.IO.File.WriteAllTextAsync(fileName, xml);
            return fileName;
        }
        public async Task<string> GenerateZvitP10ExcelAsync(int companyId, int month, int year)
        {
            // No fallback here: company may be null, and the ?. in the header lines then prints
            // empty text after each label.
            var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId);
            var payrolls = await GetPayrollsForPeriodAsync(companyId, month, year);

            // A relative name, resolved against the process's current working directory at save
            // time, and returned as is, so the caller receives a relative path.
            string fileName = $"Zvit_P10_{month:00}_{year}.xlsx";

            using var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.Worksheets.Add("Зведений звіт П-10");

            ws.Cell("A1").Value = "ЗВІД ПРО НАРАХОВАНУ ЗАРОБІТНУ ПЛАТУ (Форма № П-10)";
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 12;

            ws.Cell("A2").Value = $"Платник: {company?.Name}";
            ws.Cell("A3").Value = $"ЄДРПОУ/ІПН: {company?.TaxId}";
            ws.Cell("A4").Value = $"Період: {month:00}.{year} р.";

            ws.Cell("A6").Value = "№ п/п";
            ws.Cell("B6").Value = "Код доходу";
            ws.Cell("C6").Value = "Код ТЗПу";
            ws.Cell("D6").Value = "Сума нарахованого доходу (грн)";
            ws.Cell("E6").Value = "Сума ПДФО (грн)";
            ws.Cell("F6").Value = "Сума ВЗ (грн)";
            ws.Cell("G6").Value = "Сума ЄСВ роботодавця (грн)";

            var headerRange = ws.Range("A6:G6");
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
            headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

            // Data rows start at row 7, under the header on row 6, and the running totals are
            // accumulated inside the loop.
            int row = 7;
            decimal totalGross = 0, totalPdfo = 0, totalVz = 0, totalEsv = 0;

            foreach (var p in payrolls)
            {
                // row - 6 yields a 1-based sequence: row 7 gets 1, row 8 gets 2.
                ws.Cell(row, 1).Value = row - 6;
                // Both code columns receive the same fixed text on every row, whatever the payroll
                // holds.
                ws.Cell(row, 2).Value = "101";
                ws.Cell(row, 3).Value = "2110";
                ws.Cell(row, 4).Value = p.GrossSalary;
                ws.Cell(row, 5).Value = p.Pdfo;
                ws.Cell(row, 6).Value = p.Vz;
                // ESV includes EsvDiff, matching the P-7 reports.
                ws.Cell(row, 7).Value = p.Esv + p.EsvDiff;

                totalGross += p.GrossSalary;
                totalPdfo += p.Pdfo;
                totalVz += p.Vz;
                totalEsv += p.Esv + p.EsvDiff;
                row++;
            }

            // The total row follows the last data row directly; with an empty list it lands on row
            // 7 with all totals zero.
            ws.Cell(row, 1).Value = "Разом:";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 4).Value = totalGross;
            ws.Cell(row, 5).Value = totalPdfo;
            ws.Cell(row, 6).Value = totalVz;
            ws.Cell(row, 7).Value = totalEsv;

            var totalRow = ws.Range($"A{row}:G{row}");
            totalRow.Style.Font.Bold = true;
            totalRow.Style.Border.TopBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;

            ws.Columns().AdjustToContents();
            wb.SaveAs(fileName);
            return fileName;
        }


    }
}

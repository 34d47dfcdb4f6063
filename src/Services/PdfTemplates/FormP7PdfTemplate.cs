/*
 * Renders the monthly consolidated payroll statement (form P-7) for one company as an A4 PDF in
 * the user's Documents folder and returns the file's path. The method first derives a file name,
 * the tax rates printed in two labels and a set of column totals from the payroll list. It then
 * describes the page with QuestPDF's fluent layout: a header with the form title, company block
 * and period; a content column with the paired accrual/deduction summary, net pay, employer ESV
 * and a per-employee table; and a footer with signature lines. Employee rows appear in the order
 * the list is passed in, and an empty list still yields a document with zero totals and default
 * rates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ElbeDor.Domain;
using ElbeDor.Services.XmlTemplates;

namespace ElbeDor.Services.PdfTemplates
{
    /// <summary>
    /// Holds no fields, so each call works only from its own arguments.
    /// </summary>
    public static class FormP7PdfTemplate
    {
        /// <summary>
        /// Both company and payrolls are dereferenced without checks, so neither may be null; month
        /// is printed with two digits everywhere, for example 3 becomes "03".
        /// </summary>
        public static string GeneratePdf(Company company, List<MonthlyPayroll> payrolls, int month, int year)
        {
            // The output folder is whatever the operating system reports as the current user's
            // Documents folder.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Splitting on the platform's invalid file-name characters and joining the pieces
            // drops those characters, then double quotes are removed and outer spaces trimmed; a
            // null name becomes "Company". Example: `ТОВ "Альфа" ` turns into `ТОВ Альфа`.
            string safeName = string.Concat((company.Name ?? "Company").Split(Path.GetInvalidFileNameChars())).Replace("\"", "").Trim();
            // The name carries only the cleaned company name, two-digit month and year, so the
            // same company and period always map to the same path.
            string fileName = Path.Combine(folder, $"Форма_П7_{safeName}_{month:D2}_{year}.pdf");

            // The label rate is the first positive AppliedPdfoRate in list order, falling back to
            // the TaxConstants default when no payroll has one, which includes an empty list.
            // Example: rates 0, 18, 19.5 give 18.
            decimal appliedPdfo = payrolls.FirstOrDefault(p => p.AppliedPdfoRate > 0)?.AppliedPdfoRate ?? TaxConstants.PdfoRate;
            // Same first-positive-else-default rule for the military levy rate label.
            decimal appliedVz = payrolls.FirstOrDefault(p => p.AppliedVzRate > 0)?.AppliedVzRate ?? TaxConstants.MilitaryTaxRate;

            // The printed grand total is taken straight from GrossSalary, not added up from the
            // four accrual lines shown in the table.
            decimal totalGross = payrolls.Sum(p => p.GrossSalary);
            decimal totalSalaryForWorkedDays = payrolls.Sum(p => p.SalaryForWorkedDays);
            // Each summary line merges related fields: minimum-wage top-up with indexation here,
            // vacation pay with compensation and the employer's with the PFU part of sick pay
            // below.
            decimal totalSupplements = payrolls.Sum(p => p.MinWageSupplement + p.IndexationAmount);
            decimal totalVacation = payrolls.Sum(p => p.VacationPay + p.VacationCompensation);
            decimal totalSick = payrolls.Sum(p => p.SickPayEmployer + p.SickPayPfu);
            decimal totalAdvance = payrolls.Sum(p => p.AdvanceAmount);
            decimal totalPit = payrolls.Sum(p => p.Pdfo);
            decimal totalMilitary = payrolls.Sum(p => p.Vz);
            decimal totalAlimony = payrolls.Sum(p => p.AlimonyAmount);
            // The deductions total counts the advance already paid together with withheld tax and
            // alimony. Example: PIT 1800 + levy 150 + advance 4000 + alimony 0 = 5950.
            decimal totalDeductions = totalPit + totalMilitary + totalAdvance + totalAlimony;
            decimal totalNet = payrolls.Sum(p => p.NetSalary);
            // Employer ESV adds EsvDiff on top of Esv for every payroll.
            decimal totalEsv = payrolls.Sum(p => p.Esv + p.EsvDiff);

            // Document.Create only describes the layout; nothing is written until
            // GeneratePdf(fileName) at the end of this chain renders and saves it.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.2f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // This style applies to every text element on the page unless a call such as
                    // FontSize(7) overrides it locally.
                    page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial"));

                    // Header and footer content is drawn on every page, so the company block and
                    // signatures repeat when the employee table runs onto more pages.
                    page.Header().Column(col =>
                    {
                        col.Item().AlignRight().Text("Типова форма N П-7").FontSize(9.5f).Bold();
                        col.Item().AlignRight().Text("ЗАТВЕРДЖЕНО\nнаказом Держкомстату України\nвід 5 грудня 2008 р. N 489").FontSize(7);

                        col.Item().PaddingTop(6).Row(row =>
                        {
                            row.RelativeItem(3).Column(c =>
                            {
                                c.Item().BorderBottom(1).PaddingBottom(2).Text("ФОП / ТОВ " + company.Name).Bold();
                                c.Item().Text("Найменування підприємства (установи, організації)").FontSize(7).Italic();
                            });
                            // A two-column grid filled left to right, so label and value cells
                            // alternate: tax code, then filling date.
                            row.RelativeItem(2).AlignRight().Table(t =>
                            {
                                t.ColumnsDefinition(cd => { cd.RelativeColumn(); cd.RelativeColumn(); });
                                t.Cell().Border(0.5f).Padding(2).Text("Код ЄДРПОУ").FontSize(7);
                                t.Cell().Border(0.5f).Padding(2).Text(company.TaxId).Bold().FontSize(8);
                                t.Cell().Border(0.5f).Padding(2).Text("Дата заповнення").FontSize(7);
                                // The filling date is the machine's current date at generation
                                // time, independent of the reporting month and year.
                                t.Cell().Border(0.5f).Padding(2).Text(DateTime.Today.ToString("dd.MM.yyyy")).FontSize(8);
                            });
                        });

                        col.Item().PaddingVertical(8).AlignCenter().Text(
                            $"РОЗРАХУНКОВО-ПЛАТІЖНА ВІДОМІСТЬ (зведена)\nза {month:D2}.{year} року").Bold().FontSize(11.5f);
                    });

                    page.Content().Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            // Six columns: item number, label and amount for accruals, then the
                            // same three for deductions; the 18-point constant columns hold the
                            // item numbers.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(18);
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(2);
                                columns.ConstantColumn(18);
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(2);
                            });

                            // QuestPDF repeats a table's header rows on each page the table spans.
                            table.Header(header =>
                            {
                                header.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text("№").Bold();
                                header.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text("Нараховано за видами оплат").Bold();
                                header.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text("Сума, грн").Bold();
                                header.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text("№").Bold();
                                header.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text("Утримано / виплачено").Bold();
                                header.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text("Сума, грн").Bold();
                            });

                            // Колонка 1
                            table.Cell().Border(0.5f).Padding(3).Text("1.");
                            // Cells are placed in reading order, so each visual row is three
                            // accrual cells followed by three deduction cells; adding or dropping
                            // one cell shifts every later cell into the wrong column.
                            table.Cell().Border(0.5f).Padding(3).Text("Оплата за окладом (відпрацьований час)");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalSalaryForWorkedDays.ToString("N2"));

                            // Колонка 2
                            table.Cell().Border(0.5f).Padding(3).Text("1.");
                            table.Cell().Border(0.5f).Padding(3).Text("Видано аванс за I-у половину місяця");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalAdvance.ToString("N2"));

                            // Колонка 1
                            table.Cell().Border(0.5f).Padding(3).Text("2.");
                            table.Cell().Border(0.5f).Padding(3).Text("Доплати, індексація, надбавки");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalSupplements.ToString("N2"));

                            // Колонка 2
                            table.Cell().Border(0.5f).Padding(3).Text("2.");
                            // "0.##" prints up to two decimals without trailing zeros, using the
                            // current culture's separator: 18 gives "18%", 1.5 gives "1.5%".
                            table.Cell().Border(0.5f).Padding(3).Text($"ПДФО ({appliedPdfo:0.##}%)");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalPit.ToString("N2"));

                            // Колонка 1
                            table.Cell().Border(0.5f).Padding(3).Text("3.");
                            table.Cell().Border(0.5f).Padding(3).Text("Відпускні та компенсації");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalVacation.ToString("N2"));

                            // Колонка 2
                            table.Cell().Border(0.5f).Padding(3).Text("3.");
                            table.Cell().Border(0.5f).Padding(3).Text($"Військовий збір ({appliedVz:0.##}%)");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalMilitary.ToString("N2"));

                            // Колонка 1
                            table.Cell().Border(0.5f).Padding(3).Text("4.");
                            table.Cell().Border(0.5f).Padding(3).Text("Оплата тимчасової непрацездатності");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalSick.ToString("N2"));

                            // Колонка 2
                            table.Cell().Border(0.5f).Padding(3).Text("4.");
                            table.Cell().Border(0.5f).Padding(3).Text("Аліменти та інші утримання");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(totalAlimony.ToString("N2"));

                            // Підсумки
                            table.Cell().ColumnSpan(2).Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).Text("ВСЬОГО НАРАХОВАНО:").Bold();
                            // The label above spans two columns and this amount takes the third,
                            // so together with the deduction pair that follows the totals row
                            // fills exactly six columns.
                            table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(totalGross.ToString("N2")).Bold();
                            table.Cell().ColumnSpan(2).Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).Text("ВСЬОГО УТРИМАНО ТА ВИПЛАЧЕНО:").Bold();
                            table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(totalDeductions.ToString("N2")).Bold();
                        });

                        // Two equal columns side by side: the net amount to hand out and the
                        // employer ESV.
                        col.Item().PaddingTop(8).Table(t =>
                        {
                            t.ColumnsDefinition(cd => { cd.RelativeColumn(); cd.RelativeColumn(); });
                            // N2 formats with two decimals and the current culture's group
                            // separator.
                            t.Cell().Border(0.5f).Padding(4).Text($"СУМА ДО ВИПЛАТИ (на руки): {totalNet:N2} грн").Bold();
                            t.Cell().Border(0.5f).Padding(4).Text($"Нараховано ЄСВ роботодавця: {totalEsv:N2} грн").Bold();
                        });

                        col.Item().PaddingTop(12).Text("Поіменний розрахунок по працівниках:").Bold().FontSize(9);

                        col.Item().PaddingTop(3).Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.ConstantColumn(18); cd.RelativeColumn(3.5f);
                                cd.RelativeColumn(2); cd.RelativeColumn(2);
                                cd.RelativeColumn(2); cd.RelativeColumn(2.2f);
                            });

                            t.Header(h =>
                            {
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(2).AlignCenter().Text("№").Bold();
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(2).Text("ПІБ").Bold();
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(2).AlignCenter().Text("Нараховано").Bold();
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(2).AlignCenter().Text("Податки").Bold();
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(2).AlignCenter().Text("Аванс").Bold();
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(2).AlignCenter().Text("До виплати").Bold();
                            });

                            // Numbering starts at 1 and follows list order, so the caller's sort
                            // decides each employee's number.
                            int idx = 1;
                            foreach (var p in payrolls)
                            {
                                t.Cell().Border(0.5f).Padding(2).AlignCenter().Text(idx++.ToString());
                                // A payroll without a loaded Employee prints the placeholder
                                // "Працівник" instead of a name.
                                t.Cell().Border(0.5f).Padding(2).Text(p.Employee?.FullName ?? "Працівник");
                                t.Cell().Border(0.5f).Padding(2).AlignRight().Text(p.GrossSalary.ToString("N2"));
                                // The taxes column shows PIT plus military levy; the advance has
                                // its own column and only net pay is bold.
                                t.Cell().Border(0.5f).Padding(2).AlignRight().Text((p.Pdfo + p.Vz).ToString("N2"));
                                t.Cell().Border(0.5f).Padding(2).AlignRight().Text(p.AdvanceAmount.ToString("N2"));
                                t.Cell().Border(0.5f).Padding(2).AlignRight().Text(p.NetSalary.ToString("N2")).Bold();
                            }
                        });
                    });

                    page.Footer().Column(col =>
                    {
                        col.Item().PaddingTop(12).Row(row =>
                        {
                            row.RelativeItem().Text("Керівник: ____________________");
                            row.RelativeItem().AlignRight().Text("Головний бухгалтер: ____________________");
                        });
                    });
                });
            }).GeneratePdf(fileName);

            // The full path is returned so the caller can open or attach the generated file.
            return fileName;
        }
    }
}

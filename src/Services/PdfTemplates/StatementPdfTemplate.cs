/*
 * Prints the monthly statement of accruals and withholdings as a landscape A4 PDF in the user's
 * Documents folder, then opens it through FileLauncherService. The page header carries the company
 * and the period; the body is one nine-column table. The column titles include the PDFO and VZ
 * rates taken from the payrolls, and each payroll adds one row. A totals row recomputes each
 * column over the whole list with the same formulas the rows use, so rows and totals agree. Only
 * the final open is awaited; building and writing the PDF run synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Domain;
using ElbeDor.Services.Export;
using ElbeDor.Services.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Prints the statement of accruals and withholdings that PayrollStatementSection shows (per employee: gross, PDFO,
/// VZ, withholdings, net income, ESV; company totals) to a landscape PDF in Documents and opens it.
/// </summary>
public static class StatementPdfTemplate
{
    /// <summary>
    /// company and payrolls must be non-null. An empty list still prints the header, a totals row
    /// of zeros and "Працівників: 0", and the rate labels then fall back to the constants.
    /// </summary>
    public static async Task PrintAsync(Company company, List<MonthlyPayroll> payrolls, int month, int year)
    {
        // The file name is built from the safe company name plus the month padded to two digits
        // and the year, so month 3 gives "_03_".
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"Відомість_нарахувань_{FileNameHelper.ToSafeFileName(company.Name)}_{month:D2}_{year}.pdf");

        // The rate labels follow the section: the first positive rate, otherwise 18 and 5.
        decimal pdfoRate = payrolls.FirstOrDefault(p => p.AppliedPdfoRate > 0)?.AppliedPdfoRate ?? TaxConstants.PdfoRate;
        // The VZ rate follows the same rule as PDFO: it comes from the first payroll with a
        // positive rate.
        decimal vzRate = payrolls.FirstOrDefault(p => p.AppliedVzRate > 0)?.AppliedVzRate ?? TaxConstants.MilitaryTaxRate;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Text(company.Name).Bold().FontSize(11);
                    col.Item().Text("Код ЄДРПОУ/ІПН: " + company.TaxId).FontSize(8).FontColor(Colors.Grey.Darken1);
                    // The "\n" splits the centred title so the period sits on its own line.
                    col.Item().PaddingVertical(8).AlignCenter().Text($"ВІДОМІСТЬ НАРАХУВАНЬ І УТРИМАНЬ (податкове зведення)\nза {month:D2}.{year} року").Bold().FontSize(12);
                });

                page.Content().Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        // There are nine columns: a fixed 25-point number column, a name column
                        // four units wide, and seven columns two units wide.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(25);
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                        });

                        table.Header(h =>
                        {
                            // The nine titles must match the nine columns one-to-one. A rate of
                            // 1.5 prints as "ВЗ (1.5%)" because of "0.##".
                            foreach (var title in new[] { "№", "Працівник", "РНОКПП", "Нараховано", $"ПДФО ({pdfoRate:0.##}%)", $"ВЗ ({vzRate:0.##}%)", "Разом утримань", "Чистий дохід", "ЄСВ нарахування" })
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text(title).Bold();
                        });

                        int idx = 1;
                        foreach (var p in payrolls)
                        {
                            // Name and position are taken as the section shows them.
                            var name = !string.IsNullOrWhiteSpace(p.Employee?.FullName) ? p.Employee.FullName
                                : !string.IsNullOrWhiteSpace(p.Employee?.Person?.FullName) ? p.Employee.Person.FullName : "—";
                            var position = p.Employee?.Position ?? "";

                            // The post-increment numbers the rows 1, 2, 3… in list order.
                            table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(idx++.ToString());
                            table.Cell().Border(0.5f).Padding(3).Text(t =>
                            {
                                t.Span(name).Bold();
                                // The position, when present, goes on a second, smaller grey line
                                // under the bold name.
                                if (!string.IsNullOrEmpty(position)) t.Span("\n" + position).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            });
                            table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(p.Employee?.Person?.TaxId ?? "—");
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(p.GrossSalary.ToString("N2"));
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(p.Pdfo.ToString("N2"));
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(p.Vz.ToString("N2"));
                            // Withholdings are Pdfo + Vz, and net income is gross minus both.
                            // Gross 10 000, Pdfo 1 800 and Vz 500 give withholdings of 2 300 and
                            // net income of 7 700.
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text((p.Pdfo + p.Vz).ToString("N2"));
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text((p.GrossSalary - p.Pdfo - p.Vz).ToString("N2")).Bold();
                            // The ESV cell shows Esv plus EsvDiff combined.
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text((p.Esv + p.EsvDiff).ToString("N2"));
                        }

                        // The totals are summed from the raw payroll fields, and the derived
                        // totals (withholdings, net, ESV) use the same arithmetic as the rows.
                        decimal totalGross = payrolls.Sum(p => p.GrossSalary);
                        decimal totalPdfo = payrolls.Sum(p => p.Pdfo);
                        decimal totalVz = payrolls.Sum(p => p.Vz);
                        // ColumnSpan(3) covers the №, name and РНОКПП columns, so the six totals
                        // that follow fill the remaining six columns in order.
                        table.Cell().ColumnSpan(3).Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text("РАЗОМ ПО ПІДПРИЄМСТВУ:").Bold();
                        foreach (var total in new[] { totalGross, totalPdfo, totalVz, totalPdfo + totalVz, totalGross - totalPdfo - totalVz, payrolls.Sum(p => p.Esv + p.EsvDiff) })
                            table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(total.ToString("N2")).Bold();
                    });

                    // The count is the number of payroll rows, which is also the number of table
                    // rows above.
                    col.Item().PaddingTop(6).Text($"Працівників: {payrolls.Count}").FontSize(8).FontColor(Colors.Grey.Darken1);

                    col.Item().PaddingTop(20).Row(row =>
                    {
                        row.RelativeItem().Text("Керівник: ____________________");
                        row.RelativeItem().AlignRight().Text("Головний бухгалтер: ____________________");
                    });
                });
            });
        }).GeneratePdf(path);

        // Awaited so that the caller's task finishes only after the launcher has been asked to
        // open the new file.
        await FileLauncherService.OpenAsync(path, "Відомість нарахувань і утримань");
    }
}

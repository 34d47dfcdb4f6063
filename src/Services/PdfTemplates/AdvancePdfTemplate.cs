/*
 * Renders a pay sheet for advance payments as an A4 landscape PDF with QuestPDF and returns the
 * path of the written file. The page is built in one pass: a header with the company name and tax
 * ID, a bordered five-column table with one row per payroll entry in list order, and a footer with
 * the sum of all advance amounts. The file is written to the user's Documents folder and named
 * from the sanitized company name, the month and the year.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeDor.Domain;
using ElbeDor.Services.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ElbeDor.Services.PdfTemplates
{
    public static class AdvancePdfTemplate
    {
        public static string GeneratePdf(Company company, List<MonthlyPayroll> payrolls, int month, int year)
        {
            // The month is not zero-padded, so month 3 gives "_3_" in the name, and the same
            // company, month and year always produce the same path.
            var fileName = $"Відомість_Аванс_{FileNameHelper.ToSafeFileName(company.Name)}_{month}_{year}.pdf";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);

            QuestPDF.Fluent.Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    // Альбомная ориентация - наилучший вариант для больших платежных ведомостей
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                    page.Content().Column(col =>
                    {
                        // Шапка
                        col.Item().AlignRight().Text($"ФОП / ТОВ {company.Name}\nІПН: {company.TaxId}");
                        // The sheet number is always 1, and the period prints as month.year, so
                        // month 3 appears as "3." before the year.
                        col.Item().PaddingVertical(1, Unit.Centimetre).AlignCenter().Text($"ПЛАТІЖНА ВІДОМІСТЬ № 1\nна виплату авансу за {month}.{year} р.")
                           .FontSize(14).Bold();

                        // Таблица
                        col.Item().Table(table =>
                        {
                            // The number column is a fixed 30 points wide, and the other four
                            // columns share the remaining width 3:2:2:2, so the name column gets a
                            // third of it.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(30); // №
                                columns.RelativeColumn(3);  // ПІБ
                                columns.RelativeColumn(2);  // Должность
                                columns.RelativeColumn(2);  // Сумма
                                columns.RelativeColumn(2);  // Подпись
                            });

                            // QuestPDF repeats this header on every page when the table breaks
                            // across pages.
                            table.Header(header =>
                            {
                                header.Cell().Border(1).Padding(5).Text("№").Bold();
                                header.Cell().Border(1).Padding(5).Text("ПІБ працівника").Bold();
                                header.Cell().Border(1).Padding(5).Text("Посада").Bold();
                                header.Cell().Border(1).Padding(5).Text("Сума авансу (грн)").Bold();
                                header.Cell().Border(1).Padding(5).Text("Підпис про отримання").Bold();
                            });

                            int i = 1;
                            // Cells fill the table left to right, so each entry must add exactly
                            // five cells; a missing or extra cell shifts every row after it. An
                            // empty list leaves only the header, and the footer shows a zero
                            // total.
                            foreach (var item in payrolls)
                            {
                                table.Cell().Border(1).Padding(5).Text(i++.ToString());
                                // An entry with no employee prints a blank name and position.
                                table.Cell().Border(1).Padding(5).Text(item.Employee?.FullName ?? "");
                                table.Cell().Border(1).Padding(5).Text(item.Employee?.Position ?? "");
                                table.Cell().Border(1).Padding(5).Text(item.AdvanceAmount.ToString("N2"));
                                table.Cell().Border(1).Padding(5).Text("________________");
                            }
                        });

                        // Итоги
                        col.Item().PaddingTop(2, Unit.Centimetre).Row(row =>
                        {
                            // The total is summed from the same list as the rows, so it always
                            // matches the table above.
                            row.RelativeItem().Text($"Всього виплачено авансу на суму: {payrolls.Sum(x => x.AdvanceAmount):N2} грн").Bold();
                            row.RelativeItem().AlignRight().Text("Керівник: _________________");
                        });
                    });
                });
            }).GeneratePdf(path);

            return path;
        }
    }
}

/*
 * Renders a one-page A4 PDF notice about hiring an employee with QuestPDF, writes it to the user's
 * Documents folder and returns the path. The page holds a caption, a title, the insurer's name and
 * tax id, a one-row table with the employee's name, tax id and start date, and a signature line.
 */
using ElbeDor.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;

namespace ElbeDor.Services.PdfTemplates
{
    public static class DpsNotificationPdfTemplate
    {
        /// <summary>
        /// Both arguments are dereferenced without null checks, and company.Name must be non-null
        /// for StartsWith.
        /// </summary>
        public static string GeneratePdf(Company company, Employee emp)
        {
            string docsDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Only spaces become underscores; other characters stay as they are. Two employees
            // with the same FullName therefore map to the same path.
            string safeFileName = string.IsNullOrWhiteSpace(emp.FullName) ? "Працівник" : emp.FullName.Replace(" ", "_");
            string path = Path.Combine(docsDir, "Повідомлення_ДПС_" + safeFileName + ".pdf");

            var p = emp.Person;
            // A dash is shown when there is no person or no tax id.
            string personTaxId = p?.TaxId ?? "—";
            // A missing hire date prints today's date instead.
            string hireDateFormatted = emp.HireDate?.ToString("dd.MM.yyyy") ?? DateTime.Today.ToString("dd.MM.yyyy");

            // A name already starting with "ФОП" or "ТОВ" is kept as is. Otherwise the enum member
            // name is prefixed, so "Alpha" with type Fop becomes "Fop Alpha".
            string companyTitle = company.Name.StartsWith("ФОП", StringComparison.OrdinalIgnoreCase) || company.Name.StartsWith("ТОВ", StringComparison.OrdinalIgnoreCase)
                ? company.Name
                : $"{company.CompanyType} {company.Name}".Trim();

            // Composition and rendering both happen synchronously here; GeneratePdf writes the
            // file to path.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(10.5f).FontFamily("Times New Roman"));

                    page.Content().Column(col =>
                    {
                        col.Item().AlignRight().Text("Додаток до Постанови КМУ № 413\n(Повідомлення про прийняття на роботу)").FontSize(8.5f).Italic();

                        col.Item().PaddingVertical(1, Unit.Centimetre).AlignCenter().Text("ПОВІДОМЛЕННЯ\nпро прийняття працівника на роботу").FontSize(13).Bold();

                        col.Item().PaddingBottom(15).Text($"Найменування / ПІБ страхувальника: {companyTitle}\n" +
                                                      $"ІПН / ЄДРПОУ: {company.TaxId}");

                        col.Item().Table(table =>
                        {
                            // The number column is fixed at 30 points, and the remaining width is
                            // shared 3:2:2.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(30); // №
                                columns.RelativeColumn(3);   // ПІБ
                                columns.RelativeColumn(2);   // ІПН працівника
                                columns.RelativeColumn(2);   // Дата прийняття
                            });

                            table.Header(header =>
                            {
                                header.Cell().Border(1).Padding(5).Text("№").Bold();
                                header.Cell().Border(1).Padding(5).Text("ПІБ працівника").Bold();
                                header.Cell().Border(1).Padding(5).Text("ІПН працівника").Bold();
                                header.Cell().Border(1).Padding(5).Text("Дата початку роботи").Bold();
                            });

                            // Cells fill left to right, four per row in column order, which gives
                            // one data row numbered 1.
                            table.Cell().Border(1).Padding(5).Text("1");
                            table.Cell().Border(1).Padding(5).Text(emp.FullName);
                            table.Cell().Border(1).Padding(5).Text(personTaxId);
                            table.Cell().Border(1).Padding(5).Text(hireDateFormatted);
                        });

                        // The signature row's two relative items split the width equally.
                        col.Item().PaddingTop(3, Unit.Centimetre).Row(row =>
                        {
                            row.RelativeItem().Text("Керівник / Підприємець: _________________");
                            row.RelativeItem().AlignRight().Text("М.П. (за наявності)");
                        });
                    });
                });
            }).GeneratePdf(path);

            return path;
        }
    }
}

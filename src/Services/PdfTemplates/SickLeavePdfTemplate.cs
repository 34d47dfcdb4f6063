/*
 * Renders a one-page A4 PDF application-calculation to the PFU for a sick leave, using the
 * QuestPDF fluent layout. The page has the company header, a label/value table identifying the
 * employee and the certificate, a four-column table splitting days and amounts between the
 * employer and the PFU, a highlighted box with the PFU amount, and a signature block. Every figure
 * is read from the SickLeave record as stored; only the wording of the benefit kind is decided
 * here, through SickLeaveService.IsMaternity. The file goes to the user's Documents folder, and
 * its path is returned without the file being opened.
 */
using System;
using System.IO;
using ElbeDor.Domain;
using ElbeDor.Services.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Builds the application-calculation to the PFU for a sick leave (days paid by the employer and by the PFU, average
/// daily salary, amounts) as a PDF in Documents and returns the path. The figures are printed as stored on the record.
/// </summary>
public static class SickLeavePdfTemplate
{
    /// <summary>
    /// company and sickLeave are dereferenced directly, so both must be non-null. The employee and
    /// its person may be null and then print as empty or "—".
    /// </summary>
    public static string GeneratePdf(Company company, SickLeave sickLeave)
    {
        var employee = sickLeave.Employee;
        var employeeName = employee?.FullName ?? "";
        // The file name is built from the safe form of the employee name and the start date
        // formatted dd_MM_yyyy. The underscores keep dots out of the name apart from the
        // extension.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"Заява_розрахунок_ПФУ_{FileNameHelper.ToSafeFileName(employeeName)}_{sickLeave.StartDate:dd_MM_yyyy}.pdf");

        // The maternity check changes only the wording of the subtitle, not the layout or the
        // figures.
        var isMaternity = SickLeaveService.IsMaternity(sickLeave);
        var kind = isMaternity ? "допомоги по вагітності та пологах" : "допомоги по тимчасовій непрацездатності";

        // Document.Create only describes the layout; rendering and writing to disk happen in
        // GeneratePdf(path) at the end of the chain.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                page.Content().Column(col =>
                {
                    col.Item().Text(company.Name).FontSize(12).Bold();
                    col.Item().Text("Код ЄДРПОУ/ІПН: " + company.TaxId).FontSize(9).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingTop(10).AlignCenter().Text("ЗАЯВА-РОЗРАХУНОК").Bold().FontSize(14);
                    col.Item().AlignCenter().Text($"про призначення {kind} (до Пенсійного фонду України)").FontSize(9).Italic();
                    col.Item().PaddingTop(10).LineHorizontal(1);

                    // The table has two columns in a 1:2 width ratio. Cells fill left to right,
                    // row by row, so label and value cells must stay in pairs; a lone added cell
                    // would shift every following label into the value column.
                    col.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                        });

                        table.Cell().PaddingVertical(2).Text("Працівник (ПІБ):").Bold();
                        table.Cell().PaddingVertical(2).Text(employeeName).Bold();
                        table.Cell().PaddingVertical(2).Text("Податковий номер (РНОКПП):");
                        table.Cell().PaddingVertical(2).Text(employee?.Person?.TaxId ?? "—");
                        table.Cell().PaddingVertical(2).Text("Посада:");
                        table.Cell().PaddingVertical(2).Text(employee?.Position ?? "");
                        table.Cell().PaddingVertical(2).Text("Листок непрацездатності №:");
                        // A blank certificate number prints as "—".
                        table.Cell().PaddingVertical(2).Text(string.IsNullOrWhiteSpace(sickLeave.CertificateNumber) ? "—" : sickLeave.CertificateNumber);
                        table.Cell().PaddingVertical(2).Text("Період непрацездатності:");
                        table.Cell().PaddingVertical(2).Text($"з {sickLeave.StartDate:dd.MM.yyyy} по {sickLeave.EndDate:dd.MM.yyyy} ({sickLeave.TotalDays} к.д.)");
                        table.Cell().PaddingVertical(2).Text("Вид допомоги:");
                        table.Cell().PaddingVertical(2).Text(string.IsNullOrWhiteSpace(sickLeave.Description) ? "Загальне захворювання / травма" : sickLeave.Description);
                        table.Cell().PaddingVertical(2).Text("Страховий стаж (розмір виплати):");
                        // The "0.##" format drops trailing zeros: 60 prints "60%" and 67.5 prints
                        // "67.5%". The under-six-months note is appended only when the flag is
                        // set.
                        table.Cell().PaddingVertical(2).Text($"{sickLeave.SeniorityPercent:0.##}%" +
                            (sickLeave.HasSeniorityLessThan6Months ? " (стаж менше 6 міс за 12 міс — не більше МЗП)" : ""));
                    });

                    col.Item().PaddingTop(15).Text("РОЗРАХУНОК ЗА ПОРЯДКОМ № 1266:").Bold();
                    // The four columns have widths 3:1:1:1. The Header block is repeated at the
                    // top of each page if the table breaks across pages.
                    col.Item().PaddingTop(5).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).Text("За чий рахунок").Bold();
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).AlignCenter().Text("Дні").Bold();
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Середньоденна ЗП (грн)").Bold();
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Сума (грн)").Bold();
                        });

                        // The employer row's day count is the stored EmployerDays; the "first 5
                        // days" in the label is text only.
                        table.Cell().Border(1).Padding(4).Text("Роботодавець (перші 5 днів)");
                        table.Cell().Border(1).Padding(4).AlignCenter().Text(sickLeave.EmployerDays.ToString());
                        // The same AverageDailySalary is printed on both the employer row and the
                        // PFU row.
                        table.Cell().Border(1).Padding(4).AlignRight().Text(sickLeave.AverageDailySalary.ToString("N2"));
                        table.Cell().Border(1).Padding(4).AlignRight().Text(sickLeave.EmployerAmount.ToString("N2"));

                        table.Cell().Border(1).Padding(4).Text("Пенсійний фонд України");
                        table.Cell().Border(1).Padding(4).AlignCenter().Text(sickLeave.PfuDays.ToString());
                        table.Cell().Border(1).Padding(4).AlignRight().Text(sickLeave.AverageDailySalary.ToString("N2"));
                        table.Cell().Border(1).Padding(4).AlignRight().Text(sickLeave.PfuAmount.ToString("N2"));

                        // The total row prints the stored TotalDays and TotalAmount rather than
                        // adding up the two rows above it. The average-pay cell is a dash because
                        // a total has no meaning there.
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).Text("РАЗОМ:").Bold();
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).AlignCenter().Text(sickLeave.TotalDays.ToString()).Bold();
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).AlignRight().Text("—");
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).AlignRight().Text(sickLeave.TotalAmount.ToString("N2")).Bold();
                    });

                    // The green box repeats PfuAmount, the sum financed by the PFU, as the
                    // headline figure.
                    col.Item().PaddingTop(15).Background(Colors.Green.Lighten5).Border(1).BorderColor(Colors.Green.Darken1).Padding(10).Row(row =>
                    {
                        row.RelativeItem(1).Text("ДО ФІНАНСУВАННЯ ЗА РАХУНОК ПФУ:").Bold().FontSize(11);
                        row.RelativeItem(1).AlignRight().Text($"{sickLeave.PfuAmount:N2} грн").Bold().FontSize(13).FontColor(Colors.Green.Darken2);
                    });

                    col.Item().PaddingTop(25).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Керівник: _____________").Bold();
                            c.Item().PaddingTop(10).Text("Головний бухгалтер: _____________").Bold();
                        });
                        r.RelativeItem().AlignRight().Column(c =>
                        {
                            // The date printed is the day the PDF is generated, not any date from
                            // the leave.
                            c.Item().Text($"Дата: {DateTime.Today:dd.MM.yyyy}").FontSize(9);
                            c.Item().PaddingTop(10).Text("М.П.").FontSize(9);
                        });
                    });
                });
            });
        }).GeneratePdf(path);

        // The path is returned so the caller can open or attach the file.
        return path;
    }
}

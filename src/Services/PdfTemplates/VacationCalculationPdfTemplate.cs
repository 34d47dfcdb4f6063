/*
 * Renders a one-page A4 PDF certificate-calculation of the average pay for a vacation and saves it
 * in the user's Documents folder. All figures come precomputed in VacationCalculationDetailDto;
 * the layout only formats them. The page has the company header, a label/value table for the
 * employee and the vacation, a seven-column table with one row per billing month and a totals row,
 * a line showing the average daily pay as a division, a highlighted vacation-pay box and a
 * signature line. The path is returned and the file is not opened here.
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
/// Builds the certificate-calculation of the average pay for a vacation (months of the billing period with days and
/// income, average daily pay, vacation days and amount) as a PDF in Documents and returns the path.
/// </summary>
public static class VacationCalculationPdfTemplate
{
    /// <summary>
    /// company and detail are dereferenced directly and must be non-null, as must the detail.Months
    /// list iterated below.
    /// </summary>
    public static string GeneratePdf(Company company, VacationCalculationDetailDto detail)
    {
        // The file name joins the safe employee name and the vacation start date formatted
        // dd_MM_yyyy.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"Довідка_розрахунок_відпустки_{FileNameHelper.ToSafeFileName(detail.EmployeeName)}_{detail.VacationStartDate:dd_MM_yyyy}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9.5f).FontFamily("Arial"));

                page.Content().Column(col =>
                {
                    col.Item().Text(company.Name).FontSize(12).Bold();
                    col.Item().Text("Код ЄДРПОУ/ІПН: " + company.TaxId).FontSize(9).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingTop(10).AlignCenter().Text("ДОВІДКА-РОЗРАХУНОК").Bold().FontSize(14);
                    col.Item().AlignCenter().Text("середньої заробітної плати для оплати відпустки (Порядок № 100)").FontSize(9).Italic();
                    col.Item().PaddingTop(10).LineHorizontal(1);

                    // The two columns (1:2) take label and value cells in strict pairs, filled row
                    // by row.
                    col.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                        });

                        table.Cell().PaddingVertical(2).Text("Працівник (ПІБ):").Bold();
                        table.Cell().PaddingVertical(2).Text(detail.EmployeeName).Bold();
                        table.Cell().PaddingVertical(2).Text("Податковий номер (РНОКПП):");
                        table.Cell().PaddingVertical(2).Text(detail.TaxId);
                        table.Cell().PaddingVertical(2).Text("Посада:");
                        table.Cell().PaddingVertical(2).Text(detail.Position);
                        table.Cell().PaddingVertical(2).Text("Відпустка:");
                        table.Cell().PaddingVertical(2).Text($"з {detail.VacationStartDate:dd.MM.yyyy} по {detail.VacationEndDate:dd.MM.yyyy} ({detail.VacationDays} к.д.)");
                    });

                    col.Item().PaddingTop(15).Text("Розрахунковий період (12 календарних місяців перед місяцем відпустки):").Bold();
                    col.Item().PaddingTop(5).Table(table =>
                    {
                        // There are seven columns: a fixed number column, a wide month column,
                        // three narrow day columns, income, and a wide notes column. The header
                        // titles below must stay seven to match.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(25);
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(3);
                        });

                        table.Header(h =>
                        {
                            foreach (var title in new[] { "№", "Місяць/Рік", "Кал. дні", "Виключено", "Враховано", "Дохід (грн)", "Примітка" })
                                h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(3).AlignCenter().Text(title).Bold();
                        });

                        int idx = 1;
                        foreach (var m in detail.Months)
                        {
                            table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(idx++.ToString());
                            table.Cell().Border(0.5f).Padding(3).Text(m.MonthName);
                            table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(m.CalendarDays.ToString());
                            // A month with no excluded days shows "—". The totals row, by
                            // contrast, prints TotalExcludedDays even when it is 0.
                            table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(m.ExcludedDays > 0 ? m.ExcludedDays.ToString() : "—");
                            table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(m.CalculatedDays.ToString());
                            table.Cell().Border(0.5f).Padding(3).AlignRight().Text(m.Earnings.ToString("N2"));
                            table.Cell().Border(0.5f).Padding(3).Text(m.Notes).FontSize(8);
                        }

                        // The "РАЗОМ" label spans the № and month columns. The five cells that
                        // follow, ending with the empty notes cell, complete the row so no cell
                        // spills into a new one.
                        table.Cell().ColumnSpan(2).Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).Text("РАЗОМ:").Bold();
                        // The totals are taken from detail's Total* properties, not summed from
                        // Months here.
                        table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignCenter().Text(detail.TotalCalendarDays.ToString()).Bold();
                        table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignCenter().Text(detail.TotalExcludedDays.ToString()).Bold();
                        table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignCenter().Text(detail.TotalCalculatedDays.ToString()).Bold();
                        table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(detail.TotalEarnings.ToString("N2")).Bold();
                        table.Cell().Border(0.5f).Background(Colors.Grey.Lighten4).Padding(3).Text("");
                    });

                    col.Item().PaddingTop(12).Text(t =>
                    {
                        t.Span("Середньоденна заробітна плата: ").Bold();
                        // The division is shown, not computed here: with TotalEarnings 120 000 and
                        // 300 days it reads "… = 400.00 грн", and the result printed is the stored
                        // AverageDailySalary.
                        t.Span($"{detail.TotalEarnings:N2} грн / {detail.TotalCalculatedDays} дн. = {detail.AverageDailySalary:N2} грн");
                    });

                    col.Item().PaddingTop(10).Background(Colors.Green.Lighten5).Border(1).BorderColor(Colors.Green.Darken1).Padding(10).Row(row =>
                    {
                        // For 24 days at 400.00 the label reads "24 к.д. × 400.00 грн". The amount
                        // on the right is the stored TotalVacationPay and is not multiplied here.
                        row.RelativeItem(1).Text($"СУМА ВІДПУСКНИХ: {detail.VacationDays} к.д. × {detail.AverageDailySalary:N2} грн").Bold().FontSize(11);
                        row.RelativeItem(1).AlignRight().Text($"{detail.TotalVacationPay:N2} грн").Bold().FontSize(13).FontColor(Colors.Green.Darken2);
                    });

                    col.Item().PaddingTop(25).Row(r =>
                    {
                        r.RelativeItem().Text("Головний бухгалтер: _____________").Bold();
                        // The date is the day the PDF is generated.
                        r.RelativeItem().AlignRight().Text($"Дата: {DateTime.Today:dd.MM.yyyy}").FontSize(9);
                    });
                });
            });
        }).GeneratePdf(path);

        return path;
    }
}

/*
 * Lays out a settlement slip for a dismissed employee with QuestPDF and saves it as an A4 PDF in
 * the current user's Documents folder. The method does no payroll maths except one total. It takes
 * figures already computed in a MonthlyPayroll and places them in order: company header, employee
 * details, accruals table, withholdings table, highlighted net amount, employer contribution note,
 * then a signature footer. Gross and net are printed as stored, and only the withheld total is
 * summed here. The written file's path is returned to the caller.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ElbeDor.Domain;

namespace ElbeDor.Services.PdfTemplates;

public static class DismissalSettlementSlipPdfTemplate
{
    /// <summary>
    /// Builds the whole document in one fluent chain and writes it before returning.
    /// vacationDaysCompensated is only printed beside the vacation compensation row and is not read
    /// from payroll.
    /// </summary>
    public static string GeneratePdf(Company company, Employee emp, MonthlyPayroll payroll, int vacationDaysCompensated)
    {
        // The slip is saved to the folder returned for SpecialFolder.MyDocuments.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // A null full name falls back to a fixed default word. Only spaces are replaced, so "Name
        // Surname" becomes "Name_Surname" and any other characters stay in the file name.
        var safeName = (emp.FullName ?? "Працівник").Replace(" ", "_");
        // Employee name, month and year form the file name, so a second slip for the same name and
        // period is written to the same path.
        var filePath = Path.Combine(desktop, $"Розрахунковий_листок_{safeName}_{payroll.Month}_{payroll.Year}.pdf");

        // Document.Create only describes the layout, and nothing touches the disk until
        // GeneratePdf(filePath) at the end of the chain.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Applies to all text on the page unless a call sets its own size or weight, as
                // the header and total rows do.
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                // QuestPDF repeats the header and footer slots on every page if the content
                // overflows.
                page.Header().Column(col =>
                {
                    col.Item().Text(company.Name).FontSize(12).Bold();
                    col.Item().Text("Код ЄДРПОУ/ІПН: " + company.TaxId).FontSize(9).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingTop(10).AlignCenter().Text("РОЗРАХУНКОВИЙ ЛИСТОК ПРИ ЗВІЛЬНЕННІ").Bold().FontSize(14);
                    col.Item().AlignCenter().Text("(Повідомлення про нараховані та виплачені суми згідно зі ст. 116 КЗпП України)").FontSize(9).Italic();
                    col.Item().PaddingTop(10).LineHorizontal(1);
                });

                page.Content().PaddingTop(15).Column(col =>
                {
                    // Key/value table at a 1:2 width ratio. Cells fill left to right and wrap
                    // after every second cell, so labels and values must be added in pairs.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                        });

                        table.Cell().PaddingVertical(2).Text("Працівник (ПІБ):").Bold();
                        table.Cell().PaddingVertical(2).Text(emp.FullName).Bold();
                        table.Cell().PaddingVertical(2).Text("Податковий номер (РНОКПП):");
                        // Prints a dash when the employee has no linked Person or that Person has
                        // no tax number.
                        table.Cell().PaddingVertical(2).Text(emp.Person?.TaxId ?? "—");
                        table.Cell().PaddingVertical(2).Text("Посада:");
                        table.Cell().PaddingVertical(2).Text(emp.Position);
                        table.Cell().PaddingVertical(2).Text("Період роботи:");
                        table.Cell().PaddingVertical(2).Text($"{emp.HireDate:dd.MM.yyyy} — {emp.DismissalDate:dd.MM.yyyy}");
                        table.Cell().PaddingVertical(2).Text("Підстава звільнення:").Bold();
                        // A null reason prints the default wording for dismissal at the employee's
                        // own request.
                        table.Cell().PaddingVertical(2).Text(emp.DismissalReason ?? "за власним бажанням").Bold();
                    });

                    // Розділ 1: Нараховано
                    col.Item().PaddingTop(15).Text("1. НАРАХОВАНО ДОХОДУ (GROSS):").Bold();
                    // Three columns at 3:1:1. Every row must add exactly three cells, or all later
                    // cells shift into the wrong columns.
                    col.Item().PaddingTop(5).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).Text("Вид нарахування").Bold();
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).AlignCenter().Text("Дні").Bold();
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Сума (грн)").Bold();
                        });

                        table.Cell().Border(1).Padding(4).Text("Оплата за окладом за відпрацьований час");
                        table.Cell().Border(1).Padding(4).AlignCenter().Text($"{payroll.WorkedDays} роб.дн.");
                        // N2 gives two decimals with group and decimal separators from the current
                        // culture, so the look of amounts depends on the machine's locale.
                        table.Cell().Border(1).Padding(4).AlignRight().Text(payroll.SalaryForWorkedDays.ToString("N2"));

                        // Optional accrual rows appear only for positive amounts, so a zero or
                        // negative value leaves no row at all.
                        if (payroll.MinWageSupplement > 0)
                        {
                            table.Cell().Border(1).Padding(4).Text("Доплата до мінімальної зарплати");
                            table.Cell().Border(1).Padding(4).AlignCenter().Text("—");
                            table.Cell().Border(1).Padding(4).AlignRight().Text(payroll.MinWageSupplement.ToString("N2"));
                        }

                        if (payroll.VacationCompensation > 0)
                        {
                            table.Cell().Border(1).Padding(4).Text("Грошова компенсація за невикористану відпустку");
                            // The day count comes from the method parameter and is labelled as
                            // calendar days, while the worked days above are labelled as working
                            // days.
                            table.Cell().Border(1).Padding(4).AlignCenter().Text($"{vacationDaysCompensated} к.д.");
                            table.Cell().Border(1).Padding(4).AlignRight().Text(payroll.VacationCompensation.ToString("N2"));
                        }

                        // SickPayEmployer and SickPayPfu share one combined row, shown when their
                        // sum is positive. For example, 1,200.00 and 800.00 print a single
                        // 2,000.00.
                        if (payroll.SickPayEmployer + payroll.SickPayPfu > 0)
                        {
                            table.Cell().Border(1).Padding(4).Text("Оплата тимчасової непрацездатності (лікарняні)");
                            table.Cell().Border(1).Padding(4).AlignCenter().Text("—");
                            table.Cell().Border(1).Padding(4).AlignRight().Text((payroll.SickPayEmployer + payroll.SickPayPfu).ToString("N2"));
                        }

                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).Text("РАЗОМ НАРАХОВАНО:").Bold();
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).AlignCenter().Text("—");
                        // The total is payroll.GrossSalary as stored, not a sum of the rows drawn
                        // above.
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).AlignRight().Text(payroll.GrossSalary.ToString("N2")).Bold();
                    });

                    // Розділ 2: Утримано та виплачено
                    col.Item().PaddingTop(15).Text("2. УТРИМАНО ТА ВИПЛАЧЕНО РАНІШЕ:").Bold();
                    // Two columns at 3:1, so cells go in label/amount pairs.
                    col.Item().PaddingTop(5).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).Text("Вид утримання / виплати").Bold();
                            header.Cell().Border(1).Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Сума (грн)").Bold();
                        });

                        // Rates are interpolated as stored, so a rate of 18 prints as "18%".
                        table.Cell().Border(1).Padding(4).Text($"Податок на доходи фізичних осіб (ПДФО {payroll.AppliedPdfoRate}%)");
                        table.Cell().Border(1).Padding(4).AlignRight().Text(payroll.Pdfo.ToString("N2"));

                        table.Cell().Border(1).Padding(4).Text($"Військовий збір (ВЗ {payroll.AppliedVzRate}%)");
                        table.Cell().Border(1).Padding(4).AlignRight().Text(payroll.Vz.ToString("N2"));

                        // The advance row is hidden when the amount is zero, but the amount still
                        // enters totalWithheld below.
                        if (payroll.AdvanceAmount > 0)
                        {
                            table.Cell().Border(1).Padding(4).Text("Виплачений аванс за 1-шу половину місяця");
                            table.Cell().Border(1).Padding(4).AlignRight().Text(payroll.AdvanceAmount.ToString("N2"));
                        }

                        // The only total computed in this method. Tax 1,800.00 + levy 150.00 +
                        // advance 5,000.00 gives 6,950.00, combining deductions and money already
                        // paid.
                        var totalWithheld = payroll.Pdfo + payroll.Vz + payroll.AdvanceAmount;

                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).Text("ВСЬОГО УТРИМАНО ТА ВИПЛАЧЕНО:").Bold();
                        table.Cell().Border(1).Background(Colors.Grey.Lighten4).Padding(4).AlignRight().Text(totalWithheld.ToString("N2")).Bold();
                    });

                    // Підсумок до виплати на руки
                    col.Item().PaddingTop(15).Background(Colors.Green.Lighten5).Border(1).BorderColor(Colors.Green.Darken1).Padding(10).Row(row =>
                    {
                        row.RelativeItem(1).Text("3. СУМА ДО ОСТАТОЧНОЇ ВИПЛАТИ НА РУКИ (NET):").Bold().FontSize(11);
                        // Net is read from payroll.NetSalary and is not derived from the two
                        // tables above.
                        row.RelativeItem(1).AlignRight().Text($"{payroll.NetSalary:N2} грн").Bold().FontSize(13).FontColor(Colors.Green.Darken2);
                    });

                    // Informational only. Esv and EsvDiff are summed just for display, for example
                    // 2,200.00 + 100.00 prints 2,300.00, and the result enters neither table's
                    // total.
                    col.Item().PaddingTop(10).Text($"Довідково: Нарахований ЄСВ роботодавця ({payroll.AppliedEsvRate}%): {payroll.Esv + payroll.EsvDiff:N2} грн")
                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(1);
                    col.Item().PaddingTop(10).Row(row =>
                    {
                        // Two equal-width blocks: the signer of the slip on the left and the
                        // employee's acknowledgement of receipt on the right.
                        row.RelativeItem(1).Column(c =>
                        {
                            c.Item().Text("Керівник / Бухгалтер: ______________").FontSize(9);
                            // The date shown is the day the PDF is generated, not the dismissal
                            // date.
                            c.Item().Text($"Дата: {DateTime.Today:dd.MM.yyyy}").FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                        row.RelativeItem(1).AlignRight().Column(c =>
                        {
                            c.Item().Text("З розрахунком ознайомлений, суму отримав: ______________").FontSize(9);
                            c.Item().Text("Підпис працівника").FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                    });
                });
            });
        })
        .GeneratePdf(filePath);

        // The caller receives the full path built from the Documents folder and the file name.
        return filePath;
    }
}

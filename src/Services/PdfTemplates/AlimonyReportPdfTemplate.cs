/*
 * Builds a monthly report on alimony withheld from one employee's pay as a one-page A4 PDF using
 * QuestPDF, saves it in the current user's Documents folder and returns the full path. It reads
 * the company, employee and payroll record, works out the file name, reporting period, net income
 * and display strings up front, and then lays out the document. The layout runs top to bottom:
 * sender and recipient header, title, debtor details, a seven-row calculation table, payment
 * details, signature lines and compilation date. Rendering and writing happen only in the final
 * GeneratePdf call.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;

namespace ElbeDor.Services.PdfTemplates;

public static class AlimonyReportPdfTemplate
{
    /// <summary>
    /// Month must be 1–12, and year must be a valid calendar year. Otherwise the DateTime calls
    /// below throw before any file is written.
    /// </summary>
    public static string GeneratePdf(Company company, Employee employee, MonthlyPayroll payroll, int month, int year)
    {
        var person = employee.Person;
        var dir = company.Person;

        var isFop = company.CompanyType == CompanyType.Fop;

        // Splitting on the invalid file-name characters and concatenating the pieces removes them,
        // so "Ko:val" becomes "Koval". Double quotes are stripped as well. A missing person or
        // last name falls back to "Employee".
        var safeLastName = string.Concat((person?.LastName ?? "Employee").Split(Path.GetInvalidFileNameChars())).Replace("\"", "").Trim();
        // Month is zero-padded to two digits, so month 3 gives "_03_".
        var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"Звіт_ДВС_Аліменти_{safeLastName}_{month:D2}_{year}.pdf");

        // The period covers the whole calendar month. For February of a leap year, periodEnd is
        // the 29th.
        var daysInMonth = DateTime.DaysInMonth(year, month);
        var periodStart = new DateTime(year, month, 1);
        var periodEnd = new DateTime(year, month, daysInMonth);

        // ─── ВИРІШЕННЯ ОПОДАТКУВАННЯ ───
        decimal taxesTotal = payroll.Pdfo + payroll.Vz;
        // Net income is gross pay minus the stored PDFO and VZ amounts, floored at zero. With
        // gross 10000, PDFO 1800 and VZ 500, net is 7700. If taxes exceed gross, the row shows 0.
        decimal netIncome = Math.Max(0, payroll.GrossSalary - taxesTotal);
        // For an individual entrepreneur the sender is the owner's full name, falling back to the
        // company's full name and then its short name. Other company types show the company name
        // with its registration code.
        var compHeader = isFop ? $"ФОП {(dir?.FullName ?? company.FullName ?? company.Name)} (РНОКПП: {company.TaxId})" : $"{company.Name} (Код ЄДРПОУ: {company.TaxId})";
        // A null, empty or whitespace recipient name is replaced by a generic addressee for the
        // enforcement officer.
        var recipientHeader = !string.IsNullOrWhiteSpace(employee.AlimonyRecipientName) ? employee.AlimonyRecipientName : "Державному / приватному виконавцю";
        // G29 prints a decimal without trailing zeros, so 25.00 becomes "25%". Any AlimonyType
        // other than Percentage takes the fixed-amount branch, formatted with two decimals in the
        // current culture.
        var alimonyRateText = employee.AlimonyType == AlimonyCalculationType.Percentage
            ? $"{employee.AlimonyPercent:G29}%"
            : $"{employee.AlimonyFixedAmount:N2} грн";

        // The lambdas capture the values computed above. Nothing is drawn until GeneratePdf runs
        // at the end of this chain.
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
                    // Шапка документа
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text($"Від кого: {compHeader}").FontSize(8.5f);
                            // An empty or null address prints as a dash.
                            c.Item().Text($"Адреса: {(string.IsNullOrEmpty(company.DisplayAddress) ? "—" : company.DisplayAddress)}").FontSize(8.5f);
                        });

                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            // The form reference is fixed text, not derived from any data.
                            c.Item().Text("Додаток 9\nдо Інструкції з організації примусового\nвиконання рішень (пункт 8 розділу X)").FontSize(7.5f).Italic();
                            c.Item().PaddingTop(4).Text($"Кому: {recipientHeader}").FontSize(8.5f).Bold();
                        });
                    });

                    // Заголовок форми
                    col.Item().PaddingVertical(12).AlignCenter().Column(c =>
                    {
                        c.Item().Text("ЗВІТ").FontSize(13).Bold();
                        c.Item().Text($"про здійснені відрахування та виплати за {month:D2}.{year} року").FontSize(10.5f).Bold();
                    });

                    // Паспортні дані боржника
                    col.Item().PaddingBottom(8).Column(c =>
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("Боржник (платник аліментів): ").Bold();
                            t.Span($"{person?.FullName ?? "—"}, РНОКПП: {person?.TaxId ?? "—"}");
                        });

                        c.Item().Text(t =>
                        {
                            t.Span("Посада: ").Bold();
                            t.Span(employee.Position ?? "");
                        });

                        c.Item().Text(t =>
                        {
                            t.Span("Підстава утримання: ").Bold();
                            // Only the document number has a dash fallback. The start date is
                            // printed as its stored value in day.month.year format.
                            t.Span($"Виконавчий лист / Постанова № {employee.AlimonyDocNumber ?? "—"} від {employee.AlimonyStartDate:dd.MM.yyyy}");
                        });

                        c.Item().Text(t =>
                        {
                            t.Span("Звітний період: ").Bold();
                            t.Span($"з {periodStart:dd.MM.yyyy} по {periodEnd:dd.MM.yyyy}");
                        });
                    });

                    // Головна таблиця розрахунків
                    col.Item().Table(table =>
                    {
                        // The first column is a fixed 25 points wide for the row number. The
                        // remaining width is split 6:3 between the label and the value.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(25);
                            columns.RelativeColumn(6);
                            columns.RelativeColumn(3);
                        });

                        // A table header in QuestPDF repeats at the top of each page if the table
                        // ever breaks across pages.
                        table.Header(h =>
                        {
                            h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(4).AlignCenter().Text("№").Bold();
                            h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(4).Text("Показник").Bold();
                            h.Cell().Border(0.5f).Background(Colors.Grey.Lighten3).Padding(4).AlignCenter().Text("Значення").Bold();
                        });

                        // Cells fill the three columns left to right in declaration order. Each
                        // row is exactly three consecutive calls, so adding or removing one cell
                        // shifts every following cell into the wrong column.
                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("1");
                        table.Cell().Border(0.5f).Padding(4).Text("Нарахований дохід за місяць (Gross)");
                        table.Cell().Border(0.5f).Padding(4).AlignRight().Text($"{payroll.GrossSalary:N2} грн");

                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("2");
                        // The label shows the applied rates, while the value column shows only the
                        // combined tax amount computed earlier.
                        table.Cell().Border(0.5f).Padding(4).Text($"Утримано податків (ПДФО {payroll.AppliedPdfoRate:G29}% + ВЗ {payroll.AppliedVzRate:G29}%)");
                        table.Cell().Border(0.5f).Padding(4).AlignRight().Text($"{taxesTotal:N2} грн");

                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("3");
                        table.Cell().Border(0.5f).Padding(4).Text("Чистий дохід для стягнення (після обов'язкових податків)");
                        table.Cell().Border(0.5f).Padding(4).AlignRight().Text($"{netIncome:N2} грн").Bold();

                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("4");
                        table.Cell().Border(0.5f).Padding(4).Text("Встановлений розмір утримання");
                        table.Cell().Border(0.5f).Padding(4).AlignRight().Text(alimonyRateText);

                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("5");
                        // Row 5 is shaded and bold to mark the amount actually withheld.
                        table.Cell().Border(0.5f).Padding(4).Background(Colors.Grey.Lighten4).Text("Фактично утримана сума аліментів").Bold();
                        table.Cell().Border(0.5f).Padding(4).Background(Colors.Grey.Lighten4).AlignRight().Text($"{payroll.AlimonyAmount:N2} грн").Bold();

                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("6");
                        table.Cell().Border(0.5f).Padding(4).Text("Сума до перерахування стягувачу");
                        // The transfer amount repeats payroll.AlimonyAmount from row 5.
                        table.Cell().Border(0.5f).Padding(4).AlignRight().Text($"{payroll.AlimonyAmount:N2} грн");

                        table.Cell().Border(0.5f).Padding(4).AlignCenter().Text("7");
                        table.Cell().Border(0.5f).Padding(4).Text("Залишок несплаченої заборгованості");
                        // The outstanding-debt value is a literal string and is not formatted by
                        // culture.
                        table.Cell().Border(0.5f).Padding(4).AlignRight().Text("0.00 грн");
                    });

                    // Реквізити перерахування
                    col.Item().PaddingTop(8).Column(c =>
                    {
                        c.Item().Text(t =>
                        {
                            t.Span("Реквізити перерахування коштів: ").Bold();
                            // These fallbacks use ??, so an empty or whitespace recipient name
                            // prints as is here, unlike the header, which replaces it.
                            t.Span($"IBAN {employee.AlimonyRecipientIban ?? "—"}, Одержувач: {employee.AlimonyRecipientName ?? "—"} (РНОКПП: {employee.AlimonyRecipientTaxId ?? "—"})");
                        });
                    });

                    // Підписи
                    col.Item().PaddingTop(25).Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text(isFop ? "Підприємець: _____________" : "Керівник: _____________").Bold();
                            // With an owner or director person, the name is printed as the first
                            // name plus the uppercased last name. Without one, the company name is
                            // used.
                            c.Item().PaddingTop(2).Text(dir == null ? company.Name ?? "" : $"{dir.FirstName} {dir.LastName?.ToUpper()}").FontSize(8.5f);
                        });
                        r.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text("Головний бухгалтер: _____________").Bold();
                            c.Item().PaddingTop(2).Text("_____________________").FontSize(8.5f);
                        });
                    });

                    col.Item().PaddingTop(15).Row(r =>
                    {
                        // The compilation date is the last day of the reporting period, not the
                        // current date.
                        r.RelativeItem().Text($"Дата складання: {periodEnd:dd.MM.yyyy} р.").FontSize(8.5f).Italic();
                        r.RelativeItem().AlignRight().Text("М.П.").FontSize(8.5f);
                    });
                });
            });
        }).GeneratePdf(filePath);

        // The path is returned only after the file has been written. Any I/O or rendering
        // exception propagates to the caller.
        return filePath;
    }
}

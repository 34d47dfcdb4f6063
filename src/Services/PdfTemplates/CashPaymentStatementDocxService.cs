/*
 * Builds a cash payment statement for one month's salary or advance from a .docx template. The
 * template is looked for under three base directories in turn. Payrolls with a positive amount
 * paid in cash are selected and totalled, then passed with header values to a DocTemplateContext.
 * The DocxTemplateEngine applies that context and fills one table row per payroll plus a total
 * row. The saved file path is returned, or the converter's PDF result when one is requested.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeDor.Domain;
using ElbeDor.Services.DocTemplates;
using System;
using System.Globalization;

namespace ElbeDor.Services.PdfTemplates;

public static class CashPaymentStatementDocxService
{
    /// <summary>
    /// The group separator is a space and the decimal separator a dot, so 12345.6 formatted with
    /// "#,##0.00" becomes "12 345.60"; the rows and the total both use it.
    /// </summary>
    private static readonly NumberFormatInfo MoneyFormat = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = "." };

    /// <summary>
    /// isAdvance switches every amount between AdvanceAmount and NetSalary; with no statementNumber
    /// the month is used as the number, so month 9 gives "09".
    /// </summary>
    public static string Generate(Company company, List<MonthlyPayroll> payrolls, int month, int year,
        bool isAdvance = false, string? statementNumber = null, DateTime? paymentDate = null,
        bool openAsPdf = false, Export.IDocumentConverterService? converter = null)
    {
        // Tried first; if missing, the AppDomain base directory and then the working directory are
        // tried, and FileNotFoundException is thrown only when all three fail.
        string path = Path.Combine(AppContext.BaseDirectory, "Templates", "CashPaymentStatementTemplate.docx");

        if (!File.Exists(path))
        {
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "CashPaymentStatementTemplate.docx");
        }

        if (!File.Exists(path))
        {
            path = Path.Combine(Directory.GetCurrentDirectory(), "Templates", "CashPaymentStatementTemplate.docx");
        }

        if (!File.Exists(path))
            throw new FileNotFoundException("Шаблон відомості на виплату готівки не знайдено: " + path);

        // 1. Дата виплати: вказана або сьогоднішня
        var d = paymentDate ?? DateTime.Today;

        // Якщо номер не вказано, використовуємо номер місяця
        string docNumberFinal = !string.IsNullOrWhiteSpace(statementNumber) ? statementNumber : $"{month:D2}";

        // 2. Фильтруем сотрудников с наличными
        var cashPayrolls = payrolls
            .Where(p => (isAdvance ? p.AdvanceAmount : p.NetSalary) > 0)
            .Where(p => p.Employee != null && p.Employee.PaymentType == ElbeDor.Domain.Enums.SalaryPaymentType.Cash)
            .ToList();

        // Если нет наличных сотрудников, берем всех, у кого больше 0
        if (!cashPayrolls.Any())
        {
            // Fallback when no payroll belongs to a Cash employee: every payroll with a positive
            // amount is listed regardless of payment type, and the total below follows whichever
            // list was chosen.
            cashPayrolls = payrolls
                .Where(p => (isAdvance ? p.AdvanceAmount : p.NetSalary) > 0)
                .ToList();
        }

        // 3. Считаем общую сумму
        decimal totalSum = isAdvance
            ? cashPayrolls.Sum(p => p.AdvanceAmount)
            : cashPayrolls.Sum(p => p.NetSalary);

        // Період виплати: з дати виплати протягом трьох днів
        DateTime payFrom = d;
        // The window ends three days after the payment date, so a payment on the 29th of a 30-day
        // month runs to the 2nd of the next, which is why day and month are set separately for
        // each end below.
        DateTime payTo = d.AddDays(3);

        // Создаем контекст
        var ctx = DocTemplateContext.Create(company, d, payFrom, payTo, totalSum, docNumberFinal);

        // Додаткові корисні заміни
        string monthGenitive = DocTemplateContext.GetUkrainianMonthGenitive(month);
        string monthName = DocTemplateContext.GetUkrainianMonthName(month);

        // An advance uses the genitive month after "за першу половину"; a salary uses the month
        // name lowercased under the Ukrainian culture.
        string periodText = isAdvance
            ? $"за першу половину {monthGenitive}" // За першу половину вересня (Аванс)
            : $"за {monthName.ToLower(new System.Globalization.CultureInfo("uk-UA"))}";

        ctx.Set("period", periodText);

        ctx.Set("pay_from_d", payFrom.ToString("dd"));
        ctx.Set("pay_from_m", DocTemplateContext.GetUkrainianMonthGenitive(payFrom.Month));
        ctx.Set("pay_to_d", payTo.ToString("dd"));
        ctx.Set("pay_to_m", DocTemplateContext.GetUkrainianMonthGenitive(payTo.Month));

        // Кассир та бухгалтер
        ctx.Set("cashier_name", ctx.Variables["dir_name"]);
        // The accountant placeholder gets a run of spaces, leaving blank room on the form, while
        // the cashier repeats the context's dir_name value.
        ctx.Set("accountant_name", "                           "); // Залишимо порожнім за бажанням

        // Создаем движок
        string fileNameBase = isAdvance ? "Відомість_Аванс" : "Відомість_Зарплата";
        // The engine is disposed when Generate returns; here ApplyContext runs before
        // ProcessTable.
        using var engine = new DocxTemplateEngine(path, fileNameBase);
        engine.ApplyContext(ctx);

        // Заполняем таблицу итерируя по сотрудникам
        engine.ProcessTable(
            rowMarkerTag: "{{name}}",
            items: cashPayrolls,
            rowMapper: (row, p, idx) =>
            {
                // Runs for each payroll in cashPayrolls and reads the same amount field as
                // totalSum, so the rows add up to the printed total.
                decimal amountValue = isAdvance ? p.AdvanceAmount : p.NetSalary;
                string sumStr = amountValue.ToString("#,##0.00", MoneyFormat);

                // idx is written as the engine passes it, the tab column carries EmployeeId, and a
                // missing employee shows "Працівник".
                row["n"] = idx.ToString();
                row["tab"] = p.EmployeeId.ToString();
                row["name"] = p.Employee?.FullName ?? "Працівник";
                row["sum"] = sumStr;
            },
            totalMapper: (total) =>
            {
                // The total reuses the precomputed totalSum with the same MoneyFormat.
                string totalSumStr = totalSum.ToString("#,##0.00", MoneyFormat);
                total["total"] = totalSumStr;
            });

        string tempPath = engine.SaveAndGetPath();

        // Conversion happens only when the flag is set and a converter is supplied; otherwise the
        // .docx path is returned even if openAsPdf is true.
        if (openAsPdf && converter != null)
        {
            return converter.ConvertDocxToPdf(tempPath);
        }

        return tempPath;
    }
}

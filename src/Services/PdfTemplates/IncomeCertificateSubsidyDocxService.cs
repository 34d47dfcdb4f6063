/*
 * Builds a Word income certificate for one employee over a span of months and returns the path of
 * the saved .docx file. GenerateAsync loads the employee's monthly payroll records, keeps those
 * whose month falls in the span, and fills a dictionary of placeholder texts from the company, the
 * employee and the dates. It then opens a template, finds the table row carrying the month
 * placeholder, clones it once per month with that month's amounts, and adds the column totals and
 * the gross total in words to the dictionary. Every dictionary entry is finally replaced across
 * the whole document before the file is saved to the temp folder. The month-name and signature
 * helpers only supply text for those placeholders.
 */
using ElbeDor.Services.Helpers;
using Microsoft.EntityFrameworkCore;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using static ElbeDor.Services.PdfTemplates.DocIORowTags;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Довідка про доходи для соціальних виплат (для нарахування субсидії і соцвиплат).
/// </summary>
public static partial class IncomeCertificateSubsidyDocxService
{
    /// <summary>
    /// Returns a path in the system temp folder, and the file is not removed here, so the caller
    /// owns it. Only employee is checked for null. Company may be null, and every company field
    /// then falls back to an empty string or a default title, while db must be usable for the
    /// payroll query.
    /// </summary>
    public static async Task<string> GenerateAsync(
        Company company,
        Employee employee,
        DateTime startDate,
        DateTime endDate,
        string docNumber,
        DateTime docDate,
        AppDbContext db)
    {

        if (employee is null)
            throw new ArgumentNullException(nameof(employee));

        // === Визначення ФОП / підприємства ===

        var employeePerson = employee.Person;

        // Null when company or its Person is null. It feeds both the FOP holder's name and the
        // signature.
        Person? directorPerson = company?.Person;

        // A null company counts as not FOP, so the company-name branches are taken with empty
        // text.
        bool isCompanyFop =
            company?.CompanyType == CompanyType.Fop;

        // Periods are cut to the first of the month so that whole months compare, whatever day the
        // caller passed.
        var startPeriod =
            new DateTime(startDate.Year, startDate.Month, 1);

        var endPeriod =
            new DateTime(endDate.Year, endDate.Month, 1);

        // All of the employee's payrolls are fetched. The period filter runs in memory below
        // because it builds a DateTime from the separate Year and Month fields.
        var payrolls =
            await db.MonthlyPayrolls
                .AsNoTracking()
                .Where(pr => pr.EmployeeId == employee.Id)
                .ToListAsync();

        payrolls = payrolls
            .Where(pr =>
            {
                var period =
                    new DateTime(pr.Year, pr.Month, 1);

                // Both bounds are inclusive, so 2023-03 to 2024-02 keeps twelve months. If start
                // is after end, nothing is kept.
                return period >= startPeriod &&
                       period <= endPeriod;
            })
            .ToList();

        // === Відомості підприємства ===

        var companyName =
            company?.Name ?? "";

        // For a FOP, the holder's personal name wins over the company's full and short names. For
        // other companies this stays empty and the company name is shown instead.
        var employerFopFullName =
            isCompanyFop
                ? directorPerson?.FullName
                    ?? company?.FullName
                    ?? companyName
                : "";

        // === Період ===

        var yearsText =
            startDate.Year == endDate.Year
                ? $"Місяці {startDate.Year} р."
                : $"Місяці {startDate.Year}–{endDate.Year} рр.";

        // The start keeps the caller's day, so 15 March 2023 gives "15 березня" and fromYear "23".
        // The end always moves to the last day of its month.
        var fromDayMonth =
            $"{startDate.Day} {GetGenitiveMonth(startDate.Month)}";

        var fromYear =
            (startDate.Year % 100)
                .ToString("D2");

        // DaysInMonth handles leap years: an end date anywhere in February 2024 gives 29, so
        // toDayMonth is "29 лютого" and toYear is "24".
        var lastDayOfEndMonth =
            DateTime.DaysInMonth(
                endDate.Year,
                endDate.Month);

        var toDayMonth =
            $"{lastDayOfEndMonth} {GetGenitiveMonth(endDate.Month)}";

        var toYear =
            (endDate.Year % 100)
                .ToString("D2");

        // === Теги ===

        var tags =
            new Dictionary<string, string>
            {
                { "{{Заголовок_Місяці}}", yearsText },

                {
                    "{{Підприємство_Назва}}",
                    isCompanyFop ? "" : companyName
                },

                {
                    "{{Підприємство_ФОП_ПІБ}}",
                    employerFopFullName
                },

                {
                    "{{Підприємство_Адреса}}",
                    company?.Address ?? ""
                },

                {
                    "{{Підприємство_Телефон}}",
                    company?.Phone ?? ""
                },

                {
                    "{{Код_ЄДРПОУ}}",
                    company?.TaxId ?? ""
                },

                {
                    "{{Працівник_ПІБ}}",
                    employeePerson?.FullName ??
                    employee.FullName ??
                    ""
                },

                {
                    "{{Підприємство_Працює_У}}",
                    isCompanyFop
                        ? $"ФОП {employerFopFullName}"
                        : companyName
                },

                {
                    "{{Вид_Працевлаштування}}",
                    employee.IsMainJob
                        ? "основне місце роботи"
                        : "за сумісництвом"
                },

                {
                    "{{Посада}}",
                    employee.Position ?? ""
                },

                {
                    "{{Працівник_ІПН}}",
                    employeePerson?.TaxId ?? "—"
                },

                {
                    "{{Період_З_ДеньМісяць}}",
                    fromDayMonth
                },

                {
                    "{{Період_З_Рік}}",
                    fromYear
                },

                {
                    "{{Період_По_ДеньМісяць}}",
                    toDayMonth
                },

                {
                    "{{Період_По_Рік}}",
                    toYear
                },

                {
                    "{{Період_З}}",
                    $"{fromDayMonth} {startDate.Year}"
                },

                {
                    "{{Період_По}}",
                    $"{toDayMonth} {endDate.Year}"
                },

                {
                    "{{Номер_Довідки}}",
                    string.IsNullOrWhiteSpace(docNumber)
                        ? "1"
                        : docNumber
                },

                {
                    "{{Дата_Видачі}}",
                    docDate.ToString("dd.MM.yyyy")
                },

                {
                    "{{Керівник_Посада}}",
                    !isCompanyFop
                        ? company?.DirectorPosition ?? "Директор"
                        : "Фізична особа-підприємець"
                },

                {
                    "{{Керівник_Підпис}}",
                    BuildSignatureName(
                        directorPerson,
                        company)
                },

                {
                    "{{Бухгалтер_Підпис}}",
                    ""
                }
            };

        // === Збереження у тимчасову папку ===

        var safeEmployeeLastName =
            string.IsNullOrWhiteSpace(
                employeePerson?.LastName)
                ? "Employee"
                : FileNameHelper.ToSafeFileName(
                    employeePerson.LastName);

        // The timestamp has one-second resolution. Two calls for the same last name within one
        // second produce the same path, and FileMode.Create below overwrites the earlier file.
        var outPath =
            Path.Combine(
                Path.GetTempPath(),
                $"Довідка_Субсидія_{safeEmployeeLastName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

        // === Завантаження шаблону ===

        using var templateStream =
            await TemplateHelper.GetTemplateStreamAsync(
                "IncomeCertificateSubsidyTemplate.docx");

        // The template stream stays open for the whole method through its using declaration, and
        // the document is loaded from it as DOCX.
        using var wordDocument =
            new WordDocument(
                templateStream,
                FormatType.Docx);

        // === Пошук рядка-шаблону місяця ===

        WTableRow? monthRowTemplate = null;

        // Together with targetTable and monthRowTemplate, this records the first row in document
        // order that contains the month placeholder. All three stay unset if no row has it.
        int rowIndex = -1;

        WTable? targetTable = null;

        foreach (
            WSection section in
            wordDocument.Sections)
        {
            foreach (
                WTable table in
                section.Tables)
            {
                for (
                    int i = 0;
                    i < table.Rows.Count;
                    i++)
                {
                    // Only the month placeholder marks the template row.
                    if (RowContainsTag(
                        table.Rows[i],
                        "{{Рядок_Місяць}}"))
                    {
                        targetTable = table;

                        monthRowTemplate =
                            table.Rows[i];

                        rowIndex = i;

                        break;
                    }
                }

                // The break above only leaves the row loop, so this check and the one after it
                // stop the table and section loops at the first match too.
                if (targetTable is not null)
                    break;
            }

            if (targetTable is not null)
                break;
        }

        // === Додаємо рядки за місяцями ===

        decimal totalGrossSalary =
            decimal.Zero;

        // These totals are summed over every month in the span, including months with no payroll
        // record, which add zero.
        decimal totalPdfo =
            decimal.Zero;

        decimal totalOther =
            decimal.Zero;

        decimal totalOtherPdfo =
            decimal.Zero;

        decimal totalAlimony =
            decimal.Zero;

        // If no template row was found, no month rows are written and the total and
        // amount-in-words tags are never added, so those placeholders remain in the saved document
        // as they stand in the template.
        if (targetTable is not null &&
            monthRowTemplate is not null)
        {
            // Rows are inserted at the template's own index and the index is advanced each time.
            // Months therefore appear in calendar order above the template row, which is pushed
            // down until it is removed.
            int insertPosition =
                rowIndex;

            var current =
                startPeriod;

            // Steps one month at a time from startPeriod through endPeriod inclusive, so every
            // month gets a row even without a payroll record.
            while (current <= endPeriod)
            {
                // Takes the first record for the month. If several exist for the same month, the
                // rest are ignored.
                var record =
                    payrolls.FirstOrDefault(pr =>
                        pr.Year == current.Year &&
                        pr.Month == current.Month);

                decimal grossSalary =
                    record?.GrossSalary
                    ?? decimal.Zero;

                decimal pdfo =
                    record?.Pdfo
                    ?? decimal.Zero;

                // The other-income amount and its tax are always zero here, so their cells and
                // totals print 0.00.
                decimal other =
                    decimal.Zero;

                decimal otherPdfo =
                    decimal.Zero;

                decimal alimony =
                    record?.AlimonyAmount
                    ?? decimal.Zero;

                totalGrossSalary += grossSalary;
                totalPdfo += pdfo;
                totalOther += other;
                totalOtherPdfo += otherPdfo;
                totalAlimony += alimony;

                string monthName =
                    GetNominativeMonth(
                        current.Month);

                // Each month gets its own clone, so the template keeps its placeholders for the
                // next iteration.
                var monthRow =
                    monthRowTemplate.Clone();

                ReplaceTagInRow(
                    monthRow,
                    "{{Рядок_Місяць}}",
                    $"{monthName} {current.Year} р.");

                // N2 formats with two decimals and the current culture's group and decimal
                // separators.
                ReplaceTagInRow(
                    monthRow,
                    "{{Рядок_ЗП}}",
                    grossSalary.ToString("N2"));

                ReplaceTagInRow(
                    monthRow,
                    "{{Рядок_ПДФО}}",
                    pdfo.ToString("N2"));

                ReplaceTagInRow(
                    monthRow,
                    "{{Рядок_Інше}}",
                    other.ToString("N2"));

                ReplaceTagInRow(
                    monthRow,
                    "{{Рядок_Інше_ПДФО}}",
                    otherPdfo.ToString("N2"));

                ReplaceTagInRow(
                    monthRow,
                    "{{Рядок_Аліменти}}",
                    alimony.ToString("N2"));

                targetTable.Rows.Insert(
                    insertPosition++,
                    monthRow);

                current =
                    current.AddMonths(1);
            }

            // The template row is removed by reference after the loop, since it still holds the
            // raw placeholders.
            targetTable.Rows.Remove(
                monthRowTemplate);

            tags["{{Всього_ЗП}}"] =
                totalGrossSalary
                    .ToString("N2");

            tags["{{Всього_ПДФО}}"] =
                totalPdfo
                    .ToString("N2");

            tags["{{Всього_Інше}}"] =
                totalOther
                    .ToString("N2");

            tags["{{Всього_Інше_ПДФО}}"] =
                totalOtherPdfo
                    .ToString("N2");

            tags["{{Всього_Аліменти}}"] =
                totalAlimony
                    .ToString("N2");

            // Only the gross salary total is written out in words.
            tags["{{Сума_Прописом}}"] =
                AmountToUkrainianWords
                    .Convert(
                        totalGrossSalary);
        }

        // === Заміна тегів ===

        foreach (
            var tag in
            tags)
        {
            // Each key is replaced everywhere in the document, matching without case sensitivity
            // and not limited to whole words. A null value is written as empty text. Row
            // placeholders were already filled on their cloned rows, so they are not in the
            // dictionary.
            wordDocument.Replace(
                tag.Key,
                tag.Value ?? "",
                false,
                false);
        }

        // === Збереження ===

        using (
            var output =
            new FileStream(
                outPath,
                FileMode.Create,
                FileAccess.Write))
        {
            // The file stream is closed by the using block before the path is returned.
            wordDocument.Save(
                output,
                FormatType.Docx);
        }

        return outPath;
    }

    // ===============================================================
    // ПІДПИС
    // ===============================================================

    private static string BuildSignatureName(
        Person? person,
        Company? company)
    {
        // A person with both a first and a last name gives "FIRSTNAME LASTNAME" in upper case.
        // Otherwise the company names are used.
        if (person is not null &&
            !string.IsNullOrWhiteSpace(person.FirstName) &&
            !string.IsNullOrWhiteSpace(person.LastName))
        {
            return
                $"{person.FirstName} {person.LastName}"
                    .ToUpper();
        }

        // The fallback removes every "ФОП" occurrence in any letter case, trims the result and
        // uppercases it with the current culture. With no company it returns an empty string.
        return
            (company?.FullName ?? company?.Name ?? "")
                .Replace(
                    "ФОП",
                    "",
                    StringComparison.OrdinalIgnoreCase)
                .Trim()
                .ToUpper();
    }



    /// <summary>
    /// Nominative names label the month rows. Any value outside 1 to 12 yields an empty string.
    /// </summary>
    private static string GetNominativeMonth(int month) =>
        month switch
        {
            1 => "січень",
            2 => "лютий",
            3 => "березень",
            4 => "квітень",
            5 => "травень",
            6 => "червень",
            7 => "липень",
            8 => "серпень",
            9 => "вересень",
            10 => "жовтень",
            11 => "листопад",
            12 => "грудень",
            _ => ""
        };

    /// <summary>
    /// Genitive forms follow a day number in the period texts. Out-of-range values give an empty
    /// string.
    /// </summary>
    private static string GetGenitiveMonth(int month) =>
        month switch
        {
            1 => "січня",
            2 => "лютого",
            3 => "березня",
            4 => "квітня",
            5 => "травня",
            6 => "червня",
            7 => "липня",
            8 => "серпня",
            9 => "вересня",
            10 => "жовтня",
            11 => "листопада",
            12 => "грудня",
            _ => ""
        };
}

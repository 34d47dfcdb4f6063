/*
 * Fills a Word certificate template with an employee's insured-period data and saves it as a .docx
 * in the temp folder, returning its path. GenerateAsync loads the employee's payroll rows, keeps
 * those whose month falls in the requested period, and builds a placeholder dictionary from
 * company, employee and period data. It then finds the first table row holding the month tag,
 * clones it once per calendar month of the period, and removes the original. Totals from that loop
 * are added to the same dictionary before all placeholders are replaced in the whole document in
 * one pass. The month-name and initials helpers supply the text pieces.
 */
using Syncfusion.DocIO.DLS;
using Syncfusion.DocIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using DocIOTable = Syncfusion.DocIO.DLS.WTable;
using DocIORow = Syncfusion.DocIO.DLS.WTableRow;
using ElbeDor.Data;
using ElbeDor.Domain;
using static ElbeDor.Services.PdfTemplates.DocIORowTags;

namespace ElbeDor.Services.PdfTemplates
{
    public static partial class InsuranceCertificateDocxService
    {
        /// <summary>
        /// Builds the certificate and returns the saved file's path. Company and its person may be
        /// null and fall back to empty or dash text, while a null employee throws. Months with no
        /// payroll row still get a table row, filled with zero salary and contributions.
        /// </summary>
        public static async Task<string> GenerateAsync(Company company, Employee employee, DateTime startDate, DateTime endDate, string docNumber, DateTime docDate, AppDbContext db)
        {
            if (employee == null) throw new ArgumentNullException(nameof(employee));
            var person = employee.Person;
            var director = company?.Person; // For FOP
            var isFop = company?.CompanyType == Domain.Enums.CompanyType.Fop;

            // Both ends are moved to the first of their month, so the period is compared by whole
            // months. For example, 15.03 to 10.05 covers March, April and May.
            var startPeriod = new DateTime(startDate.Year, startDate.Month, 1);
            var endPeriod = new DateTime(endDate.Year, endDate.Month, 1);

            // Викачуємо нарахування БЕЗ .Include(), щоб EF не рубав порожні місяці
            var payrolls = await db.MonthlyPayrolls.AsNoTracking()
                .Where(pr => pr.EmployeeId == employee.Id)
                .ToListAsync();

            // Фільтр періоду в пам'яті (через DateTime запобігаємо переповненню int)
            payrolls = payrolls
                .Where(pr =>
                {
                    var prDate = new DateTime(pr.Year, pr.Month, 1);
                    return prDate >= startPeriod && prDate <= endPeriod;
                })
                .ToList();

            var cName = company?.Name ?? "";
            // For a sole proprietor the name comes from the director's full name, then the
            // company's full name, then its short name. For other company types it stays empty and
            // is not used.
            var directorShortForFop = isFop ? (director?.FullName ?? company?.FullName ?? cName) : "";
            var insuredName = isFop
                ? $"Фізична особа-підприємець {directorShortForFop}".Trim()
                : cName.Trim();
            var address = company?.Address?.Trim() ?? "";
            // The address is appended after a comma only when it has text, so the field never ends
            // in a dangling comma.
            var certInsuredName = !string.IsNullOrWhiteSpace(address)
                ? $"{insuredName}, {address}"
                : insuredName;

            var empFullName = person?.FullName ?? employee.FullName ?? "";
            var innString = person?.TaxId ?? "—";
            var directorShort = BuildInitialsLastName(director, company);

            // The "to" day is always the last day of the end month, whatever day endDate carries.
            // For example, an end date in February 2024 prints 29.
            int printDay = DateTime.DaysInMonth(endDate.Year, endDate.Month);

            // Готуємо словник замін (1:1 з маркерами)
            var certificateNumber = string.IsNullOrWhiteSpace(docNumber) ? "1" : docNumber;
            var issueDateText = docDate.ToString("dd.MM.yyyy");

            var replacements = new Dictionary<string, string>
            {
                { "{{Номер_Довідки}}", certificateNumber },
                { "{{Дата_Видачі}}", issueDateText },
                { "{{Працівник_ПІБ}}", empFullName },
                { "{{Підприємство_Повна_Назва}}", certInsuredName },
                { "{{Працівник_ІПН}}", innString },
                { "{{Період_З_День}}", startDate.Day.ToString("D2") },
                { "{{Період_З_Місяць}}", GetGenitiveMonth(startDate.Month) },
                { "{{Період_З_Рік}}", (startDate.Year % 100).ToString("D2") },
                { "{{Період_По_День}}", printDay.ToString("D2") },
                { "{{Період_По_Місяць}}", GetGenitiveMonth(endDate.Month) },
                { "{{Період_По_Рік}}", (endDate.Year % 100).ToString("D2") },
                { "{{Керівник_Підпис}}", directorShort }
            };

            var safeLastName = string.IsNullOrWhiteSpace(person?.LastName) ? "Employee" : Helpers.FileNameHelper.ToSafeFileName(person.LastName);
            // The second-precision timestamp keeps the file names of successive runs for the same
            // employee from colliding.
            var outPath = Path.Combine(Path.GetTempPath(), $"Довідка_Соцстрах_{safeLastName}_{System.DateTime.Now:yyyyMMddHHmmss}.docx");

            using (var templateStream = await Helpers.TemplateHelper.GetTemplateStreamAsync("InsuranceCertificateTemplate.docx"))
            using (WordDocument document = new WordDocument(templateStream, FormatType.Word2013))
            {
                // These stay null and -1 when no row in any table holds the month tag. In that
                // case no month rows are built and the total placeholders are never added to the
                // dictionary.
                DocIOTable? tableWithTags = null;
                DocIORow? templateRow = null;
                int templateRowIndex = -1;

                // Шукаємо таблицю і рядок з тегом {{Рядок_Місяць}}
                foreach (WSection section in document.Sections)
                {
                    foreach (DocIOTable t in section.Tables)
                    {
                        // Rows are scanned in document order, so the first tagged row of the first
                        // matching table is the one used. The inner break ends only this loop, so
                        // the null checks below stop the outer loops.
                        for (int r = 0; r < t.Rows.Count; r++)
                        {
                            if (RowContainsTag(t.Rows[r], "{{Рядок_Місяць}}"))
                            {
                                tableWithTags = t;
                                templateRow = t.Rows[r];
                                templateRowIndex = r;
                                break;
                            }
                        }
                        if (tableWithTags != null) break;
                    }
                    if (tableWithTags != null) break;
                }

                if (tableWithTags != null && templateRow != null)
                {
                    int totalDaysSum = 0;
                    decimal totalSalarySum = 0m;
                    decimal totalEsvSum = 0m;

                    int currentRowIndex = templateRowIndex;
                    var monthCursor = startPeriod;

                    // Генерація рядків: по одному на кожен місяць періоду
                    while (monthCursor <= endPeriod)
                    {
                        // A month with no matching row gives null here and zeros below. If several
                        // rows share the same month, only the first one counts.
                        var pr = payrolls.FirstOrDefault(pr => pr.Year == monthCursor.Year && pr.Month == monthCursor.Month);

                        int daysInCurrentMonth = DateTime.DaysInMonth(monthCursor.Year, monthCursor.Month);
                        decimal salaryVal = pr?.GrossSalary ?? 0m;
                        decimal esvVal = pr?.Esv ?? 0m;

                        // The rate stored on the payroll row is used when it is positive.
                        // Otherwise the rate comes from the employee's current disability flag,
                        // which also covers months with no payroll row.
                        decimal rateVal = pr != null && pr.AppliedEsvRate > 0
                            ? TaxConstants.ToPercentage(pr.AppliedEsvRate)
                            : (employee.IsDisabled ? TaxConstants.EsvDisabledRate : TaxConstants.EsvRate);

                        // Days are summed as whole calendar months, so January plus February 2024
                        // gives 31 + 29 = 60.
                        totalDaysSum += daysInCurrentMonth;
                        totalSalarySum += salaryVal;
                        totalEsvSum += esvVal;

                        string monthLabel = $"{GetNominativeMonth(monthCursor.Month)} {monthCursor.Year} р.";

                        // Створюємо чистий клон рядка і замінюємо в ньому маркери
                        DocIORow clonedRow = templateRow.Clone();
                        ReplaceTagInRow(clonedRow, "{{Рядок_Місяць}}", monthLabel);
                        ReplaceTagInRow(clonedRow, "{{Рядок_Дні}}", daysInCurrentMonth.ToString());
                        ReplaceTagInRow(clonedRow, "{{Рядок_ЗП}}", salaryVal.ToString("N2"));
                        ReplaceTagInRow(clonedRow, "{{Рядок_Внески}}", esvVal.ToString("N2"));
                        ReplaceTagInRow(clonedRow, "{{Рядок_Ставка}}", rateVal.ToString("0.00"));

                        // Вставляємо клон у таблицю
                        tableWithTags.Rows.Insert(currentRowIndex++, clonedRow);

                        // Зсуваємось на наступний місяць
                        monthCursor = monthCursor.AddMonths(1);
                    }

                    // Видаляємо шаблонний рядок з {{Рядок_Місяць}}
                    tableWithTags.Rows.Remove(templateRow);

                    // Обчислюємо і додаємо підсумкові ключі
                    long salaryIntPart = (long)Math.Truncate(totalSalarySum);

                    replacements["{{Всього_Дні}}"] = totalDaysSum.ToString();
                    replacements["{{Всього_ЗП}}"] = totalSalarySum.ToString("N2");
                    replacements["{{Всього_Внески}}"] = totalEsvSum.ToString("N2");

                    replacements["{{Всього_ЗП_Грн}}"] = salaryIntPart.ToString("N0");
                    replacements["{{Всього_ЗП_Коп}}"] = Helpers.AmountToUkrainianWords.GetKopecksString(totalSalarySum);
                    replacements["{{Сума_ЗП_Прописом}}"] = Helpers.AmountToUkrainianWords.GetNumberInWords(totalSalarySum);
                }

                // Масова заміна плейсхолдерів
                foreach (var pair in replacements)
                {
                    // Matching is not case-sensitive and not limited to whole words. A null value
                    // is written as empty text so the tag is still cleared.
                    document.Replace(pair.Key, pair.Value ?? "", false, false);
                }

                // FileMode.Create overwrites an existing file at the same path.
                using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write))
                {
                    document.Save(fs, FormatType.Word2013);
                }
            }

            return outPath;
        }

        /// <summary>
        /// Returns the initials of the first name and patronymic, each followed by a dot, then the
        /// last name. A missing first name only leaves a leading space, which Trim removes. Without
        /// a person or last name it falls back to the company's full name, then its short name,
        /// then empty.
        /// </summary>
        private static string BuildInitialsLastName(Person? person, Company? company)
        {
            if (person != null && !string.IsNullOrWhiteSpace(person.LastName))
            {
                string f = !string.IsNullOrWhiteSpace(person.FirstName) ? person.FirstName[0] + "." : "";
                string p = !string.IsNullOrWhiteSpace(person.Patronymic) ? person.Patronymic[0] + "." : "";
                return $"{f} {p} {person.LastName}".Trim();
            }
            return company?.FullName ?? company?.Name ?? "";
        }

        /// <summary>
        /// Any number outside 1 to 12 maps to an empty string.
        /// </summary>
        private static string GetNominativeMonth(int month) => month switch
        {
            1 => "січень", 2 => "лютий", 3 => "березень", 4 => "квітень",
            5 => "травень", 6 => "червень", 7 => "липень", 8 => "серпень",
            9 => "вересень", 10 => "жовтень", 11 => "листопад", 12 => "грудень",
            _ => ""
        };

        /// <summary>
        /// Genitive forms are used in the date fields of the period, such as "15 березня".
        /// Out-of-range numbers give an empty string.
        /// </summary>
        private static string GetGenitiveMonth(int month) => month switch
        {
            1 => "січня", 2 => "лютого", 3 => "березня", 4 => "квітня",
            5 => "травня", 6 => "червня", 7 => "липня", 8 => "серпня",
            9 => "вересня", 10 => "жовтня", 11 => "листопада", 12 => "грудня",
            _ => ""
        };
    }
}

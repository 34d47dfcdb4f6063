/*
 * Builds an income certificate as a DOCX file in the system temp folder from the
 * "SalaryCertificateTemplate.docx" template and returns its path. GenerateAsync loads the
 * employee's monthly payrolls, keeps those whose month falls between the start and end months, and
 * turns one tagged template table row into one row per month. Those month rows are filled in
 * directly, while the header fields and the totals go into one replacement map. The map is applied
 * across the whole document only after the table is expanded, because the totals are added to it
 * during expansion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using Microsoft.EntityFrameworkCore;
using static ElbeDor.Services.PdfTemplates.DocIORowTags;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Сервіс генерації довідки про доходи через платформонезалежний DOCX-шаблон Syncfusion.DocIO.
/// </summary>
public static partial class SalaryCertificateDocxService
{
    /// <summary>
    /// Company may be null, since every use of it is null-conditional; blank docNumber and
    /// destination fall back to "1" and "За місцем вимоги". Only the month and year of startDate
    /// and endDate matter.
    /// </summary>
    public static async Task<string> GenerateAsync(
        Company company,
        Employee employee,
        DateTime startDate,
        DateTime endDate,
        string docNumber,
        DateTime docDate,
        string destination,
        AppDbContext db)
    {
        if (employee == null) throw new ArgumentNullException(nameof(employee));

        var p = employee.Person;
        var dirPerson = company?.Person;
        var isFop = company?.CompanyType == CompanyType.Fop;

        // Визначення меж нормалізованих періодів (без технічних днів для коректного відліку кількості місяців)
        var startPeriod = new DateTime(startDate.Year, startDate.Month, 1);
        // For example, 15 Mar 2024 to 10 May 2024 becomes 1 Mar to 1 May, so all of March, April
        // and May are covered whatever the day of the month.
        var endPeriod = new DateTime(endDate.Year, endDate.Month, 1);

        // 1. Вибираємо фактичні зарплатні відомості (нарахування) за обраний діапазон
        var payrolls = await db.MonthlyPayrolls
            .AsNoTracking()
            .Where(pr => pr.EmployeeId == employee.Id)
            .ToListAsync();

        // Every payroll of the employee is loaded first and then filtered in memory by a
        // first-of-month date built from its Year and Month.
        payrolls = payrolls
            .Where(pr =>
            {
                var d = new DateTime(pr.Year, pr.Month, 1);
                return d >= startPeriod && d <= endPeriod;
            })
            .ToList();

        // 2. Формуємо рядки тексту підприємства для замін
        var fopFullNameStr = company?.Name ?? "";
        // For a sole proprietor the director's personal name is preferred, then the company's full
        // name and then its short name. Otherwise this value stays empty and the company name is
        // used instead.
        var fopDativeName = isFop
            ? (dirPerson?.FullName ?? company?.FullName ?? (company?.Name ?? ""))
            : "";

        // 3. Розрахунок кількості місяців прописом
        var monthsCount = (endPeriod.Year - startPeriod.Year) * 12 + endPeriod.Month - startPeriod.Month + 1;
        // Example: March to May 2024 gives 0*12 + 5 - 3 + 1 = 3, which becomes "3 місяці". If the
        // end month is before the start month the count is zero or negative, and the table loop
        // adds no rows.
        var monthsCountUkrainian = GetMonthsCountUkrainian(monthsCount);

        // 4. Розрахунок дати прийому на роботу
        var hireDate = employee.HireDate ?? employee.OrderDate ?? DateTime.Today;

        var employeeFullName = p?.FullName ?? employee.FullName ?? "";
        // The dative form is only built when a Person exists. If it comes back blank, the map
        // entry below falls back to the plain full name.
        var employeeDativeName = p != null ? UkrainianDeclensionService.ToDative(p, false) : employeeFullName;

        // 5. Формування базової мапи змінних заміни для тегів у рядках
        var replacements = new Dictionary<string, string>
        {
            { "{{Номер_Довідки}}", string.IsNullOrWhiteSpace(docNumber) ? "1" : docNumber },
            { "{{Дата_Видачі}}", docDate.ToString("dd.MM.yyyy") },
            { "{{Куди_Видана}}", string.IsNullOrWhiteSpace(destination) ? "За місцем вимоги" : destination },
            { "{{Працівник_ПІБ_Давальний}}", string.IsNullOrWhiteSpace(employeeDativeName) ? employeeFullName : employeeDativeName },
            { "{{Працівник_ПІБ}}", employeeFullName },
            { "{{Працівник_ІПН}}", p?.TaxId ?? "—" },
            { "{{Підприємство_Працює_У}}", isFop ? "Фізична особа-підприємець " + fopDativeName : fopFullNameStr },
            { "{{Дата_Прийому}}", hireDate.ToString("dd.MM.yyyy") },
            { "{{Вид_Працевлаштування}}", employee.IsMainJob ? "основним місцем роботи" : "сумісництвом" },
            { "{{Посада}}", employee.Position ?? "" },
            { "{{Оклад}}", employee.BaseSalary > 0 ? employee.BaseSalary.ToString("N2") : "0.00" },
            { "{{Кількість_Місяців_Текст}}", monthsCountUkrainian },
            { "{{Керівник_Підпис_Повний}}", isFop ? "Фізична особа-підприємець " + BuildSignatureName(dirPerson, company) : (company?.DirectorPosition ?? "Директор") + " " + BuildSignatureName(dirPerson, company) }
        };

        // The timestamp has one-second resolution, so two calls for the same last name within one
        // second produce the same path. The later file then overwrites the earlier one through
        // FileMode.Create.
        var safeName = string.IsNullOrWhiteSpace(p?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(p.LastName);
        var tempDocxPath = Path.Combine(Path.GetTempPath(), $"Довідка_Доходи_{safeName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

        // The document is built on top of the template stream, and both are disposed only after
        // saving.
        using (var templateStream = await TemplateHelper.GetTemplateStreamAsync("SalaryCertificateTemplate.docx"))
        {
            using (var doc = new Syncfusion.DocIO.DLS.WordDocument(templateStream, Syncfusion.DocIO.FormatType.Docx))
            {
                // 6. ДИНАМІЧНА ЕКСПАНСІЯ ТАБЛИЦІ ПОМІСЯЧНИХ НАРАХУВАНЬ
                Syncfusion.DocIO.DLS.WTableRow templateMonthRow = null;
                int templateIndex = -1;
                Syncfusion.DocIO.DLS.WTable targetTable = null;

                // Only the first row in any section's table that holds the month tag is taken as
                // the template. The three breaks stop the search at that first match.
                foreach (Syncfusion.DocIO.DLS.WSection section in doc.Sections)
                {
                    foreach (Syncfusion.DocIO.DLS.WTable table in section.Tables)
                    {
                        for (int i = 0; i < table.Rows.Count; i++)
                        {
                            if (RowContainsTag(table.Rows[i], "{{Рядок_Місяць}}"))
                            {
                                targetTable = table;
                                templateMonthRow = table.Rows[i];
                                templateIndex = i;
                                break;
                            }
                        }
                        if (targetTable != null) break;
                    }
                    if (targetTable != null) break;
                }

                // Without a tagged row, the totals and amount-in-words entries are never added to
                // the map. Their tags then stay in the output unchanged.
                if (targetTable != null && templateMonthRow != null)
                {
                    decimal sumGross = 0m;
                    decimal sumTax = 0m;
                    decimal sumAlimony = 0m;
                    decimal sumToPay = 0m;

                    // Each clone is inserted at the current index, and the index then advances.
                    // Months therefore appear in chronological order above the template row, which
                    // is removed after the loop.
                    int currentInsertIndex = templateIndex;
                    var cursor = startPeriod;

                    while (cursor <= endPeriod)
                    {
                        // A month with no payroll shows zeros. If there are several payrolls for
                        // the same month, only the first one found is used.
                        var pr = payrolls.FirstOrDefault(x => x.Year == cursor.Year && x.Month == cursor.Month);
                        
                        decimal gross = pr?.GrossSalary ?? 0m;
                        decimal tax = (pr?.Pdfo ?? 0m) + (pr?.Vz ?? 0m);
                        decimal alimony = pr?.AlimonyAmount ?? 0m;
                        // The stored net amount is used when present; otherwise net is computed.
                        // Example: gross 10000.00, tax 1950.00 and alimony 0 give 8050.00. For a
                        // month with no payroll every part is zero.
                        decimal net = pr?.NetSalary ?? (gross - tax - alimony);

                        sumGross += gross;
                        sumTax += tax;
                        sumAlimony += alimony;
                        sumToPay += net;

                        string monthLabel = $"{GetNominativeMonth(cursor.Month)} {cursor.Year} р.";

                        // The row is cloned so that the tagged template stays unchanged for the
                        // following months.
                        var clonedRow = templateMonthRow.Clone();
                        
                        ReplaceTagInRow(clonedRow, "{{Рядок_Місяць}}", monthLabel);
                        ReplaceTagInRow(clonedRow, "{{Рядок_Нараховано}}", gross.ToString("N2"));
                        ReplaceTagInRow(clonedRow, "{{Рядок_Податки}}", tax.ToString("N2"));
                        ReplaceTagInRow(clonedRow, "{{Рядок_Аліменти}}", alimony.ToString("N2"));
                        ReplaceTagInRow(clonedRow, "{{Рядок_ДоСплати}}", net.ToString("N2"));

                        targetTable.Rows.Insert(currentInsertIndex++, clonedRow);
                        cursor = cursor.AddMonths(1);
                    }

                    // Видаляємо оригінальний шаблонний рядок з документа
                    targetTable.Rows.Remove(templateMonthRow);

                    // Додаємо підсумкові показники до компоновки мапи генерації
                    replacements["{{Всього_Нараховано}}"] = sumGross.ToString("N2");
                    replacements["{{Всього_Податки}}"] = sumTax.ToString("N2");
                    replacements["{{Всього_Аліменти}}"] = sumAlimony.ToString("N2");
                    replacements["{{Всього_ДоСплати}}"] = sumToPay.ToString("N2");

                    // Сума прописом для суми нарахування
                    replacements["{{Сума_Нараховано_Прописом}}"] = ElbeDor.Services.Helpers.AmountToUkrainianWords.Convert(sumGross);
                    
                    // Сума прописом для «до сплати»
                    replacements["{{Сума_ДоСплати_Прописом}}"] = ElbeDor.Services.Helpers.AmountToUkrainianWords.Convert(sumToPay);
                }

                // 7. СКЛЕЮВАННЯ ТЕКСТОВИХ ЗАМІН ПО ВСЬОМУ ДОКУМЕНТУ
                foreach (var kvp in replacements)
                {
                    // Matching ignores case and word boundaries. The closing braces keep a tag
                    // such as "{{Працівник_ПІБ}}" from matching inside
                    // "{{Працівник_ПІБ_Давальний}}".
                    doc.Replace(kvp.Key, kvp.Value ?? "", false, false);
                }

                // FileMode.Create replaces any existing file at this path.
                using (var outStream = new FileStream(tempDocxPath, FileMode.Create, FileAccess.Write))
                {
                    doc.Save(outStream, Syncfusion.DocIO.FormatType.Docx);
                }
            }
        }

        // This method does not delete the temp file; deleting it is up to the caller.
        return tempDocxPath;
    }

    /// <summary>Форматування кількості місяців з правильною відмінною ("5 місяців", "1 місяць", "3 місяці").</summary>
    private static string GetMonthsCountUkrainian(int count)
    {
        // Math.Abs keeps the remainders non-negative for negative counts. Examples: 12 and 111
        // take "місяців" through the 11–19 rule, 21 takes "місяць", 3 takes "місяці", and 0 or 5
        // takes "місяців".
        int lastTwo = Math.Abs(count) % 100;
        int lastOne = lastTwo % 10;

        if (lastTwo >= 11 && lastTwo <= 19) return $"{count} місяців";
        if (lastOne == 1) return $"{count} місяць";
        if (lastOne >= 2 && lastOne <= 4) return $"{count} місяці";
        return $"{count} місяців";
    }

    /// <summary>Склеювання імені та прізвища керівника для підпису.</summary>
    private static string BuildSignatureName(Person person, Company company)
    {
        // The director's name is used only when both first and last name are present. It is
        // returned upper-cased as "FIRST LAST".
        if (person != null && !string.IsNullOrWhiteSpace(person.FirstName) && !string.IsNullOrWhiteSpace(person.LastName))
            return (person.FirstName + " " + person.LastName).ToUpper();

        // The fallback removes every "ФОП" from the company name, ignoring case, and then trims
        // and upper-cases what is left. With no company the result is an empty string.
        return (company?.FullName ?? company?.Name ?? "").Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper();
    }

    /// <summary>Місяць називного відмінка для таблиці.</summary>
    private static string GetNominativeMonth(int month)
    {
        // Any value outside 1–12 yields an empty string; the table loop only ever passes calendar
        // months.
        return month switch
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
    }
}

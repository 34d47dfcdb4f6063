/*
 * Builds an employment contract .docx from a Word template for one employee of a company.
 * GenerateAsync first resolves every value through fallback chains: the generated-document
 * snapshot, then the employee record, then the company or director person. It gathers those values
 * into a tag dictionary. With the template open, it rebuilds the {{job_type}} placeholder as two
 * text runs, with formatting marking the one that matches the employment kind. It then replaces
 * all remaining tags and saves to the temp directory. The private helpers format passport details,
 * signature names and the start date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ElbeDor.Domain;
using ElbeDor.Helpers;
using ElbeDor.Services.DocTemplates;
using ElbeDor.Services.Helpers;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace ElbeDor.Services.PdfTemplates
{
    public static class HireContractDocxService
    {
        /// <summary>
        /// Any of company, employee and doc may be null: each lookup falls through to the next
        /// source or to an empty value. It returns the path of the saved .docx.
        /// </summary>
        public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument? doc = null)
        {
            var emp = employee?.Person;
            var dir = company?.Person;

            // 1. ЛОГІКА ДАТ ЗГІДНО З ЕТАЛОНОМ
            // Дата договору (doc_date)
            DateTime d = doc?.CreatedAt ?? employee?.ContractDate ?? employee?.HireDate ?? DateTime.Today;

            // Дата початку роботи (work_start_date)
            DateTime e = doc?.EffectiveDate ?? employee?.HireDate ?? d;

            // The document number falls back to the employee id when that is positive, and
            // otherwise to "1". A null employee makes the comparison false, so it yields "1".
            string docNum = string.IsNullOrWhiteSpace(doc?.DocumentNumber) ? (employee?.Id > 0 ? employee.Id.ToString() : "1") : doc.DocumentNumber;
            string city = DocTemplateContext.ExtractCity(company?.DisplayAddress);
            if (string.IsNullOrWhiteSpace(city)) city = "_________________________"; // Резерв, якщо адреси фірми немає

            // 2. ДАНІ ПРОТИ ПІДПИСАНТТА (Роботодавця)
            string fopLast = (dir?.LastName ?? ExtractLastName(company?.Name)).ToUpper();
            // With no director person, the last name above comes from the first word of the
            // company name after "ФОП" is removed. All employer name parts and the address are
            // uppercased in the current culture.
            string fopFirst = (dir?.FirstName ?? "").ToUpper();
            string fopMid = (dir?.Patronymic ?? "").ToUpper();
            string fopBirth = dir?.BirthDate?.ToString("dd.MM.yyyy") ?? "";
            string fopTax = company?.TaxId ?? "";
            string fopAddr = (company?.DisplayAddress ?? "").ToUpper();
            string fopPassport = BuildPassportString(dir);
            string fopSignName = BuildFopSignatureName(dir, company);

            // 3. ДАНІ ПРАЦІВНИКА
            string empLast = emp?.LastName ?? "";
            string empFirst = emp?.FirstName ?? "";
            string empMid = emp?.Patronymic ?? "";
            string empBirth = emp?.BirthDate?.ToString("dd.MM.yyyy") ?? "";
            string position = doc?.SnapshotPosition ?? employee?.Position ?? "";
            string empAddr = emp?.Address ?? "";
            string empPassport = BuildPassportString(emp);
            string empTax = emp?.TaxId ?? "";
            string empSignName = BuildEmployeeSignatureName(emp);

            // The snapshot salary wins over the employee's base salary. Zero or negative values
            // show "0.00" and fixed words instead of being passed to the converter.
            decimal salaryAmount = doc?.SnapshotSalary ?? employee?.BaseSalary ?? 0;
            string salAmountStr = salaryAmount > 0 ? salaryAmount.ToString("N2") : "0.00";
            string salWordsStr = salaryAmount > 0 ? AmountToUkrainianWords.Convert(salaryAmount) : "Нуль гривень 00 копійок";

            // Форматована дата без слова "з", оскільки воно є в Word шаблоні вище: "з {{work_start_date}}"
            string workStartFormatted = FormatWorkStartDate(e);

            // The lookup is case-insensitive, and the Replace calls below also ignore case. Some
            // values are mapped to two tags so that the body and the signature block can each use
            // their own tag.
            var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Загальні
                { "{{doc_num}}", docNum },
                { "{{city}}", city },
                { "{{doc_date}}", d.ToString("dd.MM.yyyy") },
                { "{{work_start_date}}", workStartFormatted },

                // Роботодавець (FOP)
                { "{{fop_last_name}}", fopLast },
                { "{{fop_first_name}}", fopFirst },
                { "{{fop_patronymic}}", fopMid },
                { "{{fop_birth_date}}", fopBirth },
                { "{{fop_tax_id}}", fopTax },
                { "{{comp_tax_id}}", fopTax }, // Для підпису
                { "{{fop_address}}", fopAddr },
                { "{{comp_address}}", fopAddr }, // Для підпису
                { "{{fop_passport}}", fopPassport },
                { "{{boss_signature}}", fopSignName },
                { "{{fop_signature}}", fopSignName },

                // Працівник
                { "{{emp_last_name}}", empLast },
                { "{{emp_first_name}}", empFirst },
                { "{{emp_patronymic}}", empMid },
                { "{{emp_birth_date}}", empBirth },
                { "{{position}}", position },
                { "{{emp_address}}", empAddr },
                { "{{emp_passport}}", empPassport },
                { "{{emp_tax_id}}", empTax },
                { "{{emp_signature}}", empSignName },

                // Фінанси
                { "{{salary}}", salAmountStr },
                { "{{salary_words}}", salWordsStr }
            };

            string safeName = string.IsNullOrWhiteSpace(emp?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(emp.LastName);
            // The timestamp has one-second precision. Two contracts for the same surname within
            // the same second share a path, and FileMode.Create overwrites the earlier file.
            string outPath = Path.Combine(Path.GetTempPath(), $"Трудовий_договір_{safeName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            using (Stream? templateStream = await TemplateHelper.GetTemplateStreamAsync("HireContractTemplate.docx"))
            using (WordDocument wordDoc = new WordDocument(templateStream, FormatType.Docx))
            {
                // A missing employee counts as main-job employment.
                bool isMainJob = employee?.IsMainJob ?? true;
                // {{job_type}} is not in the tag dictionary, so it is handled only here. If the
                // template lacks it, the paragraph rebuild is skipped.
                TextSelection? jobTypeSelection = wordDoc.Find("{{job_type}}", false, false);
                if (jobTypeSelection != null)
                {
                    // GetAsOneRange merges the match into a single run even if the tag spans
                    // several runs. This gives one child entity that can be located and removed.
                    WTextRange jobTypeRange = jobTypeSelection.GetAsOneRange();
                    WParagraph paragraph = jobTypeRange.OwnerParagraph;
                    int index = paragraph.ChildEntities.IndexOf(jobTypeRange);

                    // Both new runs copy the tag's character format so they keep its font. Exactly
                    // one space separates the two phrases, and it always sits in the run that is
                    // not marked.
                    WTextRange firstPart = new WTextRange(wordDoc);
                    firstPart.ApplyCharacterFormat(jobTypeRange.CharacterFormat);
                    firstPart.Text = isMainJob ? "за основним місцем роботи;" : "за основним місцем роботи; ";

                    WTextRange secondPart = new WTextRange(wordDoc);
                    secondPart.ApplyCharacterFormat(jobTypeRange.CharacterFormat);
                    secondPart.Text = isMainJob ? " за сумісництвом" : "за сумісництвом";

                    // The underline property is found by reflection and set by enum value. The
                    // selected run gets the value named single and the other gets none. If the
                    // property is not found, both runs keep the copied formatting.
                    var property = typeof(Syncfusion.DocIO.DLS.WCharacterFormat).GetProperty("UnderlineStyle");
                    if (property != null)
                    {
                        var single = Enum.ToObject(property.PropertyType, 1);
                        var none = Enum.ToObject(property.PropertyType, 0);
                        property.SetValue(firstPart.CharacterFormat, isMainJob ? single : none);
                        property.SetValue(secondPart.CharacterFormat, !isMainJob ? single : none);
                    }

                    // The tag run is removed before inserting. Inserting the second part and then
                    // the first at the same index leaves the first part ahead of the second.
                    paragraph.ChildEntities.RemoveAt(index);
                    paragraph.ChildEntities.Insert(index, secondPart);
                    paragraph.ChildEntities.Insert(index, firstPart);
                }

                foreach (var kvp in tags)
                {
                    // Not whole-word, so a tag is also replaced when it touches neighbouring text.
                    wordDoc.Replace(kvp.Key, kvp.Value ?? "", false, false);
                }

                using (FileStream finalStream = new FileStream(outPath, FileMode.Create, FileAccess.Write))
                {
                    wordDoc.Save(finalStream, FormatType.Docx);
                }
            }

            return outPath;
        }

        /// <summary>
        /// When the director has both first and last name, the result is "FIRST LAST" uppercased.
        /// Otherwise it uses the company's full or short name with every "ФОП" removed, trimmed and
        /// uppercased.
        /// </summary>
        private static string BuildFopSignatureName(Person? person, Company company)
        {
            if (person != null && !string.IsNullOrWhiteSpace(person.FirstName) && !string.IsNullOrWhiteSpace(person.LastName))
            {
                return $"{person.FirstName} {person.LastName}".ToUpper();
            }

            return (company?.FullName ?? company?.Name ?? "")
                   .Replace("ФОП", "", StringComparison.OrdinalIgnoreCase)
                   .Trim()
                   .ToUpper();
        }

        /// <summary>
        /// The first name is kept as written and only the last name is uppercased. Trim drops the
        /// stray space when either part is missing.
        /// </summary>
        private static string BuildEmployeeSignatureName(Person? person)
        {
            if (person == null) return "";
            return $"{person.FirstName} {person.LastName?.ToUpper()}".Trim();
        }

        /// <summary>
        /// Each non-empty piece is added in a fixed order (number, issuing body, issue date) and
        /// joined with ", ". A null person, or one with none of these fields set, gives a dash.
        /// </summary>
        private static string BuildPassportString(Person? person)
        {
            if (person == null) return "—";
            var parts = new List<string>();

            string typeName = person.PassportType.ToDisplayName();
            if (!string.IsNullOrWhiteSpace(person.PassportSeriesNumber))
                parts.Add($"{typeName} № {person.PassportSeriesNumber}");

            if (!string.IsNullOrWhiteSpace(person.PassportIssuedBy))
                parts.Add($"орган, що видав: {person.PassportIssuedBy}");

            if (person.PassportIssueDate.HasValue)
                parts.Add($"дата видачі: {person.PassportIssueDate.Value:dd.MM.yyyy}");

            return parts.Count > 0 ? string.Join(", ", parts) : "—";
        }

        /// <summary>
        /// Produces e.g. "05 березня" plus the year and "р.". The day is padded to two digits and
        /// the month is written as a word.
        /// </summary>
        private static string FormatWorkStartDate(DateTime date)
        {
            string monthName = GetUkrainianMonthGenitive(date.Month);
            // Шаблон сам додасть слово "з" ("з {{work_start_date}}")
            return $"{date.Day:D2} {monthName} {date.Year} р.";
        }

        /// <summary>
        /// Takes the first word after removing "ФОП", e.g. "ФОП X Y" gives "X". If removal leaves
        /// nothing, the unstripped input is returned.
        /// </summary>
        private static string ExtractLastName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var parts = name.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[0] : name;
        }

        /// <summary>
        /// DateTime.Month is always 1–12, so the empty fallback is not reached from
        /// FormatWorkStartDate.
        /// </summary>
        private static string GetUkrainianMonthGenitive(int month) => month switch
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
}

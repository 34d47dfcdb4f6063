/*
 * Fills a Word dismissal-statement template with values from the company, the employee and an
 * optional generated-document record, saves the result as a .docx in the temp folder and returns
 * its path. Dates come from the document record first, then the employee, then today. Each value
 * is registered under two tag spellings, so a template using either set is filled. Private helpers
 * build declined names through UkrainianDeclensionService and choose the reason text.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using Syncfusion.DocIO.DLS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.DocIO;

namespace ElbeDor.Services.PdfTemplates
{
    public static class DismissalStatementDocxService
    {
        /// <summary>
        /// Company, employee and doc may all be null, and every value then has a fallback. The
        /// caller receives the path and owns the file.
        /// </summary>
        public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument? doc = null)
        {
            var p = employee?.Person;
            var boss = company?.Person;

            // Example: with no doc and no StatementDate, the issue date is today.
            var issueDate = doc?.CreatedAt ?? employee?.StatementDate ?? DateTime.Today;
            // The effective date falls back to the already resolved issue date, so with neither
            // doc nor DismissalDate both dates print the same.
            var effectiveDate = doc?.EffectiveDate ?? employee?.DismissalDate ?? issueDate;

            // The ignore-case comparer makes Add throw on two keys that differ only by case. The
            // template replacement itself is made case-insensitive by the Replace arguments.
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Оригінальні (з тегами)
                { "{{boss_pos}}", company?.CompanyType == CompanyType.Fop ? "Фізичній особі–підприємцю" : $"{company?.DirectorPosition ?? "Директору"} {company?.Name}" },
                { "{{boss_name}}", BuildDirectorDativeName(boss, company) },
                { "{{emp_genitive}}", BuildEmployeeGenitiveHeader(p) },
                { "{{position}}", doc?.SnapshotPosition ?? employee?.Position ?? "" },
                { "{{dismissal_date}}", effectiveDate.ToString("dd.MM.yyyy") },
                { "{{dismissal_reason}}", BuildDismissalReasonText(employee, doc) },
                { "{{statement_date}}", issueDate.ToString("dd.MM.yyyy") },
                { "{{emp_signature}}", BuildEmployeeSignatureName(p) },

                { "{{Кому_Посада}}", company?.CompanyType == CompanyType.Fop ? "Фізичній особі–підприємцю" : $"{company?.DirectorPosition ?? "Директору"} {company?.Name}" },
                { "{{Керівник_ПІБ_Давальний}}", BuildDirectorDativeName(boss, company) },
                { "{{Працівник_ПІБ_Родовий_Шапка}}", BuildEmployeeGenitiveHeader(p) },
                { "{{Посада}}", doc?.SnapshotPosition ?? employee?.Position ?? "" },
                { "{{ДатаЗвільнення}}", effectiveDate.ToString("dd.MM.yyyy") },
                { "{{ПідставаЗвільнення}}", BuildDismissalReasonText(employee, doc) },
                { "{{ДатаЗаяви}}", issueDate.ToString("dd.MM.yyyy") },
                { "{{Працівник_Підпис}}", BuildEmployeeSignatureName(p) }
            };

            // A blank last name falls back to "Employee".
            var safeName = string.IsNullOrWhiteSpace(p?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(p.LastName);
            string tempDir = Path.GetTempPath();
            // The timestamp resolves to the second, so two calls in the same second for the same
            // last name produce the same path.
            string tempPath = Path.Combine(tempDir, $"Заява_звільнення_{safeName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            using var srcStream = await Helpers.TemplateHelper.GetTemplateStreamAsync("DismissalStatementTemplate.docx");
            using var document = new WordDocument(srcStream, Syncfusion.DocIO.FormatType.Docx);
            // The two false arguments make matching case-insensitive and not limited to whole
            // words. A null value is written as an empty string.
            foreach (var kvp in data) document.Replace(kvp.Key, kvp.Value ?? "", false, false);

            // FileMode.Create overwrites any existing file at this path.
            using var outStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
            document.Save(outStream, Syncfusion.DocIO.FormatType.Docx);

            return tempPath;
        }

        /// <summary>
        /// Gives the first and last name in the dative case, upper-cased, when a last name exists.
        /// Otherwise it gives the company's FullName or Name.
        /// </summary>
        private static string BuildDirectorDativeName(Person? person, Company? company)
        {
            if (person != null && !string.IsNullOrWhiteSpace(person.LastName))
            {
                bool isMale = IsMale(person);
                string fn = UkrainianDeclensionService.DeclineFirstName(person.FirstName, isMale, UkrainianGrammarCase.Dative);
                string ln = UkrainianDeclensionService.DeclineLastName(person.LastName, isMale, UkrainianGrammarCase.Dative);
                return $"{fn} {ln}".ToUpper().Trim();
            }
            // Removes every "ФОП" occurrence, ignoring case, then trims and upper-cases, so "ФОП
            // Alpha" becomes "ALPHA". With no company the result is empty.
            return (company?.FullName ?? company?.Name ?? "").Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper();
        }

        /// <summary>
        /// Returns an empty string for a null person. Otherwise the result is the upper-cased
        /// genitive last name followed by the genitive first name and patronymic. Trim drops the
        /// trailing space when the patronymic declines to empty.
        /// </summary>
        private static string BuildEmployeeGenitiveHeader(Person? person)
        {
            if (person == null) return "";
            bool isMale = IsMale(person);
            string ln = UkrainianDeclensionService.DeclineLastName(person.LastName, isMale, UkrainianGrammarCase.Genitive).ToUpper();
            string fn = UkrainianDeclensionService.DeclineFirstName(person.FirstName, isMale, UkrainianGrammarCase.Genitive);
            string pat = UkrainianDeclensionService.DeclinePatronymic(person.Patronymic ?? "", isMale, UkrainianGrammarCase.Genitive);

            return $"{ln} {fn} {pat}".Trim();
        }

        /// <summary>
        /// Prints the first name as stored and the last name upper-cased. A null last name leaves
        /// just the first name after Trim.
        /// </summary>
        private static string BuildEmployeeSignatureName(Person? person)
        {
            if (person == null) return "";
            return $"{person.FirstName} {person.LastName?.ToUpper()}".Trim();
        }

        /// <summary>
        /// Priority is doc.Notes, then doc.DismissalReasonText, then emp.DismissalReason, then a
        /// fixed default. For the last two, an exact match on a catalog entry's DisplayName or Id
        /// returns that entry's ReasonText; otherwise the raw text is used. Every trailing period
        /// is removed.
        /// </summary>
        private static string BuildDismissalReasonText(Employee? emp, GeneratedDocument? doc)
        {
            if (!string.IsNullOrWhiteSpace(doc?.Notes)) return doc.Notes.TrimEnd('.');

            if (!string.IsNullOrWhiteSpace(doc?.DismissalReasonText))
            {
                var catReason = DismissalReasons.All.FirstOrDefault(x => x.DisplayName == doc.DismissalReasonText || x.Id == doc.DismissalReasonText);
                if (catReason != null) return catReason.ReasonText.TrimEnd('.');
                return doc.DismissalReasonText.TrimEnd('.');
            }

            if (!string.IsNullOrWhiteSpace(emp?.DismissalReason))
            {
                var catReason = DismissalReasons.All.FirstOrDefault(r => r.DisplayName == emp.DismissalReason || r.Id == emp.DismissalReason);
                if (catReason != null) return catReason.ReasonText.TrimEnd('.');
                return emp.DismissalReason.TrimEnd('.');
            }

            return "за власним бажанням (ст. 38 КЗпП України)";
        }

        /// <summary>
        /// Treats a null person as male. Any Gender value other than Male counts as not male.
        /// </summary>
        private static bool IsMale(Person? p)
        {
            if (p == null) return true;
            return p.Gender == Gender.Male;
        }
    }
}

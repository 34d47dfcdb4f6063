/*
 * Fills a Word hire-order template with company, employee and order data, saves the result as a
 * .docx in the temp folder and returns that path. GenerateAsync resolves dates, the order number,
 * the position and the salary by trying the generated document first, then the employee, then
 * fixed defaults. When a database context is passed, it also finds the employee's newest
 * non-cancelled hire application, which the order then cites as its reason. The private builders
 * turn Person and Company data into header, declined-name and signature strings, and all
 * placeholders are then replaced in one pass before saving.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace ElbeDor.Services.PdfTemplates
{
    public static class HireOrderDocxService
    {
        public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument doc, AppDbContext db)
        {
            var pers = employee?.Person;
            var dir = company?.Person;

            // The order date prefers the document's creation time, then the employee's order date,
            // then today; the effective date falls back to orderDate, so the two match when
            // nothing else is set.
            DateTime orderDate = doc?.CreatedAt ?? employee?.OrderDate ?? DateTime.Today;
            DateTime effectiveDate = doc?.EffectiveDate ?? employee?.HireDate ?? orderDate;
            // statementDate matters only when no application document is found; BuildOrderReason
            // then cites it instead.
            DateTime statementDate = employee?.StatementDate ?? orderDate;

            bool isFop = company?.CompanyType == CompanyType.Fop;

            // A stored document number wins; otherwise the employee id gets a suffix (Id 42 gives
            // "42-К"), and a missing employee or Id 0 gives "1-К".
            string orderNum = !string.IsNullOrWhiteSpace(doc?.DocumentNumber) ? doc.DocumentNumber : (employee?.Id > 0 ? $"{employee.Id}-К" : "1-К");
            string pos = doc?.SnapshotPosition ?? employee?.Position ?? "";
            decimal sal = doc?.SnapshotSalary ?? employee?.BaseSalary ?? 0;

            // Пошук відповідної заяви працівника
            GeneratedDocument appDoc = null;
            if (db != null && employee != null)
            {
                // Takes the newest matching application by CreatedAt; AsNoTracking means the
                // returned entity is not tracked by the context.
                appDoc = await db.GeneratedDocuments.AsNoTracking()
                    .Where(d => d.EmployeeId == employee.Id && d.Type == DocumentType.HireApplication && !d.IsCancelled)
                    .OrderByDescending(d => d.CreatedAt)
                    .FirstOrDefaultAsync();
            }

            // Keys are the literal placeholders in the template. A positive salary is formatted
            // with N2 in the current culture, and zero or a negative value prints "0.00". The
            // head's position is fixed text for a FOP, otherwise DirectorPosition or "Директор".
            var replacements = new Dictionary<string, string>
            {
                { "{{Підприємство_Шапка_Повна}}", BuildCompanyFullHeader(company, dir, isFop) },
                { "{{Підприємство_Шапка_Скорочена}}", BuildCompanyShortHeader(company, dir, isFop) },
                { "{{Код_ЄДРПОУ}}", company?.TaxId ?? "" },
                { "{{ДатаНаказу}}", orderDate.ToString("dd.MM.yyyy") },
                { "{{НомерНаказу}}", orderNum },
                { "{{Працівник_ПІБ_Родовий_Ініціали}}", BuildGenitiveWithInitials(pers) },
                { "{{Працівник_ПІБ_Знахідний_Капс}}", BuildAccusativeWithCapsLastName(pers) },
                { "{{Посада}}", pos },
                { "{{ДатаПочаткуРоботи}}", effectiveDate.ToString("dd.MM.yyyy") },
                { "{{Оклад}}", sal > 0 ? sal.ToString("N2") : "0.00" },
                { "{{Підстава}}", BuildOrderReason(pers, statementDate, appDoc, doc?.Notes) },
                { "{{Керівник_Посада}}", isFop ? "Фізична особа-підприємець" : (company?.DirectorPosition ?? "Директор") },
                { "{{Керівник_Підпис}}", BuildDirectorSignatureName(dir, company) },
                { "{{Працівник_Підпис}}", BuildEmployeeSignatureName(pers) }
            };

            // The output name joins a sanitized last name, or "Employee" when it is blank, with
            // the local time to the second.
            string safeLastName = string.IsNullOrWhiteSpace(pers?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(pers.LastName);
            string tempFilePath = Path.Combine(Path.GetTempPath(), $"Наказ_прийом_{safeLastName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            // The using declarations keep the template stream and the document open until the
            // method ends, after Save has written the file.
            using var templateStream = await TemplateHelper.GetTemplateStreamAsync("HireOrderDocxService.docx");
            using var document = new WordDocument(templateStream, FormatType.Docx);

            // Each placeholder is replaced wherever it occurs, ignoring case and not requiring a
            // whole word; a null value becomes an empty string.
            foreach (var kvp in replacements)
                document.Replace(kvp.Key, kvp.Value ?? "", false, false);

            // FileMode.Create overwrites any existing file at this path.
            using var outStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write);
            document.Save(outStream, FormatType.Docx);

            return tempFilePath;
        }

        /// <summary>
        /// Passes no context, so no application lookup runs and the reason falls back to the
        /// statement date and "1-ЗВ" unless usable notes exist.
        /// </summary>
        public static Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument doc = null)
        {
            return GenerateAsync(company, employee, doc, (AppDbContext)null);
        }

        // ==========================================
        // 🔥 ГЕНЕРАТОРИ ТЕКСТУ НАКАЗУ
        // ==========================================
        private static string BuildCompanyFullHeader(Company comp, Person dir, bool isFop)
        {
            if (isFop)
            {
                // The name comes from the director's FullName, then the company's FullName, then
                // Name. Every "ФОП" is removed in any case, so "ФОП Іваненко Петро" becomes
                // "ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ ІВАНЕНКО ПЕТРО".
                string rawName = dir?.FullName ?? comp?.FullName ?? comp?.Name ?? "";
                // Видаляємо "ФОП" (якщо воно є) і беремо саме ПІБ
                string pib = rawName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
                return $"ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ {pib.ToUpper()}";
            }
            // Other company types show the company Name in upper case, or an empty string.
            return comp?.Name?.ToUpper() ?? "";
        }
        private static string BuildCompanyShortHeader(Company comp, Person dir, bool isFop)
        {
            if (isFop)
            {
                // With a director, this gives the last name plus initials, e.g. Петренко Олег
                // Іванович becomes "ФОП ПЕТРЕНКО О. І."; without one it uses the company Name.
                string pib = dir == null ? (comp?.Name ?? "") : $"{dir.LastName} {GetInitials(dir.FirstName, dir.Patronymic)}";
                return $"ФОП {pib.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper()}";
            }
            return comp?.Name ?? "";
        }

        private static string BuildGenitiveWithInitials(Person p)
        {
            if (p == null) return "";
            bool isMale = IsMale(p);
            // Only the last name is declined; the first name and patronymic are reduced to
            // initials, so grammatical case does not affect them.
            string ln = UkrainianDeclensionService.DeclineLastName(p.LastName, isMale, UkrainianGrammarCase.Genitive);
            return $"{ln} {GetInitials(p.FirstName, p.Patronymic)}";
        }

        private static string BuildAccusativeWithCapsLastName(Person p)
        {
            if (p == null) return "";
            bool isMale = IsMale(p);
            // The last name is upper-cased after declension. A null patronymic is passed as empty,
            // and Trim then removes the trailing space it leaves.
            string ln = UkrainianDeclensionService.DeclineLastName(p.LastName, isMale, UkrainianGrammarCase.Accusative).ToUpper();
            string fn = UkrainianDeclensionService.DeclineFirstName(p.FirstName, isMale, UkrainianGrammarCase.Accusative);
            string pn = UkrainianDeclensionService.DeclinePatronymic(p.Patronymic ?? "", isMale, UkrainianGrammarCase.Accusative);
            return $"{ln} {fn} {pn}".Trim();
        }

        private static string BuildOrderReason(Person p, DateTime fallbackStatementDate, GeneratedDocument appDoc, string customNotes)
        {
            // Custom notes are used verbatim only if they are non-blank, longer than 15 characters
            // and don't start with either standard prefix; anything else gets a generated reason.
            if (!string.IsNullOrWhiteSpace(customNotes) &&
                !customNotes.StartsWith("Прийняття на посаду", StringComparison.OrdinalIgnoreCase) &&
                !customNotes.StartsWith("Заява ", StringComparison.OrdinalIgnoreCase) &&
                customNotes.Length > 15)
                return customNotes;

            string shortName = BuildGenitiveWithInitials(p);
            // The application's creation date is preferred over the statement date, and a missing
            // application number defaults to "1-ЗВ".
            DateTime safeStatementDate = appDoc?.CreatedAt ?? fallbackStatementDate;
            string appNum = !string.IsNullOrWhiteSpace(appDoc?.DocumentNumber) ? appDoc.DocumentNumber : "1-ЗВ";

            return $"заява {shortName} від {safeStatementDate:dd.MM.yyyy}, зареєстрована за № {appNum}.";
        }
        private static string BuildDirectorSignatureName(Person person, Company company)
        {
            // Якщо в базі є особа керівника
            if (person != null && !string.IsNullOrWhiteSpace(person.LastName))
            {
                // The signature takes the form first name in title case followed by the last name
                // in upper case.
                string first = FormatTitleCase(person.FirstName);
                string last = person.LastName.Trim().ToUpper();
                return $"{first} {last}".Trim();
            }
            else
            {
                // Якщо особи немає (fallback), беремо з Company.FullName або Name
                string pibSource = company?.FullName ?? company?.Name ?? "";

                // Видаляємо префікс ФОП / Фізична особа-підприємець
                string cleanName = pibSource.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase)
                                            .Replace("Фізична особа-підприємець", "", StringComparison.OrdinalIgnoreCase)
                                            .Trim();

                // The first word is read as the last name and the second as the first name; the
                // rest is ignored. So "ФОП Коваль Ірина Петрівна" gives "Ірина КОВАЛЬ", and a
                // single word is returned unchanged.
                string[] parts = cleanName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    // розбираємо: прізвище, ім'я, по батькові
                    string last = parts[0].ToUpper();
                    string first = FormatTitleCase(parts[1]);
                    return $"{first} {last}".Trim();
                }

                return cleanName; // якщо не можемо розібрати, повертаємо як є
            }
        }
        private static string BuildEmployeeSignatureName(Person person)
        {
            if (person == null) return "";
            string first = FormatTitleCase(person.FirstName);
            // A null last name becomes empty, and Trim drops the spacing left by any blank part.
            string last = (person.LastName ?? "").Trim().ToUpper();
            return $"{first} {last}".Trim();
        }       
        private static string FormatTitleCase(string text)
        {
            // For example, " оЛЕНА " becomes "Олена"; case is changed using the current culture.
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Trim();
            if (text.Length == 1) return text.ToUpper();
            return char.ToUpper(text[0]) + text.Substring(1).ToLower();
        }
        private static string GetInitials(string first, string patronymic)
        {
            // Each initial is the value's first character as stored; blank parts are omitted, and
            // Trim removes the space when only one initial exists.
            string f = !string.IsNullOrWhiteSpace(first) ? $"{first[0]}." : "";
            string m = !string.IsNullOrWhiteSpace(patronymic) ? $"{patronymic[0]}." : "";
            return $"{f} {m}".Trim();
        }
        /// <summary>
        /// A null person counts as male, and any Gender other than Male counts as not male.
        /// </summary>
        private static bool IsMale(Person p) => p == null ? true : p.Gender == Gender.Male;
    }
}

/*
 * Fills the Word order template with either a release-from-work order or a contract-suspension
 * order, chosen by the document type, and saves the result to a timestamped file in the temp
 * folder. GenerateAsync first derives the date, number, position, title, body text and basis,
 * preferring values on the optional GeneratedDocument and falling back to the employee and
 * company. It then maps each {{tag}} to its text, opens the template stream, replaces every tag
 * across the whole document and saves. BuildNameWithCapsLastName supplies the declined name for
 * the body text. The caller gets the path and owns the file.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace ElbeDor.Services.PdfTemplates
{
    /// <summary>
    /// Fills the order releasing an employee from work for mobilization (ст. 119 КЗпП) or suspending
    /// the employment contract (ст. 13 Закону № 2136-IX); both use MobilizationOrderTemplate.docx.
    /// Returns the path of a new temp .docx.
    /// </summary>
    public static class MobilizationOrderDocxService
    {
        /// <summary>
        /// Any argument may be null: every access goes through ?. or a null check, so missing data
        /// ends up as empty text or a default value.
        /// </summary>
        public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument? doc = null)
        {
            var pers = employee?.Person;
            var dir = company?.Person;
            bool isFop = company?.CompanyType == CompanyType.Fop;
            bool isSuspension = doc?.Type == DocumentType.SuspensionContractOrder;

            // The order date falls back to today, and the effective date falls back to the order
            // date, so an order with no document has both dates set to today.
            DateTime orderDate = doc?.CreatedAt ?? DateTime.Today;
            DateTime startDate = doc?.EffectiveDate ?? orderDate;
            // A non-blank DocumentNumber wins. Otherwise employee Id 42 gives "42-К", and an Id of
            // 0 or less, or no employee, gives "1-К".
            string orderNum = !string.IsNullOrWhiteSpace(doc?.DocumentNumber) ? doc.DocumentNumber : (employee?.Id > 0 ? $"{employee.Id}-К" : "1-К");
            // The position snapshot stored on the document is preferred over the employee's
            // current position.
            string pos = doc?.SnapshotPosition ?? employee?.Position ?? "";

            string title = isSuspension
                ? "Про призупинення дії трудового договору"
                : "Про увільнення від роботи у зв'язку з призовом на військову службу під час мобілізації";
            // Suspension wording needs the name in the instrumental case ("з ІВАНЕНКОМ…"), and
            // release wording needs the accusative ("УВІЛЬНИТИ ІВАНЕНКА…"), so the case passed to
            // the name builder must match the branch.
            string text = isSuspension
                ? $"ПРИЗУПИНИТИ з {startDate:dd.MM.yyyy} дію трудового договору з {BuildNameWithCapsLastName(pers, UkrainianGrammarCase.Instrumental)}, {pos}, на період дії воєнного стану (ст. 13 Закону України «Про організацію трудових відносин в умовах воєнного стану»)."
                : $"УВІЛЬНИТИ від роботи {BuildNameWithCapsLastName(pers, UkrainianGrammarCase.Accusative)}, {pos}, з {startDate:dd.MM.yyyy} у зв'язку з призовом на військову службу під час мобілізації, зберігши місце роботи і посаду на строк військової служби (ст. 119 КЗпП України).";
            // Notes, when not blank, replace the default basis for either kind of order.
            string basis = !string.IsNullOrWhiteSpace(doc?.Notes) ? doc.Notes
                : isSuspension ? "ст. 13 Закону України № 2136-IX" : "повістка / довідка ТЦК та СП";

            // For a ФОП the header is the prefix plus the director's full name (or the company's
            // FullName, then Name) with any "ФОП" removed case-insensitively, then trimmed and
            // upper-cased. So "ФОП Іваненко І.І." becomes "ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ ІВАНЕНКО
            // І.І.".
            var replacements = new Dictionary<string, string>
            {
                { "{{Підприємство_Шапка_Повна}}", isFop
                    ? "ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ " + (dir?.FullName ?? company?.FullName ?? company?.Name ?? "").Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper()
                    : company?.Name?.ToUpper() ?? "" },
                { "{{Код_ЄДРПОУ}}", company?.TaxId ?? "" },
                { "{{ДатаНаказу}}", orderDate.ToString("dd.MM.yyyy") },
                { "{{НомерНаказу}}", orderNum },
                { "{{Назва_Наказу}}", title },
                { "{{Текст_Наказу}}", text },
                { "{{Підстава}}", basis },
                { "{{Керівник_Посада}}", isFop ? "Фізична особа-підприємець" : (company?.DirectorPosition ?? "Директор") },
                { "{{Керівник_Підпис}}", dir == null ? (company?.Name ?? "") : $"{dir.FirstName} {dir.LastName?.ToUpper()}".Trim() },
                { "{{Працівник_Підпис}}", pers == null ? "" : $"{pers.FirstName} {pers.LastName?.ToUpper()}".Trim() }
            };

            // A blank surname gives "Employee" in the file name; otherwise it is passed through
            // ToSafeFileName before it goes into the path.
            string safeLastName = string.IsNullOrWhiteSpace(pers?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(pers.LastName);
            // The timestamp is precise to the second. FileMode.Create replaces any file that
            // already has this name.
            string tempFilePath = Path.Combine(Path.GetTempPath(), $"Наказ_{(isSuspension ? "призупинення" : "мобілізація")}_{safeLastName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            // Both using declarations keep the template stream and the document open until the
            // method ends, so they are disposed only after Save.
            using var templateStream = await TemplateHelper.GetTemplateStreamAsync("MobilizationOrderTemplate.docx");
            using var document = new WordDocument(templateStream, FormatType.Docx);

            // Replace runs with matchCase and wholeWord both false, so a tag matches anywhere in
            // the text regardless of case. A null value is written as empty.
            foreach (var kvp in replacements)
                document.Replace(kvp.Key, kvp.Value ?? "", false, false);

            // The output stream is disposed when the method exits, before the returned task
            // completes, so the file is complete by the time the caller opens it.
            using var outStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write);
            document.Save(outStream, FormatType.Docx);

            return tempFilePath;
        }

        // "ІВАНЕНКА Івана Івановича" (accusative) or "ІВАНЕНКОМ Іваном Івановичем" (instrumental).
        private static string BuildNameWithCapsLastName(Person? p, UkrainianGrammarCase grammarCase)
        {
            if (p == null) return "";
            // Any gender other than Female, including an unset one, is declined as male.
            bool isMale = p.Gender != Gender.Female;
            string ln = UkrainianDeclensionService.DeclineLastName(p.LastName, isMale, grammarCase).ToUpper();
            string fn = UkrainianDeclensionService.DeclineFirstName(p.FirstName, isMale, grammarCase);
            // A null patronymic is declined as empty; the final Trim drops the trailing space it
            // would leave.
            string pn = UkrainianDeclensionService.DeclinePatronymic(p.Patronymic ?? "", isMale, grammarCase);
            return $"{ln} {fn} {pn}".Trim();
        }
    }
}

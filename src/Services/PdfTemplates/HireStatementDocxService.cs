/*
 * Fills the hire application template, addressed from the employee to the company head, saves it
 * as a .docx in the temp folder and returns the path. Dates come from the document, then the
 * employee, then today, and the start date is split into separate day, month and year
 * placeholders. The addressee lines differ for FOP companies, and the attachment line depends on
 * the employee's passport type.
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
    public static class HireStatementDocxService
    {
        public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument doc = null)
        {
            var pers = employee?.Person;
            var dir = company?.Person;

            // Дати документа
            DateTime applicationDate = doc?.CreatedAt ?? employee?.StatementDate ?? DateTime.Today;
            // With no document date or hire date, the start date equals the application date.
            DateTime effectiveDate = doc?.EffectiveDate ?? employee?.HireDate ?? applicationDate;

            bool isFop = company?.CompanyType == CompanyType.Fop;

            // The head's name is declined to the dative when a director Person exists; otherwise
            // the company FullName or Name is used, with "ФОП" removed and upper-cased. For
            // non-FOP companies the addressee combines the position (default "Директору") with the
            // company name.
            var replacements = new Dictionary<string, string>
    {
        { "{{Кому_Посада}}", isFop ? "Фізичній особі – підприємцю" : $"{company?.DirectorPosition ?? "Директору"} {company?.Name}" },
        { "{{Керівник_ПІБ_Давальний}}", dir != null ? UkrainianDeclensionService.ToDative(dir, true) : (company?.FullName ?? company?.Name ?? "").Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper() },
        { "{{Працівник_ПІБ_Родовий}}", UkrainianDeclensionService.ToGenitive(pers, false) },
        { "{{Працівник_Адреса}}", pers?.Address ?? "" },
        { "{{Посада}}", employee?.Position ?? "" },
        { "{{Підприємство_Назва}}", company?.Name ?? "" },
        { "{{ДеньПочатку}}", effectiveDate.ToString("dd") },
        { "{{МісяцьПочатку}}", effectiveDate.ToString("MM") },
        { "{{РікПочатку}}", effectiveDate.ToString("yyyy") },
        { "{{ДодатокПаспорт}}", BuildPassportAttachment(pers) },
        { "{{ДатаЗаяви}}", applicationDate.ToString("dd.MM.yyyy") }
    };

            string safeLastName = string.IsNullOrWhiteSpace(pers?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(pers.LastName);
            // FileMode.Create below overwrites a file with the same name and timestamp.
            string tempFilePath = Path.Combine(Path.GetTempPath(), $"Заява_прийом_{safeLastName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            using var templateStream = await TemplateHelper.GetTemplateStreamAsync("HireStatementTemplate.docx");
            using var document = new WordDocument(templateStream, FormatType.Docx);

            // Placeholders are replaced case-insensitively and anywhere in the text; a null value
            // becomes empty.
            foreach (var kvp in replacements)
                document.Replace(kvp.Key, kvp.Value ?? "", false, false);

            using var outStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write);
            document.Save(outStream, FormatType.Docx);

            return tempFilePath;
        }

        private static string BuildPassportAttachment(Person person)
        {
            // A null person gets generic passport and tax card text, and any type not matched
            // below falls back to the citizen passport.
            if (person == null) return "Скан-копію паспорта та картки платника податків";

            return person.PassportType switch
            {
                PassportType.IdCard => "Скан-копію ID-картки та витягу про місце проживання",
                PassportType.Foreign => "Скан-копію закордонного паспорта",
                _ => "Скан-копію паспорта громадянина України"
            };
        }
    }
}

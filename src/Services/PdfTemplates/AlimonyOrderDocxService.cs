/*
 * Produces an alimony deduction order as a DOCX file. It maps company, employee and optional
 * generated-document data to placeholder values, then replaces each placeholder in the
 * AlimonyOrderTemplate.docx template with Syncfusion DocIO. The result is saved to a timestamped
 * file in the temp folder, and that path is returned. Company, employee and doc may each be null,
 * and most fields then fall back to empty strings or fixed defaults.
 */
using System;
using System.Collections.Generic;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.DocTemplates;
using ElbeDor.Services.Helpers;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using System.IO;
using System.Threading.Tasks;

namespace ElbeDor.Services.PdfTemplates
{
    public static class AlimonyOrderDocxService
    {
        public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument? doc = null)
        {
            // The signature placeholders are built from the first name and the upper-cased last
            // name, then trimmed, so a missing first name leaves no leading space.
            var person = employee?.Person;
            var companyPerson = company?.Person;
            // Without a stored document the order is dated today, and the alimony start date falls
            // back to that same date when the employee has none.
            var date = doc?.CreatedAt ?? DateTime.Today;
            var start = employee?.AlimonyStartDate ?? date;

            // A null company makes this false. For a sole proprietor the header is the fixed
            // prefix plus the owner's name with any "ФОП" removed and upper-cased, and the
            // signer's position switches to the proprietor wording.
            var isFop = company?.CompanyType == CompanyType.Fop;

            // Поля шаблону наказу, що замінюються нативним Syncfusion Replace у вказаному порядку.
            var replacements = new Dictionary<string, string>
            {
                { "{{Підприємство_Шапка_Повна}}", isFop
                    ? "ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ " + (companyPerson?.FullName ?? company?.FullName ?? company?.Name ?? "").Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper()
                    : (company?.FullName ?? company?.Name ?? "") },
                { "{{Код_ЄДРПОУ}}", company?.TaxId ?? "" },
                { "{{НомерНаказу}}", doc?.DocumentNumber ?? "1-К" },
                { "{{ДатаНаказу}}", date.ToString("dd.MM.yyyy") },
                { "{{Місто}}", DocTemplateContext.ExtractCity(company?.DisplayAddress) },
                { "{{Працівник_ПІБ_Родовий}}", UkrainianDeclensionService.ToGenitive(person, false) },
                { "{{Працівник_ПІБ_Давальний}}", person != null ? UkrainianDeclensionService.ToDative(person, false) : "" },
                { "{{Посада}}", employee?.Position ?? "" },
                { "{{Підстава}}", doc?.Notes ?? $"Виконавчий лист № {employee?.AlimonyDocNumber} від {start:dd.MM.yyyy}" },
                { "{{РозмірАліментів}}", employee?.AlimonyType == AlimonyCalculationType.Percentage
                    ? $"{employee.AlimonyPercent:G29}% фактичного заробітку (доходу)"
                    : $"{employee?.AlimonyFixedAmount:N2} грн щомісячно" },
                { "{{ДатаПочатку}}", start.ToString("dd.MM.yyyy") },
                { "{{Одержувач_ПІБ}}", employee?.AlimonyRecipientName ?? "" },
                { "{{Одержувач_ІПН}}", employee?.AlimonyRecipientTaxId ?? "" },
                { "{{Одержувач_IBAN}}", employee?.AlimonyRecipientIban ?? "" },
                { "{{Керівник_Посада}}", isFop ? "Фізична особа-підприємець" : (company?.DirectorPosition ?? "Директор") },
                { "{{Керівник_Підпис}}", companyPerson == null ? (company?.Name ?? "")
                    : (companyPerson.FirstName + " " + companyPerson.LastName?.ToUpper()).Trim() },
                { "{{Працівник_Підпис}}", person == null ? ""
                    : (person.FirstName + " " + person.LastName?.ToUpper()).Trim() },
            };

            // The last name is sanitized for use in a file name, or replaced by "Employee" when
            // blank; the timestamp is precise to the second.
            var tempDocxPath = Path.Combine(Path.GetTempPath(), $"Наказ_аліменти_{(string.IsNullOrWhiteSpace(person?.LastName) ? "Employee" : ElbeDor.Services.Helpers.FileNameHelper.ToSafeFileName(person.LastName))}_{DateTime.Now:yyyyMMddHHmmss}.docx");

            using (var inputStream = await ElbeDor.Services.Helpers.TemplateHelper.GetTemplateStreamAsync("AlimonyOrderTemplate.docx"))
            using (var document = new WordDocument(inputStream, FormatType.Docx))
            {
                foreach (var kvp in replacements)
                    document.Replace(kvp.Key, kvp.Value ?? "", false, false);

                // The output stream closes before the document does, and both close before the
                // path is returned, so the caller gets a complete file.
                using var outStream = new FileStream(tempDocxPath, FileMode.Create, FileAccess.Write);
                document.Save(outStream, FormatType.Docx);
            }

            return tempDocxPath;
        }
    }
}

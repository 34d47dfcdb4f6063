/*
 * Fills the vacation application DOCX template and returns the path of the saved copy. It derives
 * the dates, duration and leave wording from the optional document, and it declines the director
 * and employee names for the addressee and signer tags. It uses the same replace-and-save flow as
 * the order generator.
 */
using ElbeDor.Domain;
using ElbeDor.Data;
using ElbeDor.Services.Helpers;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Генерація заяви про відпустку у форматі DOCX з шаблону.
/// </summary>
public static class VacationStatementDocxService
{
    public static async Task<string> GenerateAsync(Company? company, Employee? employee, GeneratedDocument? doc = null, AppDbContext? db = null)
    {
        var emp = employee?.Person;
        var comp = company?.Person;
        var isFop = company?.CompanyType == Domain.Enums.CompanyType.Fop;

        var docDate = doc?.CreatedAt ?? DateTime.Today;
        // Without a document, the leave starts 14 days after the statement date and lasts 14 days.
        var effDate = doc?.EffectiveDate ?? docDate.AddDays(14);
        var duration = doc?.DurationDays ?? 14;
        // Unpaid leave is recognised only from the document type.
        var isUnpaid = doc?.Type == Domain.DocumentType.UnpaidVacationApplication;

        // For paid leave, a blank note gives an empty basis, which the paid leave wording does not
        // use.
        var basis = SanitizeReasonNote(doc?.Notes, isUnpaid);
        var leaveKind = isUnpaid ? $"відпустку без збереження заробітної плати ({basis})" : "щорічну основну відпустку";

        var replacements = new Dictionary<string, string>
        {
            { "{{boss_pos}}", isFop ? "Фізичній особі–підприємцю" : $"{company?.DirectorPosition ?? "Директору"} {company?.Name}" },
            { "{{boss_name}}", comp != null ? UkrainianDeclensionService.ToDative(comp, isPosition: false) : (company?.FullName ?? company?.Name ?? "") },
            { "{{emp_name}}", emp?.FullName ?? "Працівник" },
            { "{{emp_genitive}}", UkrainianDeclensionService.ToGenitive(emp, isPosition: false) },
            { "{{date_from}}", effDate.ToString("dd.MM.yyyy") },
            { "{{days}}", duration.ToString() },
            { "{{statement_date}}", docDate.ToString("dd.MM.yyyy") },
            { "{{leave_kind}}", leaveKind }
        };

        string? fileName = string.IsNullOrWhiteSpace(emp?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(emp.LastName);
        string tempDocxPath = Path.Combine(Path.GetTempPath(), $"Заява_відпустка_{fileName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

        using var templateStream = await TemplateHelper.GetTemplateStreamAsync("VacationStatementTemplate.docx");
        using var word = new Syncfusion.DocIO.DLS.WordDocument(templateStream, Syncfusion.DocIO.FormatType.Docx);

        foreach (var pair in replacements)
        {
            word.Replace(pair.Key, pair.Value ?? "", false, false);
        }

        using var output = new FileStream(tempDocxPath, FileMode.Create, FileAccess.Write);
        word.Save(output, Syncfusion.DocIO.FormatType.Docx);

        return tempDocxPath;
    }

    private static string SanitizeReasonNote(string? raw, bool isUnpaid)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return isUnpaid ? "ст. 26 КЗпП України (воєнний стан)" : "";
        
        var text = raw.Trim().TrimEnd('.');
        
        // A note that starts with the unpaid-leave phrase itself is replaced by the default
        // article. Without this, the phrase would appear twice, because leaveKind already wraps
        // the basis after that phrase.
        if (text.StartsWith("відпустка без збереження", StringComparison.OrdinalIgnoreCase) || 
            text.StartsWith("відпустку без збереження", StringComparison.OrdinalIgnoreCase))
        {
            return "ст. 26 КЗпП України (воєнний стан)";
        }
        
        return text;
    }
}

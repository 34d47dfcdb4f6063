/*
 * Fills a Word template for the P-2 personnel card of one employee by swapping placeholder tokens
 * for values taken from the company, employee and person records. Generate finds the template and,
 * when given a database context, looks up the newest saved hire order. It then builds a
 * token-to-text dictionary with the private helpers, applies every replacement to the loaded
 * document and saves the result to the temp folder. It can also convert that file to PDF. The
 * helpers split the passport value, compose the header and signature names, and map a month number
 * to a Ukrainian month word.
 */
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Services.Export;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using System.IO;
using ElbeDor.Helpers;

namespace ElbeDor.Services.PdfTemplates;

public static class EmployeeP2DocxService
{
    /// <summary>
    /// Returns the path of the saved DOCX, or the converter's result when openAsPdf is true. Null
    /// company, employee or person values do not throw here: their placeholders get empty text or
    /// fixed defaults.
    /// </summary>
    public static string Generate(
        Company company,
        Employee employee,
        AppDbContext? db = null,
        bool openAsPdf = false,
        IDocumentConverterService? converter = null)
    {
        string templateFileName = "EmployeeP2Template.docx";
        string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", templateFileName);

        // The application base directory is tried first, then the working directory. If neither
        // holds the file, the exception reports the second path.
        if (!File.Exists(templatePath))
        {
            templatePath = Path.Combine(Directory.GetCurrentDirectory(), "Templates", templateFileName);
        }

        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException($"Шаблон форми П-2 не знайдено: {templatePath}");
        }

        var person = employee?.Person;
        var director = company?.Person;
        bool isFop = company?.CompanyType == Domain.Enums.CompanyType.Fop;
        // Hire date wins over order date, which wins over today. The same value fills both the
        // card date and the hire date below.
        DateTime fillingDate = employee?.HireDate ?? employee?.OrderDate ?? DateTime.Today;
        DateTime? birthDate = person?.BirthDate;

        // Номер наказу про прийняття
        string hireOrderNumber = "Наказ про прийняття";
        // Without both db and employee the generic label stays. The query picks the newest
        // HireOrder for this employee and company by CreatedAt. The date shown is the record's
        // creation date, not the hire date.
        if (db != null && employee != null)
        {
            var savedOrder = db.GeneratedDocuments
                .Where(d => d.EmployeeId == employee.Id && d.CompanyId == employee.CompanyId && d.Type == DocumentType.HireOrder)
                .OrderByDescending(d => d.CreatedAt)
                .FirstOrDefault();

            if (savedOrder != null)
            {
                hireOrderNumber = $"Наказ від {savedOrder.CreatedAt:dd.MM.yyyy} № {savedOrder.DocumentNumber}";
            }
        }

        var (passSeries, passNumber) = ParsePassport(person);

        // Keys must match the template text. Both spellings of the first-name and patronymic
        // tokens are listed so either form in the template is filled. A key the template lacks
        // matches nothing. Both address tokens take the same Address field.
        var replacements = new Dictionary<string, string>
        {
            // --- Шапка ---
            { "{{Підприємство_Шапка_Повна}}", BuildCompanyFullHeader(company, director, isFop) },
            { "{{Код_ЄДРПОУ}}", company?.TaxId ?? "" },
            { "{{ДатаЗаповнення}}", fillingDate.ToString("dd.MM.yyyy") },
            { "{{ТабельнийНомер}}", employee?.Id.ToString() ?? "1" },

            // --- Особисті дані ---
            { "{{ІПН}}", person?.TaxId ?? "" },
            { "{{Стать}}", person != null ? person.Gender.ToDisplayName() : "чоловіча" },
            { "{{ВидРоботи}}", employee != null && employee.IsMainJob ? "основна" : "за сумісництвом" },
            { "{{Прізвище}}", person?.LastName ?? "" },
            { "{{Імя}}", person?.FirstName ?? "" },
            { "{{Ім'я}}", person?.FirstName ?? "" },
            { "{{ПоБатькові}}", person?.Patronymic ?? "" },
            { "{{По-батькові}}", person?.Patronymic ?? "" },
            { "{{ДеньНародження}}", birthDate.HasValue ? birthDate.Value.ToString("dd") : "___" },
            { "{{МісяцьНародження}}", birthDate.HasValue ? GetUkrainianMonth(birthDate.Value.Month) : "________" },
            { "{{РікНародження}}", birthDate.HasValue ? birthDate.Value.ToString("yyyy") : "____" },
            { "{{Громадянство}}", !string.IsNullOrWhiteSpace(person?.Citizenship) ? person.Citizenship : "Україна" },
            { "{{Адреса_Проживання}}", person?.Address ?? "" },
            { "{{Адреса_Реєстрації}}", person?.Address ?? "" },

            // --- Паспорт ---
            { "{{Паспорт_Серія}}", passSeries },
            { "{{Паспорт_Номер}}", passNumber },
            { "{{Паспорт_КимВиданий}}", person?.PassportIssuedBy ?? "" },
            { "{{Паспорт_ДатаВидачі}}", person?.PassportIssueDate?.ToString("dd.MM.yyyy") ?? "" },

            // --- Інші відмітки ---
            { "{{Пенсія_Пільги}}", employee != null && employee.IsDisabled ? "Особа з інвалідністю (пільгова ставка ЄСВ)" : "" },
            { "{{Звільнення_ДатаПричина}}", BuildDismissalInfo(employee) },

            // --- Прийняття на роботу ---
            { "{{Прийом_Дата}}", fillingDate.ToString("dd.MM.yyyy") },
            { "{{Посада}}", employee?.Position ?? "" },
            { "{{Код_КП}}", employee?.ProfessionCode ?? "" },
            { "{{Оклад}}", employee != null && employee.BaseSalary > 0 ? employee.BaseSalary.ToString("N2") : "0.00" },
            { "{{Прийом_Наказ}}", hireOrderNumber },

            // --- Підписи ---
            { "{{Керівник_Посада}}", !isFop ? (company?.DirectorPosition ?? "Директор") : "Фізична особа-підприємець" },
            { "{{Керівник_Підпис}}", BuildFopSignatureName(director, company) },
            { "{{Працівник_Підпис}}", BuildEmployeeSignatureName(person) }
        };

        // The timestamp has one-second resolution. Two runs for the same last name within one
        // second produce the same path, and FileMode.Create below overwrites the earlier file.
        string baseName = string.IsNullOrWhiteSpace(person?.LastName) ? "Employee" : person!.LastName;
        string tempDocxPath = Path.Combine(Path.GetTempPath(), $"Особова_картка_П2_{baseName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

        // The template is only read, with FileShare.ReadWrite so it still opens while another
        // process has it open. Output always goes to the separate temp file.
        using var stream = new FileStream(templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var document = new WordDocument(stream, FormatType.Docx);

        foreach (var replacement in replacements)
        {
            // The flags request a case-insensitive match that need not be a whole word, so each
            // token is replaced wherever it appears.
            document.Replace(replacement.Key, replacement.Value ?? "", false, false);
        }

        using (var outputStream = new FileStream(tempDocxPath, FileMode.Create, FileAccess.Write))
        {
            document.Save(outputStream, FormatType.Docx);
        }

        if (openAsPdf)
        {
            // A default converter is built only when the caller passes none.
            converter ??= new SyncfusionDocumentConverterService();
            return converter.ConvertDocxToPdf(tempDocxPath, null);
        }

        return tempDocxPath;
    }

    /// <summary>
    /// ID cards and all-digit values go wholly into the number. Otherwise leading letters form the
    /// series and the rest the number, e.g. "АБ 123456" gives ("АБ", "123456"). If either part is
    /// empty, a value with exactly two space-separated parts is split on the space, and anything
    /// else becomes the number alone.
    /// </summary>
    private static (string Series, string Number) ParsePassport(Person? p)
    {
        if (p == null || string.IsNullOrWhiteSpace(p.PassportSeriesNumber))
            return ("", "");

        string val = p.PassportSeriesNumber.Trim();

        if (p.PassportType == Domain.Enums.PassportType.IdCard || val.All(char.IsDigit))
            return ("", val);

        string series = new string(val.TakeWhile(char.IsLetter).ToArray()).Trim();
        string number = new string(val.SkipWhile(char.IsLetter).ToArray()).Trim();

        if (!string.IsNullOrEmpty(series) && !string.IsNullOrEmpty(number))
            return (series, number);

        var parts = val.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 ? (parts[0], parts[1]) : ("", val);
    }

    /// <summary>
    /// For an FOP the director's full name is preferred, then the company's full name, then its
    /// short name. Every "ФОП" in it is removed ignoring case before the uppercase title is
    /// prefixed. Other companies get the uppercased short name, or empty text.
    /// </summary>
    private static string BuildCompanyFullHeader(Company? comp, Person? dir, bool isFop)
    {
        if (isFop)
        {
            string fullFopName = dir?.FullName ?? comp?.FullName ?? comp?.Name ?? "";
            string cleanName = fullFopName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
            return $"ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ {cleanName.ToUpper()}";
        }
        return comp?.Name?.ToUpper() ?? "";
    }

    /// <summary>
    /// Both the dismissal-order flag and a date are required. A blank reason falls back to a
    /// generic word.
    /// </summary>
    private static string BuildDismissalInfo(Employee? emp)
    {
        if (emp != null && emp.HasDismissalOrder && emp.DismissalDate.HasValue)
        {
            string reason = !string.IsNullOrWhiteSpace(emp.DismissalReason) ? emp.DismissalReason : "звільнений";
            return $"{emp.DismissalDate.Value:dd.MM.yyyy} р., {reason}";
        }
        return "";
    }

    /// <summary>
    /// First and last name are uppercased only when both are non-blank. Otherwise the company's
    /// full or short name is used with every "ФОП" removed.
    /// </summary>
    private static string BuildFopSignatureName(Person? person, Company? company)
    {
        if (person != null && !string.IsNullOrWhiteSpace(person.FirstName) && !string.IsNullOrWhiteSpace(person.LastName))
            return $"{person.FirstName} {person.LastName}".ToUpper();

        string fullName = company?.FullName ?? company?.Name ?? "";
        return fullName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper();
    }

    /// <summary>
    /// Only the last name is uppercased. Trim drops the leading or trailing space left when one
    /// name part is missing.
    /// </summary>
    private static string BuildEmployeeSignatureName(Person? person)
    {
        if (person == null) return "";
        return $"{person.FirstName} {person.LastName?.ToUpper()}".Trim();
    }

    /// <summary>
    /// Any value outside 1–12 yields empty text.
    /// </summary>
    private static string GetUkrainianMonth(int month)
    {
        return month switch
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

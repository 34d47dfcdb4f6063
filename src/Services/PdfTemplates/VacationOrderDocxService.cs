/*
 * Fills the vacation order DOCX template and returns the path of the saved copy. GenerateAsync
 * takes its data from the company, the employee, and an optional document and vacation schedule,
 * with a fallback for each value that is missing. It builds a dictionary from each template tag to
 * its text, using the helpers for names in the right grammatical case, initials, headers and
 * signature names. It then replaces every tag in the loaded template and writes the result to a
 * time-stamped file in the system temp folder.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ElbeDor.Services.PdfTemplates;

/// <summary>
/// Генерація наказу про надання відпустки у форматі DOCX з шаблону.
///
/// Шаблон: Templates/VacationOrderTemplate.docx
/// Використовує Syncfusion.DocIO для заміни тегів у шаблоні.
///
/// Теги у шаблоні:
///   {{comp_full}}, {{comp_short}}, {{comp_tax_id}}
///   {{doc_date}}, {{doc_num}}
///   {{emp_name}}, {{emp_dative}}, {{emp_dative_caps}}, {{emp_genitive}}
///   {{position}}, {{days}}, {{date_from}}, {{date_to}}
///   {{leave_kind}}, {{work_year_clause}}
///   {{statement_date}}, {{basis}}
///   {{boss_pos}}, {{boss_signature}}, {{emp_signature}}
/// </summary>
public static class VacationOrderDocxService
{
    /// <summary>
    /// Генерує або оновлює наказ про відпустку з використанням шаблону .docx.
    /// </summary>
    public static async Task<string> GenerateAsync(
        Company company,
        Employee employee,
        GeneratedDocument? doc = null,
        VacationSchedule? vacation = null)
    {
        var empPerson = employee?.Person;
        var dirPerson = company?.Person;
        // The order date comes from the existing document's creation date, then the schedule's
        // order date, then today. Every derived date falls back from it.
        var today = doc?.CreatedAt ?? vacation?.OrderDate ?? DateTime.Today;
        // Without a schedule the leave starts two weeks after the order date, and the end date
        // counts the start day itself. For example, a start on the 1st with 24 days ends on the
        // 24th.
        var vacationStart = vacation?.StartDate ?? today.AddDays(14);
        var daysCount = vacation?.DaysCount ?? TaxConstants.YearlyVacationDays;
        var vacationEnd = vacation?.EndDate ?? vacationStart.AddDays(daysCount - 1);
        // The basis is the leave application; the employee's StatementDate is the hire statement's.
        var statementDate = vacation?.ApplicationDocument?.CreatedAt ?? employee?.StatementDate ?? today;
        // This flag changes the full and short headers and the boss position text.
        var isFop = company?.CompanyType == CompanyType.Fop;

        // Either the schedule's unpaid flag or an unpaid-order document type makes the order
        // unpaid. This removes the working-year clause and the schedule line from the basis.
        bool isUnpaid = (vacation?.IsUnpaid == true) || (doc?.Type == DocumentType.UnpaidVacationOrder);

        // The document's own number comes first, then the schedule's order number, then the fixed
        // default.
        var docNum = !string.IsNullOrWhiteSpace(doc?.DocumentNumber)
            ? doc.DocumentNumber
            : !string.IsNullOrWhiteSpace(vacation?.OrderNumber) ? vacation.OrderNumber : "1-В";

        // Розрахунок робочого року: з дня прийняття
        var workYear = CalculateWorkingYear(employee?.HireDate, vacationStart);
        var workYearStart = workYear.yearStart;
        var workYearEnd = workYear.yearEnd;

        // The reason only appears inside the unpaid leave wording.
        var reason = !string.IsNullOrWhiteSpace(vacation?.ReasonNote)
            ? vacation.ReasonNote
            : !string.IsNullOrWhiteSpace(doc?.Notes) ? doc.Notes : "ст. 26 КЗпП України";

        var leaveKind = isUnpaid
            ? $"відпустку без збереження заробітної плати ({reason})"
            : vacation?.LeaveType == LeaveType.AnnualAdditional
                ? "щорічну додаткову відпустку"
                : "щорічну основну відпустку";

        // Unpaid leave gets an empty string here, so the tag is still cleared from the template.
        var workYearClause = isUnpaid ? string.Empty : $"за робочий рік {workYearStart:dd.MM.yyyy} - {workYearEnd:dd.MM.yyyy}";

        var empGenitive = BuildGenitiveWithInitials(empPerson);
        var basisDoc = isUnpaid
            ? $"1. Заява {empGenitive} від {statementDate:dd.MM.yyyy} р."
            : $"1. Заява {empGenitive} від {statementDate:dd.MM.yyyy} р.\n2. Графік відпусток на {vacationStart.Year} рік.";

        var replacements = new Dictionary<string, string>
        {
            { "{{comp_full}}", BuildCompanyFullHeader(company, dirPerson, isFop) },
            { "{{comp_short}}", BuildCompanyShortHeader(company, dirPerson, isFop) },
            { "{{comp_tax_id}}", company?.TaxId ?? "" },
            { "{{doc_date}}", today.ToString("dd.MM.yyyy") },
            { "{{doc_num}}", docNum },
            { "{{emp_name}}", empPerson?.FullName ?? "" },
            { "{{emp_dative}}", BuildDativeWithInitials(empPerson) },
            { "{{emp_dative_caps}}", BuildDativeWithCapsLastName(empPerson) },
            { "{{emp_genitive}}", empGenitive },
            { "{{position}}", employee?.Position ?? "" },
            { "{{days}}", daysCount.ToString() },
            { "{{date_from}}", vacationStart.ToString("dd.MM.yyyy") },
            { "{{date_to}}", vacationEnd.ToString("dd.MM.yyyy") },
            { "{{leave_kind}}", leaveKind },
            { "{{work_year_clause}}", workYearClause },
            { "{{statement_date}}", statementDate.ToString("dd.MM.yyyy") },
            { "{{basis}}", basisDoc },
            { "{{boss_pos}}", isFop ? "Фізична особа-підприємець" : (company?.DirectorPosition ?? "Директор") },
            { "{{boss_signature}}", BuildFopSignatureName(dirPerson, company) },
            { "{{emp_signature}}", BuildEmployeeSignatureName(empPerson) }
        };

        // The file name uses a file-safe form of the surname, or "Employee" when there is none.
        // The timestamp has one-second precision, so two calls in the same second for the same
        // surname produce the same path, and FileMode.Create overwrites it.
        string? fileName = string.IsNullOrWhiteSpace(empPerson?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(empPerson.LastName);
        string tempDocxPath = Path.Combine(Path.GetTempPath(), $"Наказ_відпустка_{fileName}_{DateTime.Now:yyyyMMddHHmmss}.docx");
        // The using declarations dispose the template stream, the document and the output stream
        // when the method returns. The file is therefore closed before the caller receives the
        // path.
        using var templateStream = await TemplateHelper.GetTemplateStreamAsync("VacationOrderTemplate.docx");
        using var word = new Syncfusion.DocIO.DLS.WordDocument(templateStream, Syncfusion.DocIO.FormatType.Docx);

        foreach (var pair in replacements)
        {
            // The two false arguments make the match ignore case and not require whole words.
            word.Replace(pair.Key, pair.Value ?? "", false, false);
        }

        using var output = new FileStream(tempDocxPath, FileMode.Create, FileAccess.Write);
        word.Save(output, Syncfusion.DocIO.FormatType.Docx);

        return tempDocxPath;
    }

    // ────────────────────────────────────────────────────────────────
    // HELPERS
    // ────────────────────────────────────────────────────────────────

    private static (DateTime yearStart, DateTime yearEnd) CalculateWorkingYear(DateTime? hireDate, DateTime vacationDate)
    {
        // Without a hire date the working year is the calendar year of the leave start.
        if (!hireDate.HasValue)
            return (new DateTime(vacationDate.Year, 1, 1), new DateTime(vacationDate.Year, 12, 31));

        var h = hireDate.Value;
        // A 29 February hire date becomes 28 February in non-leap years, because DateTime would
        // throw for a date that does not exist.
        var day = h.Month == 2 && h.Day == 29 && !DateTime.IsLeapYear(vacationDate.Year) ? 28 : h.Day;
        var anniversary = new DateTime(vacationDate.Year, h.Month, day);

        // The working year starts on the most recent anniversary on or before the leave. For
        // example, someone hired on 15 March who takes leave on 10 February gets a year from 15
        // March of last year to 14 March of this year.
        if (anniversary > vacationDate)
        {
            var prevDate = vacationDate.Year - 1;
            var prevDay = h.Month == 2 && h.Day == 29 && !DateTime.IsLeapYear(prevDate) ? 28 : h.Day;
            anniversary = new DateTime(prevDate, h.Month, prevDay);
        }

        var yearEnd = anniversary.AddYears(1).AddDays(-1);
        return (anniversary, yearEnd);
    }

    private static string BuildCompanyFullHeader(Company? comp, Person? dir, bool isFop)
    {
        if (isFop)
        {
            // The director's full name is preferred, with the company names as fallbacks. Any
            // "ФОП" text is stripped so that the fixed prefix is not doubled.
            var fopName = dir?.FullName ?? comp?.FullName ?? comp?.Name ?? "";
            var cleanName = fopName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
            return "ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ " + cleanName.ToUpper();
        }
        return comp?.Name?.ToUpper() ?? "";
    }

    private static string BuildCompanyShortHeader(Company? comp, Person? dir, bool isFop)
    {
        if (isFop)
        {
            // The short form is the surname plus initials when a director person exists; otherwise
            // the company name is used.
            var fopName = dir == null ? (comp?.Name ?? "") : $"{dir.LastName} {GetInitials(dir.FirstName, dir.Patronymic)}";
            var cleanName = fopName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
            return "ФОП " + cleanName.ToUpper();
        }
        return comp?.Name ?? "";
    }

    private static string BuildDativeWithInitials(Person? p)
    {
        if (p == null) return "";
        var isMale = IsMale(p);
        var lastName = UkrainianDeclensionService.DeclineLastName(p.LastName, isMale, UkrainianGrammarCase.Dative);
        var initials = GetInitials(p.FirstName, p.Patronymic);
        return $"{lastName} {initials}";
    }

    private static string BuildGenitiveWithInitials(Person? p)
    {
        if (p == null) return "";
        var isMale = IsMale(p);
        var lastName = UkrainianDeclensionService.DeclineLastName(p.LastName, isMale, UkrainianGrammarCase.Genitive);
        var initials = GetInitials(p.FirstName, p.Patronymic);
        return $"{lastName} {initials}";
    }

    /// <summary>
    /// The surname, first name and patronymic are all put in the dative, with the surname
    /// upper-cased. Trim drops the trailing space when the patronymic is empty.
    /// </summary>
    private static string BuildDativeWithCapsLastName(Person? p)
    {
        if (p == null) return "";
        var isMale = IsMale(p);
        var lastName = UkrainianDeclensionService.DeclineLastName(p.LastName, isMale, UkrainianGrammarCase.Dative).ToUpper();
        var firstName = UkrainianDeclensionService.DeclineFirstName(p.FirstName, isMale, UkrainianGrammarCase.Dative);
        var patronymic = UkrainianDeclensionService.DeclinePatronymic(p.Patronymic ?? "", isMale, UkrainianGrammarCase.Dative);
        return $"{lastName} {firstName} {patronymic}".Trim();
    }

    private static string BuildFopSignatureName(Person? person, Company? company)
    {
        // This needs both a first name and a surname; otherwise it uses the company name without
        // "ФОП", which is not upper-cased.
        if (person != null && !string.IsNullOrWhiteSpace(person.FirstName) && !string.IsNullOrWhiteSpace(person.LastName))
        {
            return (person.FirstName + " " + person.LastName).ToUpper();
        }
        var name = company?.FullName ?? company?.Name ?? "";
        return name.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
    }

    private static string BuildEmployeeSignatureName(Person? person)
    {
        if (person == null) return "";
        // Only the surname is upper-cased, and the first name keeps its case.
        return (person.FirstName + " " + person.LastName?.ToUpper()).Trim();
    }

    /// <summary>
    /// Each non-blank part gives its first letter and a period. For example, "Іван" and "Петрович"
    /// give "І. П.", and a blank first name gives just "П.".
    /// </summary>
    private static string GetInitials(string? first, string? patronymic)
    {
        var i1 = !string.IsNullOrWhiteSpace(first) ? $"{first[0]}." : "";
        var i2 = !string.IsNullOrWhiteSpace(patronymic) ? $"{patronymic[0]}." : "";
        return (i1 + " " + i2).Trim();
    }

    /// <summary>
    /// Any person not marked Female is treated as male, including a null person or an unset gender.
    /// </summary>
    private static bool IsMale(Person? p) => p?.Gender != Gender.Female;
}

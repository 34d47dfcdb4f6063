/*
 * Produces a dismissal order (form П-4) as a .docx in the system temp folder and returns its path.
 * GenerateAsync takes dates, the order number and the position from the optional GeneratedDocument
 * first and from the Employee second. It builds declined name forms through
 * UkrainianDeclensionService and puts every value in a map under both an English and a Ukrainian
 * placeholder key. The template stream from TemplateHelper is opened with Syncfusion DocIO, each
 * key is replaced throughout, and the result is saved. The private helpers are string builders,
 * and most fall back to empty or default text on null input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.Helpers;
using Syncfusion.DocIO.DLS;

namespace ElbeDor.Services.PdfTemplates;

public static class DismissalOrderDocxService
{
    /// <summary>
    /// Генерує документ "Наказ про звільнення" (форма № П-4):
    /// завантажує .docx шаблон → підставляє змінні → зберігає у тимчасову папку.
    /// </summary>
    public static async Task<string> GenerateAsync(Company company, Employee employee, GeneratedDocument? doc = null, int unusedVacationDays = 0)
    {
        var p = employee?.Person;
        var compPerson = company?.Person; // Данні Директора / ФОП
        // isFop switches the headers and the boss position between the sole-proprietor and company
        // forms; a null company counts as not FOP.
        bool isFop = company?.CompanyType == Domain.Enums.CompanyType.Fop;

        // The dismissal date prefers the document's EffectiveDate, then the employee's
        // DismissalDate, then the document's CreatedAt, then today; the order date puts CreatedAt
        // before DismissalDate.
        var dismissalDate = doc?.EffectiveDate ?? employee?.DismissalDate ?? doc?.CreatedAt ?? DateTime.Today;
        var createdAt     = doc?.CreatedAt ?? employee?.DismissalDate ?? DateTime.Today;
        // Without a StatementDate, the application is dated one day before the order, so an order
        // created on the 15th gives a statement on the 14th.
        var statementDate = employee?.StatementDate ?? createdAt.AddDays(-1);

        // Falls back to the employee Id with the suffix "-К" (Id 42 gives "42-К"), or to "1-К"
        // when there is no positive Id.
        var docNumber = !string.IsNullOrWhiteSpace(doc?.DocumentNumber)
            ? doc.DocumentNumber
            : (employee?.Id > 0 ? $"{employee.Id}-К" : "1-К");

        string newFullHeader = BuildCompanyFullHeader(company, compPerson, isFop);
        string newShortHeader = BuildCompanyShortHeader(company, compPerson, isFop);

        string tax = company?.TaxId ?? "";
        string orderDateStr = createdAt.ToString("dd.MM.yyyy");
        string dismissalDateStr = dismissalDate.ToString("dd.MM.yyyy");

        string empGenitive = BuildGenitiveWithInitials(p);        // Іваненко І.І.
        string empAccusative = BuildAccusativeWithCapsLastName(p); // ІВАНЕНКО Іван Іванович
        // The position snapshot stored on the document wins over the employee's current position.
        string position = doc?.SnapshotPosition ?? employee?.Position ?? "";
        string reasonText = BuildDismissalReasonText(employee, doc); // «за власним бажанням»

        string unusedDaysStr = unusedVacationDays.ToString();
        string orderReason = BuildOrderReason(p, statementDate, docNumber, doc?.Notes);

        // For FOP the boss position is fixed text; otherwise it is DirectorPosition, or "Директор"
        // when that is null.
        string newBossPos = !isFop ? (company?.DirectorPosition ?? "Директор") : "Фізична особа-підприємець";
        string newBossSign = BuildFopSignatureName(compPerson, company);
        string newEmpSign = BuildEmployeeSignatureName(p);

        string newDativeWithInitials = BuildDativeWithInitials(p); // Іваненку І.І.

        // Keys compare case-insensitively, and each value sits under both an English and a
        // Ukrainian placeholder, so a template may use either naming.
        var replacementsMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Original English keys example:
            { "{{comp_full}}", newFullHeader },
            { "{{comp_short}}", newShortHeader },
            { "{{comp_tax_id}}", tax },
            { "{{doc_date}}", orderDateStr },
            { "{{doc_num}}", docNumber },
            { "{{emp_genitive}}", empGenitive },
            { "{{emp_accusative_caps}}", empAccusative },
            { "{{position}}", position },
            { "{{dismissal_date}}", dismissalDateStr },
            { "{{dismissal_reason}}", reasonText },
            { "{{emp_dative}}", newDativeWithInitials },
            { "{{compensation_days}}", unusedDaysStr },
            { "{{basis}}", orderReason },
            { "{{boss_pos}}", newBossPos },
            { "{{boss_signature}}", newBossSign },
            { "{{emp_signature}}", newEmpSign },

            // Ukrainian keys mapping example:
            { "{{Підприємство_Шапка_Повна}}", newFullHeader },
            { "{{Підприємство_Шапка_Скорочена}}", newShortHeader },
            { "{{Код_ЄДРПОУ}}", tax },
            { "{{ДатаНаказу}}", orderDateStr },
            { "{{НомерНаказу}}", docNumber },
            { "{{Працівник_ПІБ_Родовий_Ініціали}}", empGenitive },
            { "{{Працівник_ПІБ_Знахідний_Капс}}", empAccusative },
            { "{{Посада}}", position },
            { "{{ДатаЗвільнення}}", dismissalDateStr },
            { "{{ПідставаЗвільнення}}", reasonText },
            { "{{Працівник_ПІБ_Давальний_Ініціали}}", newDativeWithInitials },
            { "{{ДніКомпенсації}}", unusedDaysStr },
            { "{{Підстава}}", orderReason },
            { "{{Керівник_Посада}}", newBossPos },
            { "{{Керівник_Підпис}}", newBossSign },
            { "{{Працівник_Підпис}}", newEmpSign }
        };

        // A blank last name gives "Employee"; the timestamp to the second separates files unless
        // two are made within the same second.
        string empLastName = string.IsNullOrWhiteSpace(p?.LastName) ? "Employee" : FileNameHelper.ToSafeFileName(p.LastName);
        string tempFolder = Path.GetTempPath();
        string fileName = Path.Combine(tempFolder, $"Наказ_звільнення_{empLastName}_{DateTime.Now:yyyyMMddHHmmss}.docx");

        using var templateStream = await TemplateHelper.GetTemplateStreamAsync("DismissalOrderTemplate.docx");
        using var wordDoc = new Syncfusion.DocIO.DLS.WordDocument(templateStream, Syncfusion.DocIO.FormatType.Docx);
        // Replace is called with case-sensitive and whole-word both false, so each placeholder
        // matches anywhere regardless of letter case; a null value becomes empty text.
        foreach (var kvp in replacementsMap)
        {
            wordDoc.Replace(kvp.Key, kvp.Value ?? "", false, false);
        }

        // FileMode.Create overwrites a file with the same name; the stream and the document are
        // disposed when the method returns.
        using var outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        wordDoc.Save(outStream, Syncfusion.DocIO.FormatType.Docx);

        return fileName;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Вспомогательные методы
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Полная шапка организации для главной строки документа.
    /// ТОВ: повна юридична назва великими літерами.
    /// ФОП: ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ ПРІЗВИЩЕ ІМ'Я ПО-БАТЬКОВІ
    /// </summary>
    private static string BuildCompanyFullHeader(Company? comp, Person? dir, bool isFop)
    {
        if (isFop)
        {
            // The person's name is preferred over the company names, and any "ФОП" is stripped
            // before uppercasing so the prefix is not doubled.
            string fopName = dir?.FullName ?? comp?.FullName ?? comp?.Name ?? "";
            // FullName for FOP may already contain "ФОП Прізвище І.П." — extract just the person part.
            var namePart = fopName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
            return $"ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ {namePart.ToUpper()}";
        }
        else
        {
            // Companies that are not FOP use FullLegalName uppercased, falling back to Name.
            return comp?.FullLegalName?.ToUpper() ?? comp?.Name?.ToUpper() ?? "";
        }
    }

    /// <summary>
    /// Краткая шапка для второй строки / блока подписи директора.
    /// ТОВ: коротка назва; ФОП: ФОП ПРІЗВИЩЕ І. П.
    /// </summary>
    private static string BuildCompanyShortHeader(Company? comp, Person? dir, bool isFop)
    {
        if (isFop)
        {
            // With a director person this is the last name plus initials, so "Іваненко І. І."
            // becomes "ФОП ІВАНЕНКО І. І."; without one, the company Name with "ФОП" removed is
            // used.
            string fopName = dir != null ? $"{dir.LastName} {GetInitials(dir.FirstName, dir.Patronymic)}" : comp?.Name ?? "";
            // FullName for FOP may already contain "ФОП Прізвище І.П." — extract just the person part.
            var namePart = fopName.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim();
            return $"ФОП {namePart.ToUpper()}";
        }
        else
        {
            // The short header for a company that is not FOP keeps the Name's original case.
            return comp?.Name ?? "";
        }
    }

    /// <summary>
    /// Родовий відмінок прізвища з ініціалами: «Іваненка І. І.»
    /// </summary>
    private static string BuildGenitiveWithInitials(Person? p)
    {
        if (p == null) return "";
        // Gender picks the declension; any person whose Gender is not Male is declined as female.
        string lastName = UkrainianDeclensionService.DeclineLastName(p.LastName, IsMale(p), UkrainianGrammarCase.Genitive);
        return $"{lastName} {GetInitials(p.FirstName, p.Patronymic)}";
    }

    /// <summary>
    /// Давальний відмінок прізвища з ініціалами: «Іваненку І. І.»
    /// </summary>
    private static string BuildDativeWithInitials(Person? p)
    {
        if (p == null) return "";
        string lastName = UkrainianDeclensionService.DeclineLastName(p.LastName, IsMale(p), UkrainianGrammarCase.Dative);
        return $"{lastName} {GetInitials(p.FirstName, p.Patronymic)}";
    }

    /// <summary>
    /// Знахідний капс: ПРІЗВИЩЕ І'мя По-батькові
    /// </summary>
    private static string BuildAccusativeWithCapsLastName(Person? p)
    {
        if (p == null) return "";
        bool male = IsMale(p);
        // Only the last name is uppercased; a null patronymic is passed as empty text, and Trim
        // drops the trailing space that would leave.
        string lName = UkrainianDeclensionService.DeclineLastName(p.LastName, male, UkrainianGrammarCase.Accusative).ToUpper();
        string fName = UkrainianDeclensionService.DeclineFirstName(p.FirstName, male, UkrainianGrammarCase.Accusative);
        string pName = UkrainianDeclensionService.DeclinePatronymic(p.Patronymic ?? "", male, UkrainianGrammarCase.Accusative);
        return $"{lName} {fName} {pName}".Trim();
    }

    /// <summary>
    /// Підстава звільнення у форматі: «за власним бажанням (ст. 38 КЗпП України)».
    /// </summary>
    private static string BuildDismissalReasonText(Employee emp, GeneratedDocument? doc)
    {
        // Priority is the document's DismissalReasonText, then document Notes not starting with
        // "Заява", then the employee's DismissalReason, then the default text. Text matching a
        // DismissalReasons entry by DisplayName or Id is swapped for that entry's ReasonText.
        if (!string.IsNullOrWhiteSpace(doc?.DismissalReasonText))
        {
            var foundReason = DismissalReasons.All.FirstOrDefault(x => x.DisplayName == doc.DismissalReasonText || x.Id == doc.DismissalReasonText);
            if (foundReason != null) return foundReason.ReasonText;
            return doc.DismissalReasonText;
        }
        else if (!string.IsNullOrWhiteSpace(doc?.Notes) && !doc.Notes.StartsWith("Заява", StringComparison.OrdinalIgnoreCase))
        {
            // Notes with brackets give the text between the first "(" and the last ")", so
            // "Звільнити (за угодою сторін)." gives "за угодою сторін"; without brackets, trailing
            // dots are dropped.
            var n = doc.Notes.Trim();
            int open = n.IndexOf('(');
            int close = n.LastIndexOf(')');
            if (open >= 0 && close > open)
                return n.Substring(open + 1, close - open - 1).Trim();
            return n.TrimEnd('.');
        }
        else if (!string.IsNullOrWhiteSpace(emp?.DismissalReason))
        {
            var reason = DismissalReasons.All.FirstOrDefault(r => r.DisplayName == emp.DismissalReason || r.Id == emp.DismissalReason);
            if (reason != null) return reason.ReasonText;
            return emp.DismissalReason;
        }
        else
        {
            return "за власним бажанням (ст. 38 КЗпП України)";
        }
    }

    /// <summary>
    /// «заява Прізвище І. П. від DD.MM.YYYY р., зареєстрована за №N.»
    /// </summary>
    private static string BuildOrderReason(Person? p, DateTime statementDate, string docNumber, string? customNotes)
    {
        // Notes starting with "Заява" become the basis verbatim with exactly one closing dot;
        // BuildDismissalReasonText skips such notes, so one note never feeds both fields.
        if (!string.IsNullOrWhiteSpace(customNotes) && customNotes.StartsWith("Заява", StringComparison.OrdinalIgnoreCase))
        {
            return customNotes.TrimEnd('.') + ".";
        }
        var genitive = BuildGenitiveWithInitials(p);
        // The default basis cites the statement date as dd.MM.yyyy and the order number, such as
        // "№ 42-К".
        return $"заява {genitive} від {statementDate:dd.MM.yyyy} р., зареєстрована за № {docNumber}.";
    }

    /// <summary>
    /// Підпис для ФОП: «ІМ'Я ПРІЗВИЩЕ» (великими, без ФОП)
    /// </summary>
    private static string BuildFopSignatureName(Person? person, Company comp)
    {
        // Gives first name then last name, uppercased, only when both are present; otherwise the
        // company FullName or Name with "ФОП" stripped.
        if (person != null && !string.IsNullOrWhiteSpace(person.FirstName) && !string.IsNullOrWhiteSpace(person.LastName))
            return $"{person.FirstName} {person.LastName}".ToUpper();

        string name = comp?.FullName ?? comp?.Name ?? "";
        return name.Replace("ФОП", "", StringComparison.OrdinalIgnoreCase).Trim().ToUpper();
    }

    /// <summary>
    /// Підпис працівника: «Ім'я ПРІЗВИЩЕ»
    /// </summary>
    private static string BuildEmployeeSignatureName(Person? person)
    {
        if (person == null) return "";
        // Only the last name is uppercased; Trim removes edge spaces when a part is missing.
        return $"{person.FirstName} {person.LastName?.ToUpper()}".Trim();
    }

    /// <summary>
    /// Takes the first character of each non-blank part, so ("Іван", "Іванович") gives "І. І." and
    /// a missing patronymic gives "І.".
    /// </summary>
    private static string GetInitials(string? first, string? patronymic)
    {
        string f = !string.IsNullOrWhiteSpace(first) ? first[0] + "." : "";
        string p = !string.IsNullOrWhiteSpace(patronymic) ? patronymic[0] + "." : "";
        return $"{f} {p}".Trim();
    }

    private static bool IsMale(Person? p)
    {
        // A null person counts as male.
        if (p == null) return true;
        return p.Gender == Gender.Male;
    }
}

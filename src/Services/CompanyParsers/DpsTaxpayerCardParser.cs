/*
 * Reads a taxpayer card workbook (identification, registration, single tax, VAT, bank account and
 * activity sheets) into one DpsParsedCompanyDto. Each sheet is found by a fuzzy match on its name,
 * and key/value sheets are read into maps with normalized labels. Parse runs the sheet readers in
 * a fixed order: the tax ID is set first, the single-tax system is settled before VAT is decided,
 * and the registration map is handed to the activity reader as a fallback source of codes. A
 * missing sheet or label yields empty strings rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;

namespace ElbeDor.Services.CompanyParsers;

public static class DpsTaxpayerCardParser
{
    public static DpsParsedCompanyDto Parse(Stream excelStream)
    {
        using var wb = new XLWorkbook(excelStream);
        var result = new DpsParsedCompanyDto();

        // Must run first: the length of the tax ID picks between the legal-entity and individual
        // branches, and those branches fill Company or Person.
        ParseIdentificationSheet(wb, result);
        var regMap = ParseRegistrationSheet(wb, result);
        // Must come before ParseVatSheet, which reads the TaxSystem this call sets.
        ParseSingleTaxSheet(wb, result);
        ParseVatSheet(wb, result);
        ParseBankAccountsSheet(wb, result);
        ParseKvedSheet(wb, result, regMap);

        return result;
    }

    private static void ParseIdentificationSheet(XLWorkbook wb, DpsParsedCompanyDto result)
    {
        var ws = FindSheet(wb, "ідентифікаційні", "ident");
        var map = ReadKeyValueSheet(ws);

        var rawTaxId = GetMapValue(map, "податковийномер", "taxid", "іпн", "рнокпп", "єдрпоу");
        var rawName = GetMapValue(map, "прізвище", "найменування", "піб", "fullName", "імя");

        var taxId = CleanTaxId(rawTaxId);
        result.Company.TaxId = taxId;

        // Only an 8-digit ID counts as a legal entity; 10 digits, any other length, or an empty ID
        // all take the individual branch.
        var isLegalEntity = taxId.Length == 8;
        result.Company.CompanyType = isLegalEntity ? CompanyType.LegalEntity : CompanyType.Fop;

        if (isLegalEntity)
        {
            result.Company.LegalForm = rawName.ParseLegalEntityForm();
            result.Company.Name = CleanLegalEntityName(rawName);
            result.Company.DocumentPrefix = GetLegalEntityDefaultPrefix(result.Company.LegalForm);
            // Fills the position only when it is still null, so a value that is already set is
            // kept.
            if (result.Company.DirectorPosition == null) result.Company.DirectorPosition = "Директор";
        }
        else
        {
            // For example, "ФОП Іваненко Петро Іванович" becomes ["Іваненко","Петро","Іванович"].
            // Any words after the second are joined into the patronymic.
            var parts = CleanFopName(rawName).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            result.Person.TaxId = taxId;
            result.Person.LastName = parts.Length > 0 ? parts[0] : rawName;
            result.Person.FirstName = parts.Length > 1 ? parts[1] : "";
            result.Person.Patronymic = parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "";

            result.Company.Name = $"{result.Person.LastName} {result.Person.FirstName} {result.Person.Patronymic}".Trim();
            if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
            {
                // Initials of the last and first name, so the example gives "ІП". With fewer than
                // two words the prefix falls back to "ФО".
                result.Company.DocumentPrefix = $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
            }
            else
            {
                result.Company.DocumentPrefix = "ФО";
            }
        }
    }

    private static Dictionary<string, string> ParseRegistrationSheet(XLWorkbook wb, DpsParsedCompanyDto result)
    {
        var ws = FindSheet(wb, "реєстраційні", "reg");
        var map = ReadKeyValueSheet(ws);

        var taxOffice = GetMapValue(map, "коддпізаосновниммісцемобліку", "коддпі");
        var taxOfficeTitle = GetMapValue(map, "найменуваннядпізаосновниммісцемобліку", "найменуваннядпі");
        if (!string.IsNullOrWhiteSpace(taxOffice))
        {
            // Joins the code and the title as "code — title" when both are present; otherwise the
            // code is stored alone.
            result.Company.TaxOffice = !string.IsNullOrWhiteSpace(taxOfficeTitle) ? $"{taxOffice} — {taxOfficeTitle}" : taxOffice;
        }

        var regDateRaw = GetMapValue(map, "датавзяттянаоблікплатникаподатків", "датавзяттянаоблік", "давзяттянаоблік", "датадержавноїреєстрації", "датадержреєстрації", "датареєстрації");
        if (TryExtractDate(regDateRaw, out var regDate))
        {
            // Only the date part is kept, and it is marked as UTC without converting the clock
            // time.
            result.Company.RegistrationDate = DateTime.SpecifyKind(regDate.Date, DateTimeKind.Utc);
        }

        var rawAddr = GetMapValue(map, "адреса", "місцезнаходження");
        // Address and phone are copied to both Company and Person, whichever branch the
        // identification sheet took.
        result.Company.Address = rawAddr;
        result.Person.Address = rawAddr;

        var phoneRaw = GetMapValue(map, "телефони", "телефон", "phone");
        var phone = CleanPhone(phoneRaw);
        result.Company.Phone = phone;
        result.Person.Phone = phone;

        // Returned so ParseKvedSheet can fall back to the activity code on this sheet.
        return map;
    }

    private static void ParseSingleTaxSheet(XLWorkbook wb, DpsParsedCompanyDto result)
    {
        var ws = FindSheet(wb, "єдиногоподатку", "єдиного податку", "singletax");
        var map = ReadKeyValueSheet(ws);

        var groupVal = GetMapValue(map, "група");
        var rateVal = GetMapValue(map, "ставка");
        var closedDate = GetMapValue(map, "датаанулювання");

        // A single-tax group counts only when no annulment date is present; otherwise the company
        // is on the general system.
        if (!string.IsNullOrWhiteSpace(groupVal) && string.IsNullOrWhiteSpace(closedDate))
        {
            // A group value other than "1", "2" or "3" leaves TaxSystem unchanged.
            if (groupVal == "1")
                result.Company.TaxSystem = TaxSystemType.SingleTaxGroup1;
            else if (groupVal == "2")
                result.Company.TaxSystem = TaxSystemType.SingleTaxGroup2;
            else if (groupVal == "3")
            {
                // Any rate text containing "3" picks 3%; anything else, including an empty rate,
                // picks 5%.
                result.Company.TaxSystem = (rateVal == "3" || rateVal.Contains("3"))
                    ? TaxSystemType.SingleTaxGroup3_3Pct
                    : TaxSystemType.SingleTaxGroup3_5Pct;
            }
        }
        else
        {
            result.Company.TaxSystem = TaxSystemType.General;
        }
    }

    private static void ParseVatSheet(XLWorkbook wb, DpsParsedCompanyDto result)
    {
        var ws = FindSheet(wb, "даніпдв", "пдв", "vat");
        var map = ReadKeyValueSheet(ws);

        var ipn = GetMapValue(map, "індивідуальнийподатковийномер", "номерплатникапдв");
        var closedDate = GetMapValue(map, "датаанулювання");

        result.Company.HasVat = !string.IsNullOrWhiteSpace(ipn) && string.IsNullOrWhiteSpace(closedDate);

        // A group 3 company at the 3% rate is treated as a VAT payer even when the VAT sheet has
        // no active number.
        if (result.Company.TaxSystem == TaxSystemType.SingleTaxGroup3_3Pct)
        {
            result.Company.HasVat = true;
        }
    }

    private static void ParseBankAccountsSheet(XLWorkbook wb, DpsParsedCompanyDto result)
    {
        var ws = FindSheet(wb, "банківськірахунки", "iban", "банк");
        if (ws == null) return;
        var range = ws.RangeUsed();
        // The first two used rows are headers, so fewer than three rows means there are no
        // accounts.
        if (range == null || range.RowCount() < 3) return;

        var rows = range.RowsUsed().Skip(2);
        bool first = true;

        foreach (var row in rows)
        {
            // Column layout: 1 MFO, 2 bank name, 3 IBAN, 5 currency.
            var rawMfo = row.Cell(1).GetValue<string>().Trim();
            var rawBank = row.Cell(2).GetValue<string>().Trim();
            var rawIban = CleanIban(row.Cell(3).GetValue<string>());
            var rawCurrency = row.Cell(5).GetValue<string>().ToUpperInvariant();

            // Rows without a Ukrainian IBAN are skipped and do not use up the primary flag.
            if (!string.IsNullOrWhiteSpace(rawIban) && rawIban.StartsWith("UA"))
            {
                var currency = "UAH";
                // The currency is matched by numeric code or by text (840/USD for dollars, 978/EUR
                // for euros); anything else stays UAH.
                if (rawCurrency.Contains("840") || rawCurrency.Contains("USD") || rawCurrency.Contains("ДОЛАР")) currency = "USD";
                else if (rawCurrency.Contains("978") || rawCurrency.Contains("EUR") || rawCurrency.Contains("ЄВРО")) currency = "EUR";

                result.BankAccounts.Add(new BankAccount
                {
                    Iban = rawIban,
                    BankName = rawBank,
                    Mfo = rawMfo,
                    Currency = currency,
                    IsPrimary = first,
                    BankSyncType = BankSyncType.None
                });
                // Only the first accepted account is marked primary.
                first = false;
            }
        }
    }

    private static void ParseKvedSheet(XLWorkbook wb, DpsParsedCompanyDto result, Dictionary<string, string> regMap)
    {
        var ws = FindSheet(wb, "видидіяльності", "квед", "kved");
        if (ws != null)
        {
            var range = ws.RangeUsed();
            if (range != null && range.RowCount() >= 3)
            {
                var rows = range.RowsUsed().Skip(2);
                foreach (var row in rows)
                {
                    var rawCode = row.Cell(1).GetValue<string>().Trim();
                    // Column 3 holds the primary flag. If several rows are flagged, the last one
                    // wins.
                    var rawPrimary = row.Cell(3).GetValue<string>().Trim();
                    var code = CleanKvedCode(rawCode);
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        result.KvedCodes.Add(code);
                        if (rawPrimary == "1" || rawPrimary.Equals("так", StringComparison.OrdinalIgnoreCase) || rawPrimary.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            result.PrimaryKvedCode = code;
                        }
                    }
                }
            }
        }

        // Falls back to the single activity code from the registration sheet when the activity
        // sheet gave none.
        if (!result.KvedCodes.Any())
        {
            var rawMainKved = GetMapValue(regMap, "кодвед", "кодквед");
            var mainKved = CleanKvedCode(rawMainKved);
            if (!string.IsNullOrWhiteSpace(mainKved))
            {
                result.KvedCodes.Add(mainKved);
                result.PrimaryKvedCode = mainKved;
            }
        }

        // If nothing was flagged as primary, the first code read becomes the primary one.
        if (string.IsNullOrEmpty(result.PrimaryKvedCode) && result.KvedCodes.Any())
        {
            result.PrimaryKvedCode = result.KvedCodes.First();
        }
    }

    private static string CleanLegalEntityName(string raw)
    {
        // Full form names are removed first. RemoveLegalFormAbbreviations then strips the short
        // forms and quotes, so "ТОВАРИСТВО З ОБМЕЖЕНОЮ ВІДПОВІДАЛЬНІСТЮ «Альфа»" becomes "Альфа".
        var withoutForms = raw
            .Replace("ТОВАРИСТВО З ОБМЕЖЕНОЮ ВІДПОВІДАЛЬНІСТЮ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ПРИВАТНЕ ПІДПРИЄМСТВО", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ФЕРМЕРСЬКЕ ГОСПОДАРСТВО", "", StringComparison.OrdinalIgnoreCase)
            .Replace("АКЦІОНЕРНЕ ТОВАРИСТВО", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ГРОМАДСЬКА ОРГАНІЗАЦІЯ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("БЛАГОДІЙНА ОРГАНІЗАЦІЯ", "", StringComparison.OrdinalIgnoreCase);
        return RemoveLegalFormAbbreviations(withoutForms);
    }

    /// <summary>
    /// Removes the abbreviations ТОВ/ПП/ФГ/АТ/ГО/БО and the straight and angled quotes. The company
    /// form cleans the names it loads and saves with it too.
    /// </summary>
    internal static string RemoveLegalFormAbbreviations(string name)
    {
        // The lookarounds remove an abbreviation only when no letter or digit touches it on either
        // side, so "ТОВ" inside "ТОВАРИСТВО" is left alone.
        return Regex.Replace(name, @"(?<![\p{L}\d])(ТОВ|ПП|ФГ|АТ|ГО|БО)(?![\p{L}\d])", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Replace("\"", "")
            .Replace("«", "")
            .Replace("»", "")
            .Trim();
    }

    private static string CleanFopName(string raw)
    {
        return raw
            .Replace("ФОП", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ФІЗИЧНА ОСОБА - ПІДПРИЄМЕЦЬ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Every form not listed, including the limited-liability form, gets "ТВ".
    /// </summary>
    private static string GetLegalEntityDefaultPrefix(LegalEntityForm form) => form switch
    {
        LegalEntityForm.Pp => "ПП",
        LegalEntityForm.Fg => "ФГ",
        LegalEntityForm.At => "АТ",
        LegalEntityForm.Go => "ГО",
        LegalEntityForm.Bo => "БО",
        _ => "ТВ",
    };

    /// <summary>
    /// Worksheets are scanned in workbook order, so the first sheet whose normalized name contains
    /// any search term wins, not the sheet matching the earliest term. For example, a sheet named
    /// "Дані ПДВ" normalizes to "даніпдв" and matches "пдв".
    /// </summary>
    private static IXLWorksheet? FindSheet(XLWorkbook wb, params string[] searchNames)
    {
        foreach (var ws in wb.Worksheets)
        {
            var normalizedName = NormalizeKey(ws.Name);
            foreach (var search in searchNames)
            {
                if (normalizedName.Contains(NormalizeKey(search))) return ws;
            }
        }
        return null;
    }

    /// <summary>
    /// Column 1 is the label and column 2 the value. Labels are normalized, and a null sheet or an
    /// empty sheet gives an empty map.
    /// </summary>
    private static Dictionary<string, string> ReadKeyValueSheet(IXLWorksheet? ws)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (ws == null) return map;

        var range = ws.RangeUsed();
        if (range == null) return map;

        foreach (var row in range.RowsUsed())
        {
            // Rows with fewer than two cells are skipped.
            if (row.CellCount() < 2) continue;

            var key = row.Cell(1).GetValue<string>().Trim();
            var val = row.Cell(2).GetValue<string>().Trim();

            var lowerKey = NormalizeKey(key);
            // When a normalized label repeats, the first occurrence is kept.
            if (!string.IsNullOrEmpty(lowerKey) && !map.ContainsKey(lowerKey))
            {
                map[lowerKey] = val;
            }
        }

        return map;
    }

    /// <summary>
    /// The search keys are tried in the order given. A map label matches if either string contains
    /// the other, so "коддпі" finds "коддпізаосновниммісцемобліку". Returns "" when nothing
    /// matches, which callers depend on instead of null.
    /// </summary>
    private static string GetMapValue(Dictionary<string, string> map, params string[] searchKeys)
    {
        foreach (var k in searchKeys)
        {
            var normalizedK = NormalizeKey(k);
            foreach (var kvp in map)
            {
                if (kvp.Key.Contains(normalizedK) || normalizedK.Contains(kvp.Key))
                {
                    return kvp.Value;
                }
            }
        }
        return "";
    }

    private static string NormalizeKey(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Lowercases the text, drops apostrophe variants, then removes whitespace, underscores,
        // hyphens and any non-word characters. For example, "Дата взяття на облік" becomes
        // "датавзяттянаоблік".
        return Regex.Replace(raw.Trim().ToLowerInvariant()
            .Replace("’", "")
            .Replace("'", "")
            .Replace("ʼ", "")
            .Replace("`", ""), @"[\s_\-\W]+", "");
    }

    private static string CleanTaxId(string raw)
    {
        // Takes the first standalone run of 8–10 digits, so "12345678 (ЄДРПОУ)" gives "12345678".
        // Without such a run, every non-digit is stripped.
        var match = Regex.Match(raw, @"\b(\d{8,10})\b");
        return match.Success ? match.Groups[1].Value : Regex.Replace(raw, @"\D", "");
    }

    private static string CleanPhone(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // A cell may list several numbers. The first one with at least 9 digits is returned.
        var parts = raw.Split(new char[] { ',', ';', '/', '\\', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            var digits = Regex.Replace(p.Trim(), @"[^\d+]", "");
            var pure = Regex.Replace(digits, @"\D", "");
            if (pure.Length >= 9)
            {
                // For example, "067 123 45 67" becomes "0671234567", which has 10 digits and a
                // leading 0, so it gains "+38" to give "+380671234567". A number already starting
                // with 380 only gains "+".
                if (!digits.StartsWith("+") && digits.StartsWith("380")) digits = "+" + digits;
                else if (!digits.StartsWith("+") && digits.StartsWith("0") && digits.Length == 10) digits = "+38" + digits;
                return digits;
            }
        }
        return "";
    }

    private static string CleanIban(string raw)
    {
        // "UA" plus 27 digits makes a 29-character IBAN. Text with inner spaces fails the match,
        // and the fallback then removes the spaces and uppercases the result.
        var match = Regex.Match(raw, @"(UA\d{27})", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : raw.Replace(" ", "").ToUpperInvariant();
    }

    private static string CleanKvedCode(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Leading underscores and spaces are removed from the code.
        return raw.Trim().TrimStart('_', ' ').Trim();
    }

    private static bool TryExtractDate(string raw, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // First looks for a day-month-year fragment with '.', '/' or '-' as separators and parses
        // it with fixed formats.
        var match = Regex.Match(raw, @"\b(\d{1,2})[./\-](\d{1,2})[./\-](\d{2,4})\b");
        if (match.Success)
        {
            var normalized = match.Value;
            var formats = new[] { "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "yyyy-MM-dd" };
            if (DateTime.TryParseExact(normalized, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        }
        // If the fragment is missing or fails the fixed formats, the whole string is parsed with
        // Ukrainian culture rules and then with invariant culture rules.
        return DateTime.TryParse(raw, CultureInfo.GetCultureInfo("uk-UA"), DateTimeStyles.None, out date) ||
               DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
}

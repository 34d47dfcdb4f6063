/*
 * Turns a table of string cells into bank transactions using a column-mapping profile.
 * BankStatementMappingProfile records which zero-based column index plays which role, with -1
 * meaning unassigned, and its Get/SetRoleForColumn pair lets a caller edit that mapping one column
 * at a time. CustomStatementParser.Parse walks the rows from DataStartRowIndex onward and reads
 * each mapped cell through GetCell. It normalises tax id, IBAN, amount and date with the private
 * helpers. Direction comes either from separate income/expense columns or from one signed amount
 * column plus an optional operation-type column. A row whose amount is zero and whose purpose is
 * blank is dropped; every other row becomes one RawBankTransaction.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.BankParsers;

public class StatementOwnerInfo
{
    public string OwnerTaxId { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string AccountIban { get; set; } = string.Empty;
}

public class ParseStatementResult
{
    public StatementOwnerInfo Owner { get; set; } = new();
    public List<RawBankTransaction> Transactions { get; set; } = new();
}

public class RawBankTransaction
{
    public DateTime Date { get; set; } = DateTime.Today;
    public TransactionDirection Direction { get; set; } = TransactionDirection.Expense;
    /// <summary>
    /// Parse always stores a non-negative amount here and carries the sign in Direction instead.
    /// </summary>
    public decimal Amount { get; set; }
    public string CounterpartyName { get; set; } = "";
    public string CounterpartyTaxId { get; set; } = "";
    public string CounterpartyIban { get; set; } = "";
    public string Purpose { get; set; } = "";
}

public class BankStatementMappingProfile
{
    public string Name { get; set; } = "Кастомний шаблон";
    
    // Визначаємо, з якого рядка файл починає заголовки та скільки рядків пропустити
    public int HeaderRowIndex { get; set; } = 0; // Рядок з заголовками
    public int DataStartRowIndex { get; set; } = 1; // Рядок, з якого починаються дані

    /// <summary>
    /// Each Col* value is a cell index into a row; -1, or any index past the row's end, makes
    /// GetCell return an empty string for that role.
    /// </summary>
    public int ColDate { get; set; } = -1;
    /// <summary>
    /// Read only when neither ColIncomeAmount nor ColExpenseAmount is set, because Parse checks the
    /// split columns first.
    /// </summary>
    public int ColAmount { get; set; } = -1;
    public int ColIncomeAmount { get; set; } = -1; // Для розділених Дт/Кт
    public int ColExpenseAmount { get; set; } = -1; // Для розділених Дт/Кт
    public int ColOperationType { get; set; } = -1;
    public int ColCpName { get; set; } = -1;
    public int ColCpTaxId { get; set; } = -1;
    public int ColCpIban { get; set; } = -1;
    public int ColPurpose { get; set; } = -1;

    /// <summary>
    /// When set, this format is tried before the built-in presets, and a cell it cannot parse still
    /// falls through to them.
    /// </summary>
    public string DateFormat { get; set; } = ""; // "" - Авто
    /// <summary>
    /// Selects which token table ResolveDirection applies to the operation-type cell; it matters
    /// only when the single Amount column and ColOperationType are both in use.
    /// </summary>
    public BankOperationTypeMode OperationTypeMode { get; set; }
    /// <summary>
    /// Compared after trimming and lower-casing both sides, and only in Custom mode; if both codes
    /// are equal, income wins because it is tested first.
    /// </summary>
    public string IncomeOperationCode { get; set; } = "1"; // Для Custom
    public string ExpenseOperationCode { get; set; } = "0"; // Для Custom

    /// <summary>
    /// Returns the role name that SetRoleForColumn understands, or "None". The checks run in the
    /// order shown, so if two roles ever held the same index, the one listed earlier would be
    /// reported.
    /// </summary>
    public string GetRoleForColumn(int colIdx)
    {
        if (ColDate == colIdx) return "Date";
        if (ColAmount == colIdx) return "Amount";
        if (ColIncomeAmount == colIdx) return "IncomeAmount";
        if (ColExpenseAmount == colIdx) return "ExpenseAmount";
        if (ColOperationType == colIdx) return "OperationType";
        if (ColCpName == colIdx) return "CounterpartyName";
        if (ColCpTaxId == colIdx) return "CounterpartyTaxId";
        if (ColCpIban == colIdx) return "CounterpartyIban";
        if (ColPurpose == colIdx) return "Purpose";
        return "None";
    }

    /// <summary>
    /// Clears colIdx from every role first, then assigns the requested one. Each role is a single
    /// field, so assigning a role also moves it off the column that held it before. A role string
    /// that matches no case, such as "None", leaves the column unassigned.
    /// </summary>
    public void SetRoleForColumn(int colIdx, string role)
    {
        // Скидаємо цю колонку для всіх ролей перед призначенням нової (один стовпець - одна роль)
        if (ColDate == colIdx) ColDate = -1;
        if (ColAmount == colIdx) ColAmount = -1;
        if (ColIncomeAmount == colIdx) ColIncomeAmount = -1;
        if (ColExpenseAmount == colIdx) ColExpenseAmount = -1;
        if (ColOperationType == colIdx) ColOperationType = -1;
        if (ColCpName == colIdx) ColCpName = -1;
        if (ColCpTaxId == colIdx) ColCpTaxId = -1;
        if (ColCpIban == colIdx) ColCpIban = -1;
        if (ColPurpose == colIdx) ColPurpose = -1;

        switch (role)
        {
            case "Date": ColDate = colIdx; break;
            case "Amount": ColAmount = colIdx; break;
            case "IncomeAmount": ColIncomeAmount = colIdx; break;
            case "ExpenseAmount": ColExpenseAmount = colIdx; break;
            case "OperationType": ColOperationType = colIdx; break;
            case "CounterpartyName": ColCpName = colIdx; break;
            case "CounterpartyTaxId": ColCpTaxId = colIdx; break;
            case "CounterpartyIban": ColCpIban = colIdx; break;
            case "Purpose": ColPurpose = colIdx; break;
        }
    }
}

public static class CustomStatementParser
{
    /// <summary>
    /// Rows before DataStartRowIndex are never read, so header and preamble rows need no handling
    /// inside the loop.
    /// </summary>
    public static ParseStatementResult Parse(RawTableMatrix matrix, BankStatementMappingProfile profile)
    {
        var result = new ParseStatementResult();
        // Also covers an empty matrix: with no rows at or after the start index, the result has no
        // transactions.
        if (matrix.Rows.Count <= profile.DataStartRowIndex)
            return result;

        for (int r = profile.DataStartRowIndex; r < matrix.Rows.Count; r++)
        {
            var row = matrix.Rows[r];
            
            var rawDate = GetCell(row, profile.ColDate);
            var rawCpName = GetCell(row, profile.ColCpName);
            // Unassigned columns yield empty strings, which pass through both cleaners unchanged.
            var rawCpTaxId = CleanTaxId(GetCell(row, profile.ColCpTaxId));
            var rawCpIban = CleanIban(GetCell(row, profile.ColCpIban));
            var rawPurpose = GetCell(row, profile.ColPurpose);

            decimal amount = 0m;
            // These defaults stay when no amount column is mapped, or when neither split column
            // holds a positive value.
            var direction = TransactionDirection.Expense;

            // Розбір сум та напрямку
            if (profile.ColIncomeAmount >= 0 || profile.ColExpenseAmount >= 0)
            {
                // Розділені колонки Дебет / Кредит
                var inc = ParseDecimal(GetCell(row, profile.ColIncomeAmount));
                // A single mapped split column is enough; the other reads as empty and parses to
                // 0.
                var exp = ParseDecimal(GetCell(row, profile.ColExpenseAmount));
                
                // Only a positive value counts. Income is checked first, so a row with both
                // columns filled is income. Zero, negative or unparsable values in both leave
                // amount 0. Example: income "" and expense "250,00" give 250.00 as Expense.
                if (inc > 0m) { amount = inc; direction = TransactionDirection.Income; }
                else if (exp > 0m) { amount = exp; direction = TransactionDirection.Expense; }
            }
            else if (profile.ColAmount >= 0)
            {
                // Єдина колонка Сума
                var rawAmount = ParseDecimal(GetCell(row, profile.ColAmount));
                // The stored amount loses its sign, but rawAmount keeps it for the direction
                // decisions below.
                amount = Math.Abs(rawAmount);

                if (profile.ColOperationType >= 0)
                {
                    var op = GetCell(row, profile.ColOperationType).Trim();
                    // ResolveDirection falls back to the sign of rawAmount when the label is blank
                    // or unrecognised.
                    direction = ResolveDirection(op, rawAmount, profile);
                }
                else
                {
                    // Without an operation column the sign decides, and zero counts as income.
                    direction = rawAmount >= 0m ? TransactionDirection.Income : TransactionDirection.Expense;
                }
            }

            // A zero-amount row is still kept when it has purpose text.
            if (amount == 0m && string.IsNullOrWhiteSpace(rawPurpose))
                continue; // Скіпаємо повністю порожні рядки

            // ParseDate always returns a value: a blank or unreadable date becomes today.
            var txDate = ParseDate(rawDate, profile.DateFormat);

            result.Transactions.Add(new RawBankTransaction
            {
                Date = txDate,
                Direction = direction,
                Amount = amount,
                CounterpartyName = rawCpName,
                CounterpartyTaxId = rawCpTaxId,
                CounterpartyIban = rawCpIban,
                Purpose = rawPurpose
            });
        }

        return result;
    }

    /// <summary>
    /// Maps an operation-type label to a direction by the profile's mode. Each mode returns early
    /// on a match and otherwise breaks to the shared fallback at the end, which uses the sign of
    /// rawAmount.
    /// </summary>
    private static TransactionDirection ResolveDirection(string op, decimal rawAmount, BankStatementMappingProfile profile)
    {
        if (string.IsNullOrWhiteSpace(op))
            return rawAmount >= 0m ? TransactionDirection.Income : TransactionDirection.Expense;

        // All mode tokens are lower-case, so matching on the lower-cased label makes letter case
        // irrelevant.
        var opNorm = op.Trim().ToLowerInvariant();

        switch (profile.OperationTypeMode)
        {
            case BankOperationTypeMode.ZeroExpenseOneIncome:
                // Digits and single letters need exact equality, while the Cyrillic words are
                // substring matches, so a longer label containing "кредит" still counts as income.
                if (opNorm == "1" || opNorm.Contains("кредит") || opNorm == "к")
                    return TransactionDirection.Income;
                if (opNorm == "0" || opNorm.Contains("дебет") || opNorm == "д")
                    return TransactionDirection.Expense;
                break;

            case BankOperationTypeMode.OneExpenseTwoIncome:
                // Here "1" means expense, the reverse of the previous mode, so choosing the wrong
                // mode flips every coded row.
                if (opNorm == "2" || opNorm.Contains("кредит"))
                    return TransactionDirection.Income;
                if (opNorm == "1" || opNorm.Contains("дебет"))
                    return TransactionDirection.Expense;
                break;

            case BankOperationTypeMode.TextDebitCredit:
                // These are substring checks, and expense is tested before income, so text
                // containing "in" or "cr" counts as income only when no expense label matches.
                if (opNorm.Contains("дебет") || opNorm.Contains("розхід") || opNorm.Contains("dr") || opNorm.Contains("out"))
                    return TransactionDirection.Expense;
                if (opNorm.Contains("кредит") || opNorm.Contains("прихід") || opNorm.Contains("cr") || opNorm.Contains("in"))
                    return TransactionDirection.Income;
                break;

            case BankOperationTypeMode.Custom:
                // A blank code is skipped, so it never matches anything; blank labels were already
                // handled by the sign check at the top.
                if (!string.IsNullOrWhiteSpace(profile.IncomeOperationCode) && opNorm.Equals(profile.IncomeOperationCode.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                    return TransactionDirection.Income;
                if (!string.IsNullOrWhiteSpace(profile.ExpenseOperationCode) && opNorm.Equals(profile.ExpenseOperationCode.Trim().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                    return TransactionDirection.Expense;
                break;

            case BankOperationTypeMode.Auto:
            default:
                // Income tokens are tested before expense tokens, so a label holding keywords of
                // both kinds resolves as income. Example: "Кт" lowers to "кт" and is income;
                // "списання" contains "спис" and is expense.
                if (opNorm == "1" || opNorm == "2" || opNorm == "+" ||
                    opNorm.Contains("кредит") || opNorm.Contains("прихід") ||
                    opNorm.Contains("зарах") || opNorm.Contains("надходж") ||
                    opNorm == "к" || opNorm == "кт" || opNorm == "cr")
                {
                    return TransactionDirection.Income;
                }

                if (opNorm == "0" || opNorm == "-" ||
                    opNorm.Contains("дебет") || opNorm.Contains("розхід") ||
                    opNorm.Contains("спис") || opNorm == "д" || opNorm == "дт" || opNorm == "dr")
                {
                    return TransactionDirection.Expense;
                }
                break;
        }

        // Reached for any label the mode does not recognise; zero counts as income.
        return rawAmount >= 0m ? TransactionDirection.Income : TransactionDirection.Expense;
    }

    /// <summary>
    /// Returns the trimmed cell. A negative index or a column past the end of a short row gives an
    /// empty string instead of throwing.
    /// </summary>
    private static string GetCell(List<string> row, int colIdx)
    {
        if (colIdx >= 0 && colIdx < row.Count)
            return row[colIdx].Trim();
        return string.Empty;
    }

    private static string CleanTaxId(string raw)
    {
        // Takes the first standalone run of 8 to 10 digits, so "code 12345678" gives "12345678";
        // text without such a run is returned trimmed.
        var match = Regex.Match(raw, @"\b(\d{8,10})\b");
        return match.Success ? match.Groups[1].Value : raw.Trim();
    }

    private static string CleanIban(string raw)
    {
        // Matches "UA" plus 27 digits anywhere in the cell, case-insensitively, and returns it
        // upper-cased. An IBAN written with spaces does not fit the pattern and goes to the
        // fallback, which strips all spaces and upper-cases the whole cell.
        var match = Regex.Match(raw, "(UA\\d{27})", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : raw.Replace(" ", "").ToUpperInvariant();
    }

    /// <summary>
    /// Returns 0 for blank or unparsable text, so to Parse a bad amount cell looks the same as an
    /// empty one.
    /// </summary>
    private static decimal ParseDecimal(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        
        // Очищуємо від сторонніх пробілів чи символів
        var clean = raw
            .Replace("\u00A0", "")
            .Replace("\u202F", "")
            .Replace("'", "")
            .Replace(" ", "")
            .Replace(",", ".")
            .Replace("₴", "")
            .Replace("UAH", "")
            .Trim();

        // Остання крапка - десятковий роздільник, решта - роздільники тисяч
        int sep = clean.LastIndexOf('.');
        // Example: "1.234,56" becomes "1.234.56" after the comma swap, then "1234" + ".56" =
        // 1234.56; "1 234,56" and "1,234.56" end the same way. A single separator is always taken
        // as decimal, so "1.234" parses as 1.234.
        if (sep >= 0)
            clean = clean.Substring(0, sep).Replace(".", "") + clean.Substring(sep);

        // NumberStyles.Any also accepts a leading or trailing sign and parentheses, which is how
        // negative amounts reach the direction logic.
        if (decimal.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
            return val;

        return 0m;
    }

    /// <summary>
    /// Tries the profile's exact format, then the fixed preset list, then the current culture's
    /// general parser, and finally falls back to today. Each result keeps only the date part and is
    /// marked Utc by SpecifyKind, which relabels the value without converting it.
    /// </summary>
    private static DateTime ParseDate(string raw, string customFormat)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);

        // Якщо вказано конкретний формат
        if (!string.IsNullOrWhiteSpace(customFormat))
        {
            if (DateTime.TryParseExact(raw, customFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
        }

        // Авто-визначення поширених банків України
        string[] presets = new[]
        {
            "dd.MM.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"
        };

        // Exact patterns with the invariant culture, so dd.MM.yyyy text is read day-first whatever
        // the machine culture is.
        if (DateTime.TryParseExact(raw, presets, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dp))
            return DateTime.SpecifyKind(dp.Date, DateTimeKind.Utc);

        // This step uses the current culture, so the result for ambiguous text depends on the
        // machine's settings.
        if (DateTime.TryParse(raw, out var dAuto))
            return DateTime.SpecifyKind(dAuto.Date, DateTimeKind.Utc);

        return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
    }
}

/*
 * Turns a bank statement file into a ParseStatementResult that holds owner details and a list of
 * RawBankTransaction rows. ParseAsync first reads the bytes as a workbook through ExcelDataReader.
 * It scans rows for owner text and for a header row, then maps every later row through the column
 * indexes that header fixed. If that pass throws or yields no transactions, its result is thrown
 * away and ParseTextFallback reparses the bytes as delimited text with similar header rules. Both
 * paths share CleanHeader for matching column titles, and ParseDecimal, ParseDate, CleanTaxId and
 * CleanIban for turning cells into values.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using ExcelDataReader;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services.BankParsers
{
    /// <summary>
    /// Holds no instance state, so each call works only on its own locals and returns a new result.
    /// </summary>
    public class PrivatBankParser : IBankStatementParser
    {
        public string BankKey => "PrivatBank";

        /// <summary>
        /// Runs synchronously and wraps the result in a completed task. Null or empty input returns
        /// an empty result before either path runs.
        /// </summary>
        public Task<ParseStatementResult> ParseAsync(byte[] fileBytes)
        {
            // Makes the legacy code-page encodings available to the process, which ExcelDataReader
            // relies on for older binary workbooks.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var result = new ParseStatementResult();
            if (fileBytes == null || fileBytes.Length == 0) return Task.FromResult(result);

            try
            {
                using var stream = new MemoryStream(fileBytes);
                // The factory detects the workbook format from the stream contents. A file it
                // cannot recognise throws here, and control drops to the text fallback.
                using var reader = ExcelReaderFactory.CreateReader(stream);

                // Each index stays -1 until a header row is accepted, and -1 means the role has no
                // column. Every read below checks the index against FieldCount, so a missing or
                // out-of-range column yields null rather than an exception.
                int colDate = -1;
                int colTime = -1;
                int colAmount = -1;
                int colPurpose = -1;
                int colCounterpartyId = -1;
                int colCounterpartyName = -1;
                int colCounterpartyIban = -1;

                // Until this turns true, every row is scanned for owner text and tried as a
                // header. Afterwards every row is treated as data, so owner text placed below the
                // header is never read.
                bool headerFound = false;

                while (reader.Read())
                {
                    if (!headerFound)
                    {
                        // 1. Шукаємо заголовок компанії
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var cellVal = reader.GetValue(i)?.ToString()?.Trim() ?? "";
                            if (string.IsNullOrWhiteSpace(cellVal)) continue;

                            if (cellVal.StartsWith("Клієнт", StringComparison.OrdinalIgnoreCase))
                            {
                                // The lazy name group stops at a comma that is followed by a tax
                                // label and digits; otherwise it runs to the end of the cell.
                                // "Клієнт Name, ЄДРПОУ 12345678" gives the name "Name" and the tax
                                // id "12345678", while "Клієнт Name" gives only the name. A later
                                // "Клієнт" cell overwrites both.
                                var m = Regex.Match(cellVal, @"Клієнт\s+(.+?)(?:,\s*(?:РНОКПП|ЄДРПОУ|ІПН)\s*(\d+)|$)", RegexOptions.IgnoreCase);
                                if (m.Success)
                                {
                                    result.Owner.OwnerName = m.Groups[1].Value.Trim();
                                    if (m.Groups.Count > 2 && !string.IsNullOrEmpty(m.Groups[2].Value))
                                        result.Owner.OwnerTaxId = m.Groups[2].Value.Trim();
                                }
                            }
                            else if (Regex.IsMatch(cellVal, @"(?:РНОКПП|ЄДРПОУ|ІПН)\s*(\d{8,10})", RegexOptions.IgnoreCase))
                            {
                                var m = Regex.Match(cellVal, @"(?:РНОКПП|ЄДРПОУ|ІПН)\s*(\d{8,10})", RegexOptions.IgnoreCase);
                                if (string.IsNullOrEmpty(result.Owner.OwnerTaxId))
                                    result.Owner.OwnerTaxId = m.Groups[1].Value.Trim();
                            }

                            // Runs on every non-blank cell, including the owner cell. The first
                            // match of UA plus 27 digits (29 characters) is kept, and later
                            // matches are ignored.
                            var ibanMatch = Regex.Match(cellVal, @"(UA\d{27})", RegexOptions.IgnoreCase);
                            if (ibanMatch.Success && string.IsNullOrEmpty(result.Owner.AccountIban))
                                result.Owner.AccountIban = ibanMatch.Groups[1].Value.Trim();
                        }

                        // 2. Шукаємо рядок заголовків таблиці
                        int candDate = -1, candTime = -1, candAmount = -1, candPurpose = -1;
                        int candCpId = -1, candCpName = -1, candCpIban = -1;

                        // Each title is normalised by CleanHeader and tried against the else-if
                        // chain in order, so one cell takes at most one role. When several cells
                        // match the same role, the rightmost one wins, unless its condition
                        // requires the role to still be unset. For example, "Дата операції"
                        // becomes "датаоперації" and passes the date test.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var val = CleanHeader(reader.GetValue(i)?.ToString());
                            if (string.IsNullOrEmpty(val)) continue;

                            if (val.StartsWith("датаопер") || val == "дата") candDate = i;
                            else if (val.StartsWith("часопер") || val == "час") candTime = i;
                            else if (val == "сума" || val.StartsWith("сумаввалюті")) candAmount = i;
                            else if (val.StartsWith("призначе") || val.Contains("призначення")) candPurpose = i;
                            else if (val.Contains("єдрпоу") || val.Contains("рнокпп") || val.StartsWith("кодконтр")) candCpId = i;
                            else if (val.StartsWith("рахунокк") || (val.Contains("рахунокконтр") && candCpIban == -1)) candCpIban = i;
                            else if (val.StartsWith("назвакон") || val.Contains("найменуванняконтр") || (val.Contains("контрагент") && candCpName == -1)) candCpName = i;
                        }

                        // A row counts as the header only if date, amount and purpose were all
                        // found. Time and counterparty columns are optional and keep -1 when
                        // absent. The candidates are locals of this row, so a partial match on an
                        // earlier row leaves no trace.
                        if (candDate != -1 && candAmount != -1 && candPurpose != -1)
                        {
                            colDate = candDate;
                            colTime = candTime;
                            colAmount = candAmount;
                            colPurpose = candPurpose;
                            colCounterpartyId = candCpId;
                            colCounterpartyName = candCpName;
                            colCounterpartyIban = candCpIban;
                            headerFound = true;
                            // Skips the header row itself, so its titles are not parsed as a
                            // transaction.
                            continue;
                        }
                    }

                    if (headerFound)
                    {
                        var rawAmount = colAmount >= 0 && colAmount < reader.FieldCount ? reader.GetValue(colAmount) : null;
                        var rawPurpose = colPurpose >= 0 && colPurpose < reader.FieldCount ? reader.GetValue(colPurpose) : null;
                        var rawDate = colDate >= 0 && colDate < reader.FieldCount ? reader.GetValue(colDate) : null;

                        var amountVal = ParseDecimal(rawAmount);
                        var purpose = rawPurpose?.ToString()?.Trim() ?? "";

                        // Drops rows whose amount is zero or unparsable and whose purpose is
                        // blank, such as empty lines. A zero amount that has purpose text still
                        // becomes a transaction.
                        if (amountVal == 0 && string.IsNullOrWhiteSpace(purpose)) continue;

                        // ParseDate returns only a date, so the time column supplies the clock. A
                        // time cell reading "14:35" moves the value to 14:35 on that day. Text
                        // that TimeSpan cannot parse leaves the time at midnight.
                        var txnDate = ParseDate(rawDate);
                        if (colTime >= 0 && colTime < reader.FieldCount)
                        {
                            var timeVal = reader.GetValue(colTime);
                            if (timeVal != null && TimeSpan.TryParse(timeVal.ToString(), out var ts))
                            {
                                txnDate = txnDate.Date.Add(ts);
                            }
                        }
                        // Relabels the value as UTC without converting it, so the clock time read
                        // from the file is stored unchanged.
                        txnDate = DateTime.SpecifyKind(txnDate, DateTimeKind.Utc);

                        var rawCpId = colCounterpartyId >= 0 && colCounterpartyId < reader.FieldCount ? reader.GetValue(colCounterpartyId) : null;
                        var rawCpName = colCounterpartyName >= 0 && colCounterpartyName < reader.FieldCount ? reader.GetValue(colCounterpartyName) : null;
                        var rawCpIban = colCounterpartyIban >= 0 && colCounterpartyIban < reader.FieldCount ? reader.GetValue(colCounterpartyIban) : null;

                        var cpId = CleanTaxId(rawCpId?.ToString());
                        var cpName = rawCpName?.ToString()?.Trim() ?? "";
                        var cpIban = CleanIban(rawCpIban?.ToString());

                        // The sign of the amount decides the direction, and the amount is then
                        // stored as a positive number. -250.00 becomes an Expense of 250.00, and 0
                        // counts as Income.
                        result.Transactions.Add(new RawBankTransaction
                        {
                            Date = txnDate,
                            Direction = amountVal >= 0 ? TransactionDirection.Income : TransactionDirection.Expense,
                            Amount = Math.Abs(amountVal),
                            CounterpartyName = cpName,
                            CounterpartyTaxId = cpId,
                            CounterpartyIban = cpIban,
                            Purpose = purpose
                        });
                    }
                }

                // Only a pass with no transactions falls through. Any exception in the workbook
                // pass is swallowed and ends up there too. The text path builds a new result, so
                // owner details found in the workbook are not kept.
                if (result.Transactions.Any()) return Task.FromResult(result);
            }
            catch (Exception) { }

            // FALLBACK TEXT/CSV PARSING
            result = ParseTextFallback(fileBytes);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Reads the bytes as text, honouring a byte order mark, else as UTF-8, falling back to the
        /// Cyrillic single-byte code page when UTF-8 is invalid; NUL characters are removed. Only
        /// the first 30 lines are searched for the header.
        /// </summary>
        private ParseStatementResult ParseTextFallback(byte[] fileBytes)
        {
            var result = new ParseStatementResult();
            var rawText = TabularFileReader.DecodeText(fileBytes);
            // Empty lines are removed, so header and data rows are counted among non-empty lines
            // only. Fewer than two lines cannot hold both a header and a row.
            var lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length < 2) return result;

            // A tab on any line selects tab; otherwise a semicolon on any line selects ';';
            // otherwise ',' is used.
            char separator = lines.FirstOrDefault(l => l.Contains('\t')) != null ? '\t' :
                             lines.FirstOrDefault(l => l.Contains(';')) != null ? ';' : ',';

            int idxDate = -1, idxAmount = -1, idxPurpose = -1;
            int idxCpId = -1, idxCpName = -1, idxCpIban = -1;
            int headerLineIdx = -1;

            // Owner name and IBAN are read only from lines up to and including the header line,
            // because the loop breaks there. Here "Клієнт" may appear anywhere in the line, and
            // there is no separate tax-id search.
            for (int lineIdx = 0; lineIdx < Math.Min(30, lines.Length); lineIdx++)
            {
                var line = lines[lineIdx];
                if (line.Contains("Клієнт", StringComparison.OrdinalIgnoreCase))
                {
                    var m = Regex.Match(line, @"Клієнт\s+(.+?)(?:,\s*(?:РНОКПП|ЄДРПОУ|ІПН)\s*(\d+)|$)", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        result.Owner.OwnerName = m.Groups[1].Value.Trim();
                        if (m.Groups.Count > 2 && !string.IsNullOrEmpty(m.Groups[2].Value))
                            result.Owner.OwnerTaxId = m.Groups[2].Value.Trim();
                    }
                }

                var ibanM = Regex.Match(line, @"(UA\d{27})", RegexOptions.IgnoreCase);
                if (ibanM.Success && string.IsNullOrEmpty(result.Owner.AccountIban))
                    result.Owner.AccountIban = ibanM.Groups[1].Value.Trim();

                // A separator inside a quoted cell stays part of that cell.
                var parts = TabularFileReader.SplitRespectingQuotes(line, separator).Select(c => c.Trim('"', ' ', '\t')).ToArray();

                int candDate = -1, candAmount = -1, candPurpose = -1;
                // Counterparty indexes are reset on every line, so only those from the accepted
                // header line survive the break.
                idxCpId = -1; idxCpName = -1; idxCpIban = -1;
                for (int i = 0; i < parts.Length; i++)
                {
                    var val = CleanHeader(parts[i]);
                    // Matching is narrower than in the workbook path. There is no time column and
                    // no "кодконтр" test. Any title containing "рахунок" can claim the IBAN column
                    // when none was found.
                    if (val.StartsWith("датаопер") || val == "дата") candDate = i;
                    else if (val == "сума" || val.StartsWith("сумаввалюті")) candAmount = i;
                    else if (val.StartsWith("призначе") || val.Contains("призначення")) candPurpose = i;
                    else if (val.Contains("єдрпоу") || val.Contains("рнокпп")) idxCpId = i;
                    else if (val.StartsWith("рахунокк") || (val.Contains("рахунок") && idxCpIban == -1)) idxCpIban = i;
                    else if (val.StartsWith("назвакон") || (val.Contains("контрагент") && idxCpName == -1)) idxCpName = i;
                }

                if (candDate != -1 && candAmount != -1 && candPurpose != -1)
                {
                    idxDate = candDate;
                    idxAmount = candAmount;
                    idxPurpose = candPurpose;
                    headerLineIdx = lineIdx;
                    break;
                }
            }

            // Without a header, any owner details already read are still returned, with no
            // transactions.
            if (headerLineIdx == -1) return result;

            for (int i = headerLineIdx + 1; i < lines.Length; i++)
            {
                var parts = TabularFileReader.SplitRespectingQuotes(lines[i], separator).Select(c => c.Trim('"', ' ', '\t')).ToArray();
                // Skips rows too short to reach both the amount and the purpose columns. With
                // purpose at index 5 and amount at 3, a row needs at least six cells.
                if (parts.Length <= Math.Max(idxPurpose, idxAmount)) continue;

                string purpose = (idxPurpose >= 0 && idxPurpose < parts.Length) ? parts[idxPurpose] : "";
                decimal amount = (idxAmount >= 0 && idxAmount < parts.Length) ? ParseDecimal(parts[idxAmount]) : 0;

                if (amount == 0 && string.IsNullOrWhiteSpace(purpose)) continue;

                var cpId = (idxCpId >= 0 && idxCpId < parts.Length) ? CleanTaxId(parts[idxCpId]) : "";
                var cpName = (idxCpName >= 0 && idxCpName < parts.Length) ? parts[idxCpName] : "";
                var cpIban = (idxCpIban >= 0 && idxCpIban < parts.Length) ? CleanIban(parts[idxCpIban]) : "";
                // A missing date column gives today's date. Transactions from this path never
                // carry a time.
                var txnDate = (idxDate >= 0 && idxDate < parts.Length) ? ParseDate(parts[idxDate]) : DateTime.Today;

                result.Transactions.Add(new RawBankTransaction
                {
                    Date = DateTime.SpecifyKind(txnDate.Date, DateTimeKind.Utc),
                    Direction = amount >= 0 ? TransactionDirection.Income : TransactionDirection.Expense,
                    Amount = Math.Abs(amount),
                    CounterpartyName = cpName,
                    CounterpartyTaxId = cpId,
                    CounterpartyIban = cpIban,
                    Purpose = purpose
                });
            }

            return result;
        }

        /// <summary>
        /// Lower-cases the title and strips whitespace, underscores, hyphens and all other non-word
        /// characters. Cyrillic letters and digits count as word characters and stay, so "Сума в
        /// валюті" becomes "сумаввалюті". Blank input gives an empty string, which none of the
        /// header tests match.
        /// </summary>
        private static string CleanHeader(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string clean = raw.Trim().ToLowerInvariant();
            return Regex.Replace(clean, @"[\s_\-\W]+", "");
        }

        /// <summary>
        /// Returns the first standalone run of 8 to 10 digits: "ЄДРПОУ 12345678" gives "12345678".
        /// "ЄДРПОУ12345678" has no word boundary before the digits, so it comes back trimmed but
        /// otherwise as is.
        /// </summary>
        private static string CleanTaxId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var m = Regex.Match(raw, @"\b(\d{8,10})\b");
            return m.Success ? m.Groups[1].Value : raw.Trim();
        }

        /// <summary>
        /// A UA IBAN written without spaces is extracted and upper-cased. Otherwise the spaces are
        /// removed and the text is upper-cased, so "ua 12 3..." still comes out as a single token.
        /// </summary>
        private static string CleanIban(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var m = Regex.Match(raw, @"(UA\d{27})", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : raw.Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Numeric cells of type double, decimal or int pass through unchanged. Other values are
        /// normalised as text first, and null gives 0.
        /// </summary>
        private static decimal ParseDecimal(object? val)
        {
            if (val == null) return 0;
            if (val is double d) return Convert.ToDecimal(d);
            if (val is decimal dec) return dec;
            if (val is int i) return i;

            var normalized = val.ToString()?.Trim()
                .Replace("\u00A0", "")
                .Replace("\u202F", "")
                .Replace("'", "")
                .Replace(" ", "")
                .Replace(",", ".") ?? "";
            // Every dot except the last is treated as a thousands mark. "1 234,56" becomes
            // "1234.56", and "1.234,56" becomes "1.234.56" and then "1234.56". A single separator
            // always counts as decimal, so "1,234" parses as 1.234.
            int sep = normalized.LastIndexOf('.');
            if (sep >= 0)
                normalized = normalized.Substring(0, sep).Replace(".", "") + normalized.Substring(sep);

            // NumberStyles.Any also accepts a sign and parentheses, so "(100.00)" gives -100.00.
            // Unparsable text gives 0.
            return decimal.TryParse(normalized, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Always returns a UTC-tagged date with the time cut off. Null, blank or unparsable input
        /// gives today's date rather than failing, so a bad date cell never drops a row.
        /// </summary>
        private static DateTime ParseDate(object? val)
        {
            if (val == null) return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
            if (val is DateTime dt) return DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            // Numeric cells are read as OLE Automation serial days. A value outside that range
            // throws, is caught, and its text goes through the parsers below.
            if (val is double dbl)
            {
                try { var d = DateTime.FromOADate(dbl); return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc); } catch { }
            }

            var text = val.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(text)) return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);

            // Day-first and ISO forms are tried exactly with the invariant culture before any
            // culture-dependent guess.
            string[] formats = { "dd.MM.yyyy", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd/MM/yyyy", "yyyy-MM-ddTHH:mm:ss" };
            if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
            }

            // This last attempt uses the current culture, so the result for ambiguous text depends
            // on the host's regional settings.
            if (DateTime.TryParse(text, out parsed))
            {
                return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
            }

            return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
        }
    }
}

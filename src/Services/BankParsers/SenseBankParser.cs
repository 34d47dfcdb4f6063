/*
 * Reads a bank statement file into a ParseStatementResult. It first tries the file as a workbook
 * through ExcelDataReader and, if that throws or yields no transactions, as delimited text through
 * ParseTextFallback. Each path finds a header row and records the columns for operation type,
 * counterparty, purpose, date and amount. It also records the columns that carry the account
 * owner's own code, name and IBAN. Owner fields are filled from data rows rather than from header
 * text, and each transaction's direction comes from the operation-type cell, not from the sign of
 * the amount.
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
    public class SenseBankParser : IBankStatementParser
    {
        public string BankKey => "SenseBank";

        /// <summary>
        /// Runs synchronously. Null or empty input gives an empty result before either path runs.
        /// </summary>
        public Task<ParseStatementResult> ParseAsync(byte[] fileBytes)
        {
            // Makes legacy code-page encodings available, which ExcelDataReader relies on for
            // older binary workbooks.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var result = new ParseStatementResult();
            if (fileBytes == null || fileBytes.Length == 0) return Task.FromResult(result);

            try
            {
                using var stream = new MemoryStream(fileBytes);
                using var reader = ExcelReaderFactory.CreateReader(stream);

                // These indexes live outside the row loop and are never reset. A role matched on
                // any row before the header stays set even if the accepted header row lacks it. -1
                // means no column.
                int colOpType = -1;
                int colCounterpartyName = -1;
                int colCounterpartyId = -1;
                int colCounterpartyIban = -1;
                int colPurpose = -1;
                int colDate = -1;
                int colAmount = -1;

                // Columns on each data row that repeat the owner's own code, name and IBAN, as
                // opposed to the counterparty's.
                int ownerCpId = -1;
                int ownerCpName = -1;
                int ownerCpIban = -1;

                bool headerFound = false;

                while (reader.Read())
                {
                    if (!headerFound)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var val = CleanHeader(reader.GetValue(i)?.ToString());
                            if (string.IsNullOrEmpty(val)) continue;

                            // The chain claims owner columns before counterparty ones. A title
                            // containing "нашiban", or both "наш" and "рахунок", is the owner
                            // IBAN, and the later "iban" test excludes "наш". Latin "iban"
                            // survives CleanHeader because it is only lower-cased.
                            if (val.Contains("нашiban") || (val.Contains("наш") && val.Contains("рахунок"))) ownerCpIban = i;
                            else if (val == "ідкод" || val == "кодпідприємства") ownerCpId = i;
                            else if (val == "найменування" && !val.Contains("контрагент") && !val.Contains("банк")) ownerCpName = i;
                            else if (val.Contains("операція")) colOpType = i;
                            else if (val.Contains("найменуванняконтрагента") || (val.Contains("найменування") && colCounterpartyName == -1)) colCounterpartyName = i;
                            else if (val.Contains("кодконтрагента") || val.Contains("єдрпоу") || val.Contains("іпн")) colCounterpartyId = i;
                            else if (val.Contains("iban") && !val.Contains("наш")) colCounterpartyIban = i;
                            else if (val.Contains("призначення")) colPurpose = i;
                            else if (val.Contains("датапроведення") || val.Contains("датадокумента") || (val.Contains("дата") && colDate == -1)) colDate = i;
                            else if (val == "сума" || val.Contains("сумаввалюті")) colAmount = i;
                        }

                        // A header needs purpose and amount plus either a date or an
                        // operation-type column. With no date column, every transaction is dated
                        // today.
                        if (colPurpose != -1 && colAmount != -1)
                        {
                            if (colDate != -1 || colOpType != -1)
                            {
                                headerFound = true;
                                continue;
                            }
                        }
                    }

                    if (headerFound)
                    {
                        var amountVal = ParseValueToDecimal(colAmount >= 0 && colAmount < reader.FieldCount ? reader.GetValue(colAmount) : null);
                        var purpose = colPurpose >= 0 && colPurpose < reader.FieldCount ? reader.GetValue(colPurpose)?.ToString()?.Trim() ?? "" : "";

                        // Rows with a zero or unparsable amount and a blank purpose are skipped
                        // before they can supply owner fields.
                        if (amountVal == 0 && string.IsNullOrWhiteSpace(purpose)) continue;

                        // Each owner field takes the first non-empty value found on a kept data
                        // row and is not overwritten afterwards.
                        if (string.IsNullOrEmpty(result.Owner.OwnerTaxId) && ownerCpId >= 0 && ownerCpId < reader.FieldCount)
                            result.Owner.OwnerTaxId = reader.GetValue(ownerCpId)?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrEmpty(result.Owner.OwnerName) && ownerCpName >= 0 && ownerCpName < reader.FieldCount)
                            result.Owner.OwnerName = reader.GetValue(ownerCpName)?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrEmpty(result.Owner.AccountIban) && ownerCpIban >= 0 && ownerCpIban < reader.FieldCount)
                            result.Owner.AccountIban = reader.GetValue(ownerCpIban)?.ToString()?.Trim() ?? "";

                        var rawOpType = colOpType >= 0 && colOpType < reader.FieldCount ? reader.GetValue(colOpType) : null;
                        var rawCpName = colCounterpartyName >= 0 && colCounterpartyName < reader.FieldCount ? reader.GetValue(colCounterpartyName) : null;
                        var rawCpId = colCounterpartyId >= 0 && colCounterpartyId < reader.FieldCount ? reader.GetValue(colCounterpartyId) : null;
                        var rawCpIban = colCounterpartyIban >= 0 && colCounterpartyIban < reader.FieldCount ? reader.GetValue(colCounterpartyIban) : null;
                        var rawDate = colDate >= 0 && colDate < reader.FieldCount ? reader.GetValue(colDate) : null;

                        string opType = rawOpType?.ToString()?.Trim() ?? "";
                        string cpName = rawCpName?.ToString()?.Trim() ?? "";
                        string cpId = rawCpId?.ToString()?.Trim() ?? "";
                        string cpIban = rawCpIban?.ToString()?.Trim() ?? "";
                        DateTime txnDate = ParseValueToDate(rawDate);

                        // Every transaction defaults to Expense. Only an operation type equal to
                        // "Кредит", or containing "Прихід", ignoring case, makes it Income.
                        // Math.Abs drops the amount's sign, so a missing operation-type column
                        // makes every row an Expense.
                        var direction = TransactionDirection.Expense;
                        if (opType.Equals("Кредит", StringComparison.OrdinalIgnoreCase) || opType.Contains("Прихід", StringComparison.OrdinalIgnoreCase))
                        {
                            direction = TransactionDirection.Income;
                        }

                        result.Transactions.Add(new RawBankTransaction
                        {
                            Date = txnDate,
                            Direction = direction,
                            Amount = Math.Abs(amountVal),
                            CounterpartyName = cpName,
                            CounterpartyTaxId = cpId,
                            CounterpartyIban = cpIban,
                            Purpose = purpose
                        });
                    }
                }

                // Falls through only when nothing was read or an exception was swallowed. The text
                // path then builds a new result, discarding owner details found here.
                if (result.Transactions.Any()) return Task.FromResult(result);
            }
            catch (Exception) { }

            // FALLBACK
            result = ParseTextFallback(fileBytes);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Decodes the bytes as text, finds a header among the first 15 non-empty lines, and maps
        /// each later line to a transaction with the same direction and skip rules as the workbook
        /// path.
        /// </summary>
        private ParseStatementResult ParseTextFallback(byte[] bytes)
        {
            var result = new ParseStatementResult();
            var lines = TabularFileReader.DecodeText(bytes).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) return result;

            // Only the first line decides the separator: a tab there selects tab, else a semicolon
            // selects ';', else ','.
            char sep = lines[0].Contains('\t') ? '\t' : (lines[0].Contains(';') ? ';' : ',');
            int colOpType = -1, colCpName = -1, colCpId = -1, colCpIban = -1, colPurpose = -1, colDate = -1, colAmount = -1;
            int ownerIdx = -1, ownerNameIdx = -1, ownerIbanIdx = -1;
            int headerLineIdx = -1;

            // Indexes are not reset between lines, so titles matched on earlier lines carry into
            // the accepted header. The amount title must be exactly "сума", and any title
            // containing "дата" claims the date column, with the rightmost one winning.
            for (int lineIdx = 0; lineIdx < Math.Min(15, lines.Length); lineIdx++)
            {
                var parts = TabularFileReader.SplitRespectingQuotes(lines[lineIdx], sep).Select(c => c.Trim('"', ' ', '\t')).ToArray();
                for (int i = 0; i < parts.Length; i++)
                {
                    var val = CleanHeader(parts[i]);
                    if (val.Contains("нашiban") || (val.Contains("наш") && val.Contains("рахунок"))) ownerIbanIdx = i;
                    else if (val == "ідкод") ownerIdx = i;
                    else if (val == "найменування" && !val.Contains("контрагент")) ownerNameIdx = i;
                    else if (val.Contains("операція")) colOpType = i;
                    else if (val.Contains("найменуванняконтрагента")) colCpName = i;
                    else if (val.Contains("кодконтрагента")) colCpId = i;
                    else if (val.Contains("iban") && !val.Contains("наш")) colCpIban = i;
                    else if (val.Contains("призначення")) colPurpose = i;
                    else if (val.Contains("датапроведення") || val.Contains("дата")) colDate = i;
                    else if (val == "сума") colAmount = i;
                }
                // Purpose and amount are enough here; neither a date nor an operation-type column
                // is required.
                if (colPurpose != -1 && colAmount != -1)
                {
                    headerLineIdx = lineIdx;
                    break;
                }
            }

            if (headerLineIdx == -1) return result;

            for (int i = headerLineIdx + 1; i < lines.Length; i++)
            {
                var parts = TabularFileReader.SplitRespectingQuotes(lines[i], sep).Select(c => c.Trim('"', ' ', '\t')).ToArray();
                // Skips rows too short to reach both the purpose and amount columns.
                if (parts.Length <= Math.Max(colPurpose, colAmount)) continue;

                // Owner fields are read before the empty-row check. A line skipped below can still
                // supply them if it is long enough.
                if (string.IsNullOrEmpty(result.Owner.OwnerTaxId) && ownerIdx >= 0 && ownerIdx < parts.Length) result.Owner.OwnerTaxId = parts[ownerIdx];
                if (string.IsNullOrEmpty(result.Owner.OwnerName) && ownerNameIdx >= 0 && ownerNameIdx < parts.Length) result.Owner.OwnerName = parts[ownerNameIdx];
                if (string.IsNullOrEmpty(result.Owner.AccountIban) && ownerIbanIdx >= 0 && ownerIbanIdx < parts.Length) result.Owner.AccountIban = parts[ownerIbanIdx];

                string purpose = (colPurpose >= 0 && colPurpose < parts.Length) ? parts[colPurpose] : "";
                decimal amountVal = (colAmount >= 0 && colAmount < parts.Length) ? ParseValueToDecimal(parts[colAmount]) : 0;

                if (amountVal == 0 && string.IsNullOrWhiteSpace(purpose)) continue;

                var opType = (colOpType >= 0 && colOpType < parts.Length) ? parts[colOpType] : "";
                var cpName = (colCpName >= 0 && colCpName < parts.Length) ? parts[colCpName] : "";
                var cpId = (colCpId >= 0 && colCpId < parts.Length) ? parts[colCpId] : "";
                var cpIban = (colCpIban >= 0 && colCpIban < parts.Length) ? parts[colCpIban] : "";
                // A missing date column gives today's date, and the time is cut off when the
                // transaction is built.
                var txnDate = (colDate >= 0 && colDate < parts.Length) ? ParseValueToDate(parts[colDate]) : DateTime.Today;

                var direction = TransactionDirection.Expense;
                if (opType.Equals("Кредит", StringComparison.OrdinalIgnoreCase) || opType.Contains("Прихід", StringComparison.OrdinalIgnoreCase))
                {
                    direction = TransactionDirection.Income;
                }

                result.Transactions.Add(new RawBankTransaction
                {
                    Date = DateTime.SpecifyKind(txnDate.Date, DateTimeKind.Utc),
                    Direction = direction,
                    Amount = Math.Abs(amountVal),
                    CounterpartyName = cpName,
                    CounterpartyTaxId = cpId,
                    CounterpartyIban = cpIban,
                    Purpose = purpose
                });
            }

            return result;
        }

        /// <summary>
        /// Same normalisation as the header matching relies on: lower-cased, with whitespace,
        /// underscores, hyphens and other non-word characters removed, so "Код контрагента" becomes
        /// "кодконтрагента".
        /// </summary>
        private static string CleanHeader(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string clean = raw.Trim().ToLowerInvariant();
            return Regex.Replace(clean, @"[\s_\-\W]+", "");
        }

        /// <summary>
        /// Besides double, decimal and int cells, long cells also pass through unchanged. Text has
        /// spaces removed, commas turned into dots and every dot but the last dropped, so "12
        /// 500,75" becomes 12500.75. Unparsable text gives 0.
        /// </summary>
        private static decimal ParseValueToDecimal(object? val)
        {
            if (val == null) return 0;
            if (val is double d) return Convert.ToDecimal(d);
            if (val is decimal dec) return dec;
            if (val is int i) return i;
            if (val is long l) return l;

            var normalized = val.ToString()?.Trim()
                .Replace("\u00A0", "")
                .Replace("\u202F", "")
                .Replace("'", "")
                .Replace(" ", "")
                .Replace(",", ".") ?? "";
            int sep = normalized.LastIndexOf('.');
            if (sep >= 0)
                normalized = normalized.Substring(0, sep).Replace(".", "") + normalized.Substring(sep);

            return decimal.TryParse(normalized, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Returns a UTC-tagged date with no time. Null, blank or unparsable values give today's
        /// date. Numbers are tried as OLE Automation dates first and fall back to their text when
        /// out of range.
        /// </summary>
        private static DateTime ParseValueToDate(object? val)
        {
            if (val == null) return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
            if (val is DateTime dt) return DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
            if (val is double dbl)
            {
                try { var d = DateTime.FromOADate(dbl); return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc); } catch { }
            }

            var text = val.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(text)) return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);

            string[] formats = { "dd.MM.yyyy", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy", "dd.MM.yyyy HH:mm", "yyyy-MM-ddTHH:mm:ss" };
            if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
            }

            // This last attempt uses the current culture, so ambiguous text can parse differently
            // on hosts with different regional settings.
            if (DateTime.TryParse(text, out parsed))
            {
                return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
            }

            return DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
        }
    }
}

/*
 * Builds a case-insensitive map of preformatted placeholder values for document templates and
 * substitutes them into text as {{key}} tokens. CreateForPrimaryDocument fills it from a document,
 * its company, counterparty, bank account and item totals. Wherever the document carries a
 * non-blank snapshot field, that field wins over live data. Create fills a smaller set from a
 * company plus an optional date, period, amount and number. Both factories write through Set, and
 * ReplaceInText then applies every pair. Static helpers build signer names, requisites blocks,
 * city text and Ukrainian dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeDor.Domain;
using ElbeDor.Helpers;
using ElbeDor.Services.Helpers;

namespace ElbeDor.Services.DocTemplates
{
    /// <summary>
    /// Набір змінних для підстановки в шаблон. Порівняння без урахування регістру,
    /// ключ — латиницею (як у токенів Word-плейсхолдерів: comp_name, dir_name, doc_num...),
    /// значення — вже форматоване під конвенції (гроші з пробілом, дати у двох форматах).
    /// </summary>
    public class DocTemplateContext
    {
        /// <summary>
        /// With the "#,##0.00" pattern used below, 1234567.5 renders as "1 234 567.50": a space
        /// groups thousands and a dot separates kopecks, whatever the current culture.
        /// </summary>
        private static readonly System.Globalization.NumberFormatInfo MoneyFormat = new()
        {
            NumberGroupSeparator = " ",
            NumberDecimalSeparator = "."
        };

        /// <summary>
        /// Keys ignore case, so "Comp_Name" and "comp_name" are the same entry, and a later Set
        /// overwrites an earlier one.
        /// </summary>
        public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Створює контекст із даних документа (Накладна, Акт), його компанії та контрагента.
        /// </summary>
        public static DocTemplateContext CreateForPrimaryDocument(PrimaryDocument doc)
        {
            // Empty instances stand in for a missing company or counterparty so the member reads
            // below need no null checks. Set turns any null strings they yield into empty ones.
            var company = doc.Company ?? new Company();
            var customer = doc.Counterparty ?? new Counterparty();

            // 1. Резолв банківського рахунку постачальника
            var account = doc.BankAccount ?? 
                          (company.BankAccounts?.FirstOrDefault(a => a.Id == doc.BankAccountId)) ?? 
                          (company.BankAccounts?.FirstOrDefault(a => a.IsPrimary)) ?? 
                          (company.BankAccounts?.FirstOrDefault());

            var ctx = new DocTemplateContext();

            // 2. Дані постачальника
            string cComp = !string.IsNullOrWhiteSpace(doc.SnapshotCompanyName) ? doc.SnapshotCompanyName : company.FullLegalName;
            // A snapshot stored on the document is used when it is non-blank. Otherwise the live
            // company value is used, with a null tax id or address turned into an empty string so
            // later trimming and tests work.
            string cTax = string.IsNullOrWhiteSpace(doc.SnapshotCompanyTaxId) ? (company.TaxId ?? "") : doc.SnapshotCompanyTaxId;
            string cAddr = string.IsNullOrWhiteSpace(doc.SnapshotCompanyAddress) ? (company.DisplayAddress ?? "") : doc.SnapshotCompanyAddress;

            // The same resolved name goes under three keys, so a template using comp, comp_name or
            // comp_full gets identical text.
            ctx.Set("comp", cComp);
            ctx.Set("comp_name", cComp);
            ctx.Set("comp_full", cComp);
            ctx.Set("comp_short", company.ShortLegalName);
            ctx.Set("comp_type", company.CompanyType.ToDisplayName());
            ctx.Set("comp_tax_id", cTax);
            ctx.Set("comp_address", cAddr);
            ctx.Set("comp_phone", company.DisplayPhone ?? "");
            ctx.Set("comp_email", company.DisplayEmail ?? "");
            // The block receives the resolved account and the snapshot-aware tax id and address,
            // not the raw company fields.
            ctx.Set("comp_details", BuildSupplierDetailsText(company, account, cTax, cAddr));

            // 3. Банківські реквізити
            string cIban = string.IsNullOrWhiteSpace(doc.SnapshotAccountIban) ? (account?.Iban ?? string.Empty) : doc.SnapshotAccountIban;
            string cBank = string.IsNullOrWhiteSpace(doc.SnapshotAccountBankName) ? (account?.BankName ?? string.Empty) : doc.SnapshotAccountBankName;
            // MFO has no snapshot field and is taken only from the resolved account.
            string cMfo = account?.Mfo ?? string.Empty;

            // A blank IBAN, bank name or MFO is printed as an em dash instead of leaving a gap in
            // the template.
            ctx.Set("iban", string.IsNullOrWhiteSpace(cIban) ? "—" : cIban);
            ctx.Set("bank_name", string.IsNullOrWhiteSpace(cBank) ? "—" : cBank);
            ctx.Set("mfo", string.IsNullOrWhiteSpace(cMfo) ? "—" : cMfo);

            // 4. Директор постачальника
            var person = company.Person;
            // The director name comes from Person when it has a LastName. Otherwise FullName, or
            // Name when FullName is null, is used with the FOP prefixes and quotes stripped.
            var fullName = CleanPersonFullName(person, company.FullName ?? company.Name);
            var shortName = CleanPersonShortName(person, fullName);
            // An explicit DirectorPosition wins. Otherwise FOP companies get "ФОП" and every other
            // company type gets "Директор".
            var dirPos = !string.IsNullOrWhiteSpace(company.DirectorPosition) 
                         ? company.DirectorPosition 
                         : (company.CompanyType == Domain.Enums.CompanyType.Fop ? "ФОП" : "Директор");

            ctx.Set("dir_pos", dirPos);
            ctx.Set("dir_name", fullName);
            ctx.Set("dir_short", shortName);

            // 5. Покупець (Кому)
            string cpName = !string.IsNullOrWhiteSpace(doc.SnapshotCounterpartyName) ? doc.SnapshotCounterpartyName : BuildFullOfficialCounterpartyName(customer);
            // Counterparty tax id and address follow the same rule as the supplier: a non-blank
            // snapshot wins, otherwise the live value is used, or empty when that is null.
            string cpTaxId = string.IsNullOrWhiteSpace(doc.SnapshotCounterpartyTaxId) ? (customer.TaxId ?? "") : doc.SnapshotCounterpartyTaxId;
            string cpAddr = string.IsNullOrWhiteSpace(doc.SnapshotCounterpartyAddress) ? (customer.DisplayAddress ?? "") : doc.SnapshotCounterpartyAddress;

            ctx.Set("cp_name", cpName);
            // ToUpper here uses the current culture.
            ctx.Set("cp_name_caps", cpName.ToUpper());
            ctx.Set("cp_tax_id", cpTaxId);
            ctx.Set("cp_phone", customer.DisplayPhone ?? "");
            ctx.Set("cp_address", cpAddr);
            ctx.Set("cp_iban", customer.Iban ?? "");
            // The customer block is built from the snapshot-aware tax id and address, but the
            // phone is always read from the live counterparty.
            ctx.Set("cp_details", BuildCustomerDetailsText(customer, cpTaxId, cpAddr));

            // Any type other than FOP or Individual, including legal entities, is signed as
            // "Директор".
            string cpPos = customer.Type switch
            {
                Domain.Enums.CounterpartyType.Fop => "ФОП",
                Domain.Enums.CounterpartyType.Individual => "Фізична особа",
                _ => "Директор"
            };

            // The signer name comes from the counterparty Person when it has a LastName, otherwise
            // from the cleaned counterparty Name.
            var pFull = CleanPersonFullName(customer.Person, customer.Name);
            var pShort = CleanPersonShortName(customer.Person, pFull);

            ctx.Set("cp_pos", cpPos);
            ctx.Set("cp_signer", pFull);
            ctx.Set("cp_signer_short", pShort);

            // 6. Дані документа (Накладна / Акт)
            var date = doc.DocDate;
            ctx.Set("doc_num", doc.DocNumber ?? "");
            ctx.Set("doc_date", FormatDateUkrainian(date));
            ctx.Set("doc_date_digits", date.ToString("dd.MM.yyyy"));

            // For day 5 of month 3, d is "05", m_num is "03", m_name is "Березень" and m_gen is
            // "березня". y2 is the year modulo 100 padded to two digits, so a year ending in 07
            // gives "07".
            ctx.Set("d", date.ToString("dd"));
            ctx.Set("m_num", date.Month.ToString("D2"));
            ctx.Set("m_name", GetUkrainianMonthName(date.Month));
            ctx.Set("m_gen", GetUkrainianMonthGenitive(date.Month));
            ctx.Set("y", date.Year.ToString());
            ctx.Set("y2", (date.Year % 100).ToString("D2"));

            // Договір / Рахунок-фактура / Довіреність
            string contractStr = "";
            if (!string.IsNullOrWhiteSpace(doc.ContractNumber))
            {
                string cNum = doc.ContractNumber.Trim();
                // The prefix checks ignore case. Text already starting with №, Рахунок, Договір or
                // Без is kept as written, and anything else gets "№ " in front, so "A-12" becomes
                // "№ A-12".
                string numberText = cNum.StartsWith("№", StringComparison.OrdinalIgnoreCase) ||
                                    cNum.StartsWith("Рахунок", StringComparison.OrdinalIgnoreCase) ||
                                    cNum.StartsWith("Договір", StringComparison.OrdinalIgnoreCase) ||
                                    cNum.StartsWith("Без", StringComparison.OrdinalIgnoreCase)
                                  ? cNum
                                  : $"№ {cNum}";

                // When a contract date exists it is appended, giving "№ A-12 від dd.MM.yyyy р.".
                contractStr = doc.ContractDate.HasValue
                    ? $"{numberText} від {doc.ContractDate.Value:dd.MM.yyyy} р."
                    : numberText;
            }
            else if (doc.ContractDate.HasValue)
            {
                // A date without a number still yields text, "від dd.MM.yyyy р.", so has_contract
                // becomes "true".
                contractStr = $"від {doc.ContractDate.Value:dd.MM.yyyy} р.";
            }
            ctx.Set("contract", contractStr);
            // Templates receive the flag as the literal strings "true" or "false".
            ctx.Set("has_contract", string.IsNullOrWhiteSpace(contractStr) ? "false" : "true");

            // Місто відвантаження / Склад / Адреса доставки
            ctx.Set("city", ExtractCity(cAddr));
            // The warehouse name is a fixed string, not read from any data.
            ctx.Set("warehouse", "Головний склад");
            // The customer address is used first, then the supplier address.
            ctx.Set("delivery_address", !string.IsNullOrWhiteSpace(cpAddr) ? cpAddr : cAddr);

            // Фінансові розрахунки з точним PDV / Знижками
            decimal rawSum = Math.Round(doc.Items.Sum(i => i.Quantity * i.Price), 2, MidpointRounding.AwayFromZero);
            // subtotal is the document's stored SubTotal. raw_subtotal, computed just above,
            // re-sums quantity times price over the items, so the two can differ.
            decimal subtotalVal = Math.Round(doc.SubTotal, 2, MidpointRounding.AwayFromZero);
            // Row discounts and the document-level discount are summed only for the discount and
            // has_discount keys.
            decimal rowsDiscount = Math.Round(doc.Items.Sum(i => i.DiscountAmount), 2, MidpointRounding.AwayFromZero);
            decimal docDiscount = Math.Round(doc.DiscountAmount, 2, MidpointRounding.AwayFromZero);
            decimal totalDiscount = rowsDiscount + docDiscount;
            // Only the document-level discount is taken off the subtotal, and the result is
            // clamped at zero. Subtotal 1000.00 with a document discount of 1200.00 gives 0.00.
            decimal taxableBase = Math.Max(0m, subtotalVal - docDiscount);
            // When HasVat is false, VAT is reported as zero whatever VatAmount holds.
            decimal vatVal = doc.HasVat ? Math.Round(doc.VatAmount, 2, MidpointRounding.AwayFromZero) : 0.00m;
            decimal totalVal = Math.Round(doc.TotalAmount, 2, MidpointRounding.AwayFromZero);

            // The split uses the absolute total, so the sign is dropped. 1234.56 gives 1234
            // hryvnias and 56 kopecks, and -10.05 gives 10 and 5, printed as "05".
            long sumUahLong = (long)Math.Truncate(Math.Abs(totalVal));
            int sumKopInt = (int)Math.Round((Math.Abs(totalVal) - sumUahLong) * 100, MidpointRounding.AwayFromZero);

            ctx.Set("raw_subtotal", rawSum.ToString("#,##0.00", MoneyFormat));
            ctx.Set("subtotal", subtotalVal.ToString("#,##0.00", MoneyFormat));
            ctx.Set("taxable_base", taxableBase.ToString("#,##0.00", MoneyFormat));
            // The flag is "true" only when the combined row and document discount is positive.
            ctx.Set("has_discount", totalDiscount > 0 ? "true" : "false");
            ctx.Set("discount", totalDiscount.ToString("#,##0.00", MoneyFormat));
            ctx.Set("doc_discount", docDiscount.ToString("#,##0.00", MoneyFormat));
            // The percentage uses up to two decimals in the current culture, so 12.5 gives "12.5%"
            // in an invariant-like culture. Zero or a negative value prints "0%".
            ctx.Set("doc_discount_pct", doc.DiscountPercent > 0 ? $"{doc.DiscountPercent:0.##}%" : "0%");
            ctx.Set("vat", vatVal.ToString("#,##0.00", MoneyFormat));
            ctx.Set("total", totalVal.ToString("#,##0.00", MoneyFormat));
            // The whole hryvnias use the space group separator, so 1234 gives "1 234".
            ctx.Set("sum_uah", sumUahLong.ToString("#,##0", MoneyFormat));
            ctx.Set("sum_kop", sumKopInt.ToString("D2"));

            // This is the number of item rows, not the sum of their quantities.
            int itemCount = doc.Items?.Count ?? 0;
            ctx.Set("items_count", itemCount.ToString());

            // Сума прописом
            string totalWords = AmountToUkrainianWords.Convert(totalVal);
            string subtotalWords = AmountToUkrainianWords.Convert(subtotalVal);
            // The VAT-in-words key holds "без ПДВ" when the document has no VAT, instead of a
            // spelled-out zero.
            string vatWords = doc.HasVat ? AmountToUkrainianWords.Convert(vatVal) : "без ПДВ";

            ctx.Set("total_words", totalWords);
            ctx.Set("subtotal_words", subtotalWords);
            ctx.Set("vat_words", vatWords);

            return ctx;
        }

        /// <summary> Очищує суфікси організаційно-правових форм лат. У чистих ПІБ. </summary>
        private static string CleanPersonFullName(Person? person, string? fallbackName)
        {
            // The three parts are joined with single spaces and only the ends are trimmed, so a
            // missing first name leaves a double space between the last name and the patronymic.
            if (person != null && !string.IsNullOrWhiteSpace(person.LastName))
                return $"{person.LastName} {person.FirstName} {person.Patronymic}".Trim();

            // The fallback removes each form of the FOP designation wherever it appears, ignoring
            // case, and deletes every double quote. "ФОП Aaa Bbb Ccc" becomes "Aaa Bbb Ccc".
            return (fallbackName ?? "")
                .Replace("ФОП", "", StringComparison.OrdinalIgnoreCase)
                .Replace("ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("Фізична особа - підприємець", "", StringComparison.OrdinalIgnoreCase)
                .Replace("\"", "")
                .Trim();
        }

        /// <summary> Генерує короткий формат підпису (Прізвище І.П.). </summary>
        private static string CleanPersonShortName(Person? person, string cleanFullName)
        {
            // With a Person that has a LastName, initials come from GetInitials, giving "Aaa B.
            // C." with a space between the initials.
            if (person != null && !string.IsNullOrWhiteSpace(person.LastName))
                return $"{person.LastName} {GetInitials(person.FirstName, person.Patronymic)}".Trim();

            // The fallback splits the cleaned name on spaces. Three words give "Aaa B.C." with no
            // space between the initials, two words give "Aaa B.", and any other word count is
            // returned unchanged.
            var parts = cleanFullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3) return $"{parts[0]} {parts[1][0]}.{parts[2][0]}.";
            if (parts.Length == 2) return $"{parts[0]} {parts[1][0]}.";
            return cleanFullName;
        }

        private static string BuildFullOfficialCounterpartyName(Counterparty counterparty)
        {
            // FOP counterparties get the full designation followed by the upper-cased name. Every
            // other type returns Name as stored, or empty when it is null.
            if (counterparty.Type == Domain.Enums.CounterpartyType.Fop)
            {
                var p = counterparty.Person;
                // A non-null Person is used even when its LastName is blank, unlike
                // CleanPersonFullName, which falls back to the name in that case.
                var fName = p != null
                    ? $"{p.LastName} {p.FirstName} {p.Patronymic}".Trim()
                    : CleanPersonFullName(null, counterparty.Name);

                return $"ФІЗИЧНА ОСОБА-ПІДПРИЄМЕЦЬ {fName.ToUpper()}".Trim();
            }
            return counterparty.Name ?? string.Empty;
        }

        /// <summary>
        /// Produces up to three lines joined with "\n": account and codes, then address, then tax
        /// status. Every line but the last ends in exactly one comma. A non-FOP VAT payer with an
        /// account gives "п/р X у банку Y, код за ЄДРПОУ T, ІПН T," and then the address and status
        /// lines.
        /// </summary>
        public static string BuildSupplierDetailsText(Company company, BankAccount? account, string taxId, string address)
        {
            var parts = new List<string>();
            var bankEdrpou = new List<string>();

            if (account != null && !string.IsNullOrWhiteSpace(account.Iban))
            {
                string bn = !string.IsNullOrWhiteSpace(account.BankName) ? " у банку " + account.BankName.Trim() : "";
                bankEdrpou.Add($"п/р {account.Iban.Trim()}{bn}");
            }

            // An FOP's tax id is labelled as a ДРФО code. Other company types get an ЄДРПОУ label
            // and, when they pay VAT, the same value repeated as ІПН.
            if (!string.IsNullOrWhiteSpace(taxId))
            {
                if (company.CompanyType == Domain.Enums.CompanyType.Fop)
                {
                    bankEdrpou.Add("код за ДРФО " + taxId.Trim());
                }
                else
                {
                    bankEdrpou.Add("код за ЄДРПОУ " + taxId.Trim());
                    if (company.HasVat)
                    {
                        bankEdrpou.Add("ІПН " + taxId.Trim());
                    }
                }
            }

            if (bankEdrpou.Any())
            {
                parts.Add(string.Join(", ", bankEdrpou));
            }

            if (!string.IsNullOrWhiteSpace(address))
            {
                parts.Add(address.Trim());
            }

            string taxStatus;
            // The first matching branch wins: the 3% single-tax group regardless of HasVat, then
            // any VAT payer, then the general system without VAT, then the single tax without VAT.
            if (company.TaxSystem == Domain.Enums.TaxSystemType.SingleTaxGroup3_3Pct)
            {
                taxStatus = "Платник єдиного податку за ставкою 3% та платник ПДВ";
            }
            else if (company.HasVat)
            {
                taxStatus = company.CompanyType == Domain.Enums.CompanyType.Fop
                    ? "Платник податків на загальній системі оподаткування, платник ПДВ"
                    : "Платник податку на прибуток на загальних підставах, платник ПДВ";
            }
            else if (company.TaxSystem == Domain.Enums.TaxSystemType.General)
            {
                taxStatus = company.CompanyType == Domain.Enums.CompanyType.Fop
                    ? "Платник податків на загальній системі оподаткування (не є платником ПДВ)"
                    : "Платник податку на прибуток на загальних підставах (не є платником ПДВ)";
            }
            else
            {
                taxStatus = "Платник єдиного податку (не є платником ПДВ)";
            }

            if (!string.IsNullOrWhiteSpace(taxStatus))
            {
                parts.Add(taxStatus);
            }

            if (!parts.Any()) return string.Empty;

            // Trailing commas and spaces are trimmed before exactly one comma is added. This keeps
            // a value that already ends in a comma from doubling it, and the last line is left
            // without one.
            for (int i = 0; i < parts.Count - 1; i++)
            {
                parts[i] = parts[i].TrimEnd(',', ' ') + ",";
            }
            parts[^1] = parts[^1].TrimEnd(',', ' ');

            return string.Join("\n", parts);
        }

        /// <summary>
        /// Same layout as the supplier block. Legal entities label the tax id as ЄДРПОУ and all
        /// other types as ДРФО, and an optional phone is added on the first line. The result is
        /// empty when there is no tax id, phone or address.
        /// </summary>
        public static string BuildCustomerDetailsText(Counterparty counterparty, string taxId, string address)
        {
            var parts = new List<string>();
            var contactItems = new List<string>();

            if (!string.IsNullOrWhiteSpace(taxId))
            {
                string idPrefix = counterparty.Type == Domain.Enums.CounterpartyType.LegalEntity ? "код за ЄДРПОУ" : "код за ДРФО";
                contactItems.Add($"{idPrefix} {taxId.Trim()}");
            }

            if (!string.IsNullOrWhiteSpace(counterparty.DisplayPhone))
            {
                contactItems.Add("тел.: " + counterparty.DisplayPhone.Trim());
            }

            if (contactItems.Any())
            {
                parts.Add(string.Join(", ", contactItems));
            }

            if (!string.IsNullOrWhiteSpace(address))
            {
                parts.Add(address.Trim());
            }

            if (!parts.Any()) return string.Empty;

            for (int i = 0; i < parts.Count - 1; i++)
            {
                parts[i] = parts[i].TrimEnd(',', ' ') + ",";
            }
            parts[^1] = parts[^1].TrimEnd(',', ' ');

            return string.Join("\n", parts);
        }

        /// <summary>
        /// Створює контекст із компанії та параметрів документа.
        /// </summary>
        public static DocTemplateContext Create(
            Company? company,
            DateTime? docDate = null,
            DateTime? periodStart = null,
            DateTime? periodEnd = null,
            decimal? amount = null,
            string? docNumber = null)
        {
            // Unlike CreateForPrimaryDocument, this reads no snapshots, and every company access
            // tolerates a null company by yielding empty text.
            var ctx = new DocTemplateContext();

            var person = company?.Person;
            var rawFullName = company?.FullName ?? company?.Name;
            var cleanFullName = CleanPersonFullName(person, rawFullName);
            var cleanShortName = CleanPersonShortName(company?.Person, cleanFullName);

            var fullOfficialName = company?.FullLegalName ?? "";

            // --- Підприємство ---
            ctx.Set("comp", fullOfficialName);
            ctx.Set("comp_name", fullOfficialName);
            ctx.Set("comp_full", fullOfficialName);
            ctx.Set("comp_type", company?.CompanyType.ToDisplayName() ?? "");
            ctx.Set("comp_tax_id", company?.TaxId ?? "");
            ctx.Set("comp_address", company?.DisplayAddress ?? "");
            ctx.Set("comp_phone", company?.DisplayPhone ?? "");
            ctx.Set("comp_email", company?.DisplayEmail ?? "");
            ctx.Set("dir_name", cleanFullName);
            ctx.Set("dir_short", cleanShortName);
            ctx.Set("dir_pos", !string.IsNullOrWhiteSpace(company?.DirectorPosition) ? company.DirectorPosition :
                               (company?.CompanyType == Domain.Enums.CompanyType.Fop ? "ФОП" : "Директор"));
            // An empty value makes the accountant_name token disappear from the output rather than
            // stay visible as {{accountant_name}}.
            ctx.Set("accountant_name", "");

            // --- Дата документа ---
            if (!string.IsNullOrWhiteSpace(docNumber))
                ctx.Set("doc_num", docNumber);

            // Without a date, the local current date is used.
            var d = docDate ?? DateTime.Today;
            ctx.Set("doc_date", FormatDateUkrainian(d));
            ctx.Set("doc_date_digits", d.ToString("dd.MM.yyyy"));
            ctx.Set("d", d.ToString("dd"));
            ctx.Set("m_num", d.Month.ToString("D2"));
            ctx.Set("m_name", GetUkrainianMonthName(d.Month));
            ctx.Set("m_gen", GetUkrainianMonthGenitive(d.Month));
            ctx.Set("y", d.Year.ToString());
            ctx.Set("y2", (d.Year % 100).ToString("D2"));

            // --- Період (для актів) ---
            if (periodStart.HasValue)
            {
                // Period keys are written only when that bound is given, so an unset bound leaves
                // its tokens unreplaced in the text.
                var ps = periodStart.Value;
                ctx.Set("p_from", ps.ToString("dd.MM.yyyy"));
                ctx.Set("p_d_from", ps.ToString("dd"));
                ctx.Set("p_m_from", GetUkrainianMonthGenitive(ps.Month));
                ctx.Set("p_y_from", ps.Year.ToString());
                ctx.Set("p_y2_from", (ps.Year % 100).ToString("D2"));
            }
            if (periodEnd.HasValue)
            {
                var pe = periodEnd.Value;
                ctx.Set("p_to", pe.ToString("dd.MM.yyyy"));
                ctx.Set("p_d_to", pe.ToString("dd"));
                ctx.Set("p_m_to", GetUkrainianMonthGenitive(pe.Month));
                ctx.Set("p_y_to", pe.Year.ToString());
                ctx.Set("p_y2_to", (pe.Year % 100).ToString("D2"));
            }

            // --- Суми ---
            if (amount.HasValue)
            {
                // sum_digits has no group separator while sum_uah has one, so 1500.5 gives "1500
                // грн 50 коп." and "1 500" respectively.
                var a = Math.Round(amount.Value, 2, MidpointRounding.AwayFromZero);
                long uah = (long)Math.Truncate(Math.Abs(a));
                int kop = (int)Math.Round((Math.Abs(a) - uah) * 100, MidpointRounding.AwayFromZero);

                ctx.Set("total_words", AmountToUkrainianWords.Convert(a));
                ctx.Set("sum_digits", $"{uah} грн {kop:D2} коп.");
                ctx.Set("sum_uah", uah.ToString("#,##0", MoneyFormat));
                ctx.Set("sum_kop", kop.ToString("D2"));
                ctx.Set("total", a.ToString("#,##0.00", MoneyFormat));
            }

            return ctx;
        }

        // =============================================
        // 🔹 API для ручного заповнення
        // =============================================
        public DocTemplateContext Set(string key, string value)
        {
            // The key is trimmed and a null value is stored as empty. Because of the
            // case-insensitive map, Set returns this so calls can be chained.
            Variables[key.Trim()] = value ?? string.Empty;
            return this;
        }

        public string ReplaceInText(string text)
        {
            // Null or empty text is returned as is.
            if (string.IsNullOrEmpty(text)) return text;
            // Each variable is replaced in turn, ignoring case, over the already changed text, so
            // a value containing another {{key}} token can be substituted again if that key is
            // visited later. Tokens with no entry stay in the text.
            foreach (var (key, value) in Variables)
                text = text.Replace("{{" + key + "}}", value, StringComparison.OrdinalIgnoreCase);
            return text;
        }

        // =============================================
        // 🔹 Helpers
        // =============================================
        public static string ExtractCity(string address)
        {
            // The address is split on commas, semicolons and line breaks. The first pass returns
            // the first part that starts with a settlement marker, ignoring case, so "Street 1, м.
            // Town" gives "м. Town". The second pass accepts "м.", "смт" or "с." anywhere in a
            // part, matching case, so "01001 м. Town" is returned whole. Otherwise the result is
            // empty.
            if (string.IsNullOrWhiteSpace(address)) return string.Empty;
            var parts = address.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.StartsWith("м.", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("смт", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("с.", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("місто", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("селище", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("село", StringComparison.OrdinalIgnoreCase))
                    return t;
            }
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Contains("м.") || t.Contains("смт") || t.Contains("с."))
                    return t;
            }
            return string.Empty;
        }

        public static string FormatDateUkrainian(DateTime date)
        {
            var months = new[] {
                "січня", "лютого", "березня", "квітня", "травня", "червня",
                "липня", "серпня", "вересня", "жовтня", "листопада", "грудня"
            };
            // The day is not zero-padded and the month is genitive, giving text like "5 березня
            // YYYY р.".
            return $"{date.Day} {months[date.Month - 1]} {date.Year} р.";
        }

        private static string GetInitials(string? first, string? patronymic)
        {
            // Each initial is the first character after trimming. With both present the result is
            // "B. C.", and when one is missing only the other remains.
            var i1 = !string.IsNullOrWhiteSpace(first) ? $"{first.Trim()[0]}." : "";
            var i2 = !string.IsNullOrWhiteSpace(patronymic) ? $"{patronymic.Trim()[0]}." : "";
            return (i1 + " " + i2).Trim();
        }

        /// <summary>
        /// Nominative, capitalised month names. A month outside 1 to 12 yields an empty string.
        /// </summary>
        public static string GetUkrainianMonthName(int month) => month switch
        {
            1 => "Січень", 2 => "Лютий", 3 => "Березень", 4 => "Квітень",
            5 => "Травень", 6 => "Червень", 7 => "Липень", 8 => "Серпень",
            9 => "Вересень", 10 => "Жовтень", 11 => "Листопад", 12 => "Грудень",
            _ => ""
        };

        /// <summary>
        /// Lower-case genitive forms matching the array in FormatDateUkrainian. Out-of-range months
        /// give an empty string.
        /// </summary>
        public static string GetUkrainianMonthGenitive(int month) => month switch
        {
            1 => "січня", 2 => "лютого", 3 => "березня", 4 => "квітня",
            5 => "травня", 6 => "червня", 7 => "липня", 8 => "серпня",
            9 => "вересня", 10 => "жовтня", 11 => "листопада", 12 => "грудня",
            _ => ""
        };
    }
}

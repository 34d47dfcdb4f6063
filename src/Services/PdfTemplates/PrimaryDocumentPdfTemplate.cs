/*
 * Renders a primary document as an invoice-style A4 PDF with QuestPDF, writes it to the temp
 * folder and opens it in the system's default viewer. Print is the only public entry point. It
 * first resolves the supplier, buyer and bank account with fallbacks, then lays the page out as
 * one column of blocks in a fixed order: notice, payment sample, title, parties, item table,
 * totals, amount in words and signature line. Totals are read from the document as stored and are
 * not recomputed here, and FormatDateUkrainian supplies the date in the title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElbeDor.Domain;
using ElbeDor.Services.Helpers; 
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ElbeDor.Services.PdfTemplates
{
    public static class PrimaryDocumentPdfTemplate
    {
        /// <summary>
        /// Sets QuestPDF's process-wide licence setting on every call, builds the whole layout in
        /// memory, and only then writes the file and launches the viewer, so a layout exception
        /// leaves no file behind.
        /// </summary>
        public static void Print(PrimaryDocument doc)
        {
            // 1. Налаштування ліцензії
            QuestPDF.Settings.License = LicenseType.Community;

            // 2. Підготовка реквізитів
            var company = doc.Company ?? new Company { Name = "—" };
            // The buyer may be null; every later use reads it through ?. or after a
            // null-or-whitespace check.
            var counterparty = doc.Counterparty;
            // Prefers the account flagged IsPrimary, else the first one listed; with no accounts
            // or a null list, bankName and iban below fall back to "—".
            var firstCompanyAccount = company.BankAccounts?.FirstOrDefault(a => a.IsPrimary) 
                                     ?? company.BankAccounts?.FirstOrDefault();

            var bankName = firstCompanyAccount?.BankName ?? "—";
            var iban = firstCompanyAccount?.Iban ?? "—";

            // --- ГЕНЕРАЦІЯ PDF-ДОКУМЕНТА ---
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // 1.5 cm margins on every side leave about 510 pt of usable width on an A4
                    // page, which is 595 pt wide; the fixed column widths below are sized against
                    // that.
                    page.Size(PageSizes.A4);
                    page.MarginLeft(1.5f, Unit.Centimetre);
                    page.MarginRight(1.5f, Unit.Centimetre);
                    page.MarginTop(1.5f, Unit.Centimetre);
                    page.MarginBottom(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    
                    // Base style for all text; individual cells override only the size or weight.
                    page.DefaultTextStyle(x => x.FontFamily("Times New Roman").FontSize(9.5f).FontColor(Colors.Black));

                    page.Content().Column(col =>
                    {
                        // 1. Блок попередження
                        col.Item().AlignCenter().Text("Увага! Оплата цього рахунку означає погодження з умовами поставки товарів. Повідомлення про оплату є обов'язковим, в іншому випадку не гарантується наявність товарів на складі. Товар відпускається за фактом надходження коштів на п/р Постачальника, самовивозом, за наявності довіреності та паспорта.")
                            .FontSize(7.5f).Italic();

                        // 2. Банківський бланк-зразок
                        col.Item().PaddingTop(8f).Column(box =>
                        {
                            box.Item().AlignCenter().Text("Зразок заповнення платіжного доручення").Bold().FontSize(9.5f);
                            
                            box.Item().PaddingTop(3f).Border(1f).Table(t =>
                            {
                                // Four columns: two fixed label columns of 85 and 95 pt, plus two
                                // value columns of equal weight that share the rest, about 165 pt
                                // each.
                                t.ColumnsDefinition(cd => { cd.ConstantColumn(85); cd.RelativeColumn(2); cd.ConstantColumn(95); cd.RelativeColumn(2); });

                                t.Cell().Border(0.5f).Padding(3).Text("Отримувач").FontSize(8.5f);
                                // Spans the remaining three columns so the name fills the whole
                                // first row.
                                t.Cell().ColumnSpan(3).Border(0.5f).Padding(3).Text(company.Name).Bold().FontSize(8.5f);

                                t.Cell().Border(0.5f).Padding(3).Text("Код").FontSize(8.5f);
                                t.Cell().Border(0.5f).Padding(3).Text(company.TaxId).Bold().FontSize(8.5f);
                                // The two empty cells complete the four-cell row; cells fill the
                                // grid left to right, so without them "Банк отримувача" would land
                                // in column 3.
                                t.Cell().Border(0.5f).Padding(3).Text("").FontSize(8.5f);
                                t.Cell().Border(0.5f).Padding(3).Text("").FontSize(8.5f);

                                t.Cell().Border(0.5f).Padding(3).Text("Банк отримувача").FontSize(8.5f);
                                t.Cell().Border(0.5f).Padding(3).Text(bankName).FontSize(8.5f);
                                t.Cell().Border(0.5f).Padding(3).Text("КРЕДИТ рах. №").FontSize(8.5f);
                                t.Cell().Border(0.5f).Padding(3).Text(iban).Bold().FontSize(8.5f);
                            });
                        });

                        // 3. Заголовок документа
                        var docTitle = $"{doc.DocType} № {doc.DocNumber} від {FormatDateUkrainian(doc.DocDate)}";
                        col.Item().PaddingTop(12f).Column(c =>
                        {
                            c.Item().Text(docTitle).Bold().FontSize(13f);
                            c.Item().PaddingTop(2f).LineHorizontal(1.5f);
                        });

                        // 4. Реквізити сторін та договір
                        col.Item().PaddingTop(8f).Table(table =>
                        {
                            // The label column is fixed at 85 pt and the relative column takes the
                            // rest, so long requisites wrap inside the right cell.
                            table.ColumnsDefinition(cd => { cd.ConstantColumn(85); cd.RelativeColumn(); });

                            table.Cell().PaddingVertical(2).Text("Постачальник:").Bold().FontSize(9f);
                            table.Cell().PaddingVertical(2).Text(txt => {
                                // Sets the size once for every span in this cell; "\n" in a span
                                // starts a new line within the same cell.
                                txt.DefaultTextStyle(x => x.FontSize(8.5f));
                                txt.Span(company.Name ?? "").Bold();
                                txt.Span($"\nп/р {iban} у банку {bankName}");
                                if (!string.IsNullOrWhiteSpace(company.Address)) txt.Span(", " + company.Address);
                                txt.Span($", код за ДРФО/ІПН {company.TaxId}");
                                // Uses the company's VAT flag, which is separate from doc.HasVat
                                // used in the totals, so the two are printed independently.
                                if (company.HasVat) txt.Span(", Платник ПДВ на загальних підставах");
                                else txt.Span(", Платник єдиного податку");
                            });

                            table.Cell().PaddingVertical(2).Text("Покупець:").Bold().FontSize(9f);
                            table.Cell().PaddingVertical(2).Text(txt => {
                                txt.DefaultTextStyle(x => x.FontSize(8.5f));
                                txt.Span(counterparty?.Name ?? "—").Bold();
                                // A non-blank result here implies counterparty is non-null, so the
                                // plain member access inside is reached only when it is.
                                if (!string.IsNullOrWhiteSpace(counterparty?.Phone)) txt.Span($"\nТел.: {counterparty.Phone}");
                                if (!string.IsNullOrWhiteSpace(counterparty?.TaxId)) txt.Span($"\nКод ЄДРПОУ/ІПН: {counterparty.TaxId}");
                                if (!string.IsNullOrWhiteSpace(counterparty?.Address)) txt.Span($"\nАдреса: {counterparty.Address}");
                            });

                            table.Cell().PaddingVertical(2).Text("Договір:").Bold().FontSize(9f);
                            // Notes doubles as the contract line, with "Основний договір" used
                            // when it is blank.
                            table.Cell().PaddingVertical(2).Text(!string.IsNullOrWhiteSpace(doc.Notes) ? doc.Notes : "Основний договір").FontSize(8.5f);
                        });

                        // 5. Таблиця товарів
                        col.Item().PaddingTop(10f).Table(table =>
                        {
                            // Fixed columns total 25+50+35+70+80 = 260 pt, so the single relative
                            // column gets the remaining ~250 pt; its weight of 5 has no effect
                            // while it is the only relative one.
                            table.ColumnsDefinition(cd => {
                                cd.ConstantColumn(25);   // №
                                cd.RelativeColumn(5);    // Найменування товару
                                cd.ConstantColumn(50);   // Кількість
                                cd.ConstantColumn(35);   // Од.
                                cd.ConstantColumn(70);   // Ціна без ПДВ
                                cd.ConstantColumn(80);   // Сума без ПДВ
                            });

                            // A table header is repeated by QuestPDF at the top of each page when
                            // the table breaks across pages.
                            table.Header(h => {
                                h.Cell().Border(1).Padding(3).AlignCenter().Text("№").Bold().FontSize(8.5f);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text("Товари (роботи, послуги)").Bold().FontSize(8.5f);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text("Кіл-сть").Bold().FontSize(8.5f);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text("Од.").Bold().FontSize(8.5f);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text("Ціна без ПДВ").Bold().FontSize(8.5f);
                                h.Cell().Border(1).Padding(3).AlignCenter().Text("Сума без ПДВ").Bold().FontSize(8.5f);
                            });

                            // One-based row numbers, independent of any numbering stored on the
                            // items.
                            int index = 1;
                            foreach (var item in doc.Items)
                            {
                                table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(index.ToString()).FontSize(8.5f);
                                table.Cell().Border(0.5f).Padding(3).Text(item.Name).FontSize(8.5f);
                                // G29 prints no trailing zeros, so a quantity of 2.500 shows as
                                // 2.5 and 3 as 3.
                                table.Cell().Border(0.5f).Padding(3).AlignRight().Text(item.Quantity.ToString("G29")).FontSize(8.5f);
                                // Items with no unit print as pieces ("шт").
                                table.Cell().Border(0.5f).Padding(3).AlignCenter().Text(item.Unit ?? "шт").FontSize(8.5f);
                                // N2 rounds to two decimals and adds group separators in the
                                // current culture's format, so the same value can print
                                // differently on machines with other regional settings.
                                table.Cell().Border(0.5f).Padding(3).AlignRight().Text(item.Price.ToString("N2")).FontSize(8.5f);
                                table.Cell().Border(0.5f).Padding(3).AlignRight().Text(item.LineTotal.ToString("N2")).FontSize(8.5f);
                                index++;
                            }
                        });

                        // 6. Підсумки
                        col.Item().PaddingTop(4f).AlignRight().Column(tot => {
                            tot.Item().Row(r => {
                                r.AutoItem().Text("Всього: ").Bold().FontSize(9f);
                                // A fixed 100 pt value cell keeps the figures of all total rows
                                // right-aligned in one column.
                                r.ConstantItem(100).AlignRight().Text($"{doc.SubTotal:N2}").Bold().FontSize(9f);
                            });
                            // The VAT row appears only for VAT documents; the grand-total row
                            // below is printed either way.
                            if (doc.HasVat)
                            {
                                tot.Item().Row(r => {
                                    r.AutoItem().Text("Сума ПДВ: ").Bold().FontSize(9f);
                                    r.ConstantItem(100).AlignRight().Text($"{doc.VatAmount:N2}").Bold().FontSize(9f);
                                });
                            }
                            tot.Item().Row(r => {
                                r.AutoItem().Text("Всього із ПДВ: ").Bold().FontSize(10f);
                                r.ConstantItem(100).AlignRight().Text($"{doc.TotalAmount:N2}").Bold().FontSize(10f);
                            });
                        });

                        // 7. Підсумкові написи
                        col.Item().PaddingTop(8f).Column(s => {
                            // The count is the number of item lines, not the sum of their
                            // quantities.
                            s.Item().Text($"Всього найменувань {doc.Items.Count}, на суму {doc.TotalAmount:N2} UAH.").FontSize(8.5f);
                            
                            // Сума прописом
                            string toWordsNoValue = AmountToUkrainianWords.Convert(doc.TotalAmount);
                            // Amount in words for the grand total, from the shared helper.
                            s.Item().PaddingTop(2f).Text(toWordsNoValue).Bold().FontSize(9.5f); 

                            if (doc.HasVat)
                            {
                                string toWordsVat = AmountToUkrainianWords.Convert(doc.VatAmount);
                                // Lower-cased so the words read naturally after "У т.ч. ПДВ:".
                                s.Item().PaddingTop(1f).Text($"У т.ч. ПДВ: {toWordsVat.ToLower()}").FontSize(8.5f);
                            }
                            else 
                                s.Item().PaddingTop(1f).Text("Без ПДВ").FontSize(8.5f);

                            s.Item().PaddingTop(8f).LineHorizontal(1.5f);
                        });

                        // 8. Блок розпису підприємства-постачальника
                        col.Item().PaddingTop(20f).Row(r => {
                            r.AutoItem().Text("Виписав(ла): ").Bold().FontSize(9f);
                            // An empty text with only a bottom border draws a 220 pt blank line to
                            // sign on.
                            r.ConstantItem(220).BorderBottom(0.8f).Text(""); 
                        });
                    });
                });
            });
              
            // --- РЕНДЕР ---
            string safeDocNumber = FileNameHelper.ToSafeFileName(doc.DocNumber);
            // The stamp is 14 digits down to the second, in local time.
            string tempPath = Path.Combine(Path.GetTempPath(), $"Invoice_{safeDocNumber}_{DateTime.Now:yyyyMMddHHmmss}.pdf");
            // The file name carries a timestamp to the second, so printing the same number twice
            // gives separate files unless both happen within the same second; characters of
            // DocNumber invalid in file names are dropped (FileNameHelper).
            document.GeneratePdf(tempPath);
            
            // UseShellExecute lets the OS open the PDF with its associated application; without it
            // the path would be started as an executable. The call does not wait for the viewer,
            // and the temp file is left in place.
            var startInfo = new ProcessStartInfo(tempPath) { UseShellExecute = true };
            new Process { StartInfo = startInfo }.Start();
        }

        private static string FormatDateUkrainian(DateTime date)
        {
            var months = new[] { "січня", "лютого", "березня", "квітня", "травня", "червня", "липня", "серпня", "вересня", "жовтня", "листопада", "грудня" };
            // Month 1–12 maps to index 0–11 of the genitive month names, so day 5 of month 3 gives
            // "5 березня" followed by the year and "р.".
            return $"{date.Day} {months[date.Month - 1]} {date.Year} р.";
        }
    }
}

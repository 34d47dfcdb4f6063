/*
 * Covers PrimaryDocumentService and the export services for sales documents: a waybill made from
 * an invoice on the register page, the discount and VAT arithmetic, yearly numbering, and the
 * Excel and PDF forms. A shared helper signs up and creates a company and a buyer, and NewDocument
 * builds the same two-line document for each test, so every expected total comes from one set of
 * figures. Numbers take the form MR-, a type code and four digits, with a separate counter per
 * type.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Export;
using ElbeDor.Services.PdfTemplates;
using UglyToad.PdfPig;

namespace ElbeDor.Tests;

[Collection("App")]
public class DocumentTests(AppFixture app)
{
    /// <summary>
    /// Returns the company and the saved buyer so the caller can hand their ids to NewDocument.
    /// </summary>
    private async Task<(Company Company, Counterparty Buyer)> CompanyWithBuyerAsync()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var buyer = new Counterparty { Type = CounterpartyType.LegalEntity, Name = "ТОВ \"Полісся Софт\"", TaxId = "40075815" };
        await app.Get<CounterpartyService>().SaveAsync(buyer);
        return (company, buyer);
    }

    /// <summary>
    /// The first line is 2 × 1000 less 10%, giving 1800, and the second is 3 × 150.50 = 451.50 with
    /// no line discount. The 5% document discount applies on top, and VAT only when vat is true.
    /// </summary>
    private static PrimaryDocument NewDocument(int companyId, int buyerId, string type, bool vat = false) => new()
    {
        CompanyId = companyId, CounterpartyId = buyerId, DocType = type, DocDate = DateTime.Today, HasVat = vat, DiscountPercent = 5,
        Items = { new() { Name = "Розробка сайту", Unit = "послуга", Quantity = 2, Price = 1000, DiscountPercent = 10 }, new() { Name = "Хостинг", Quantity = 3, Price = 150.50m } },
    };

    [Fact]
    public async Task Waybill_is_made_from_an_invoice_in_the_register_and_the_invoice_is_trashed_and_deleted()
    {
        var (company, buyer) = await CompanyWithBuyerAsync();
        var docs = app.Get<PrimaryDocumentService>();
        var invoice = NewDocument(company.Id, buyer.Id, PrimaryDocumentTypes.Invoice);
        await docs.SaveAsync(invoice);
        Assert.Equal("MR-РХ-0001", invoice.DocNumber);

        await using var ctx = app.Render();
        var cut = ctx.Render<DocumentsPage>();
        cut.WaitForAssertion(() => cut.Find("button[title='Створити на підставі рахунку']").Click());
        cut.WaitForAssertion(() => cut.FindAll("button.autocomplete-item").First(b => b.TextContent.Contains("Видаткова накладна")).Click());
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Зберегти документ")).Click());
        cut.WaitForAssertion(() => Assert.Contains("MR-ВН-0001", cut.Find("table").TextContent), TimeSpan.FromSeconds(10));

        var waybill = (await docs.GetDocumentsAsync(company.Id, PrimaryDocumentTypes.Waybill)).Single();
        // The waybill points back to the invoice, takes its buyer and both lines, and names the
        // invoice as its basis. It totals 2251.50 − 112.58 = 2138.92, because the invoice has no
        // VAT.
        Assert.Equal((invoice.Id, buyer.Id, "Рахунок-фактура № MR-РХ-0001", 2138.92m, 2),
            (waybill.ParentDocumentId, waybill.CounterpartyId, waybill.ContractNumber, waybill.TotalAmount, waybill.Items.Count));

        // The confirmation closes once the document is in the trash, and again once it is deleted for good.
        void Confirm(string title, string button)
        {
            // The waybill's row also carries the invoice number through its basis, so rows
            // containing MR-ВН are skipped to reach the invoice's own row.
            cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("MR-РХ-0001") && !r.TextContent.Contains("MR-ВН")).QuerySelector($"button[title='{title}']")!.Click());
            cut.WaitForAssertion(() => cut.FindAll(".app-modal-footer button").First(b => b.TextContent.Contains(button)).Click());
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("div.app-modal-backdrop")));
        }
        Confirm("Перемістити в корзину", "Перемістити в корзину");
        // After trashing, the counts are (1, 1): the waybill is still live and the invoice is in
        // the trash. Deleting for good then leaves (1, 0).
        Assert.Equal((1, 1), await docs.GetCountsAsync(company.Id));
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Корзина")).Click());
        cut.WaitForAssertion(() => Assert.Contains("MR-РХ-0001", cut.Find("table").TextContent));
        Confirm("Видалити остаточно", "Так, стерти назавжди");
        Assert.Equal((1, 0), await docs.GetCountsAsync(company.Id));
        // Deleting the parent keeps the waybill and only clears its link to the parent.
        Assert.Null((await docs.GetByIdAsync(waybill.Id))!.ParentDocumentId);
    }

    [Fact]
    public void Totals_take_line_then_document_discounts_before_VAT_and_clamp_fixed_amounts()
    {
        var docs = app.Get<PrimaryDocumentService>();
        var withVat = NewDocument(0, 0, PrimaryDocumentTypes.Act, vat: true);
        docs.CalculateTotals(withVat);
        Assert.Equal((200m, 1800m), (withVat.Items[0].DiscountAmount, withVat.Items[0].LineTotal));
        // The subtotal is 1800 + 451.50 = 2251.50, and 5% of it is 112.575, rounded to 112.58. VAT
        // of 20% on 2138.92 is 427.784, rounded to 427.78, so the total is 2138.92 + 427.78 =
        // 2566.70.
        Assert.Equal((2251.50m, 112.58m, 427.78m, 2566.70m), (withVat.SubTotal, withVat.DiscountAmount, withVat.VatAmount, withVat.TotalAmount));

        var fixedAmounts = new PrimaryDocument
        {
            DiscountType = DiscountType.FixedAmount, DiscountAmount = 500,
            Items = { new() { Quantity = 1, Price = 100, DiscountType = DiscountType.FixedAmount, DiscountAmount = 150 },
                      new() { Quantity = 3, Price = 33.33m, DiscountType = DiscountType.FixedAmount, DiscountAmount = 10 } },
        };
        // Fixed discounts are clamped to what they reduce. The first line's 150 off a 100 line
        // becomes 100, which is 100% and a zero line total. The second line's 10 off 3 × 33.33 =
        // 99.99 stays 10, shown as 10% after rounding, leaving 89.99. The document's 500 is then
        // cut to 89.99, which is 100%, and the total is 0.
        docs.CalculateTotals(fixedAmounts);
        Assert.Equal((100m, 100m, 0m), (fixedAmounts.Items[0].DiscountAmount, fixedAmounts.Items[0].DiscountPercent, fixedAmounts.Items[0].LineTotal));
        Assert.Equal((10m, 89.99m), (fixedAmounts.Items[1].DiscountPercent, fixedAmounts.Items[1].LineTotal));
        Assert.Equal((89.99m, 100m, 0m), (fixedAmounts.DiscountAmount, fixedAmounts.DiscountPercent, fixedAmounts.TotalAmount));
    }

    [Fact]
    public async Task Numbers_follow_the_highest_of_the_year_including_trashed_and_a_taken_number_is_refused()
    {
        var (company, buyer) = await CompanyWithBuyerAsync();
        var docs = app.Get<PrimaryDocumentService>();
        // Two acts are dated this year, 0002 and 0007, and 0030 a year earlier; 0007 is then
        // trashed.
        foreach (var (number, date) in new[] { ("MR-АКТ-0002", DateTime.Today), ("MR-АКТ-0007", DateTime.Today), ("MR-АКТ-0030", DateTime.Today.AddYears(-1)) })
        {
            var act = NewDocument(company.Id, buyer.Id, PrimaryDocumentTypes.Act);
            (act.DocNumber, act.DocDate) = (number, date);
            await docs.SaveAsync(act);
            if (number.EndsWith("7")) await docs.ArchiveAsync(act.Id);
        }
        // The next act is 0008: this year's highest number counts even when trashed, and last
        // year's 0030 is ignored. Invoices have their own counter, starting at 0001.
        Assert.Equal("MR-АКТ-0008", await docs.GenerateNextDocNumberAsync(company.Id, PrimaryDocumentTypes.Act));
        Assert.Equal("MR-РХ-0001", await docs.GenerateNextDocNumberAsync(company.Id, PrimaryDocumentTypes.Invoice));
        // A number already issued in an earlier year is skipped.
        var lastYear = NewDocument(company.Id, buyer.Id, PrimaryDocumentTypes.Act);
        (lastYear.DocNumber, lastYear.DocDate) = ("MR-АКТ-0008", DateTime.Today.AddYears(-1));
        await docs.SaveAsync(lastYear);
        Assert.Equal("MR-АКТ-0009", await docs.GenerateNextDocNumberAsync(company.Id, PrimaryDocumentTypes.Act));

        var taken = NewDocument(company.Id, buyer.Id, PrimaryDocumentTypes.Act);
        taken.DocNumber = "MR-АКТ-0007";
        // A number held only by a trashed document is still refused.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => docs.SaveAsync(taken));
        Assert.Contains("вже існує", error.Message);
    }

    [Fact]
    public async Task Printed_forms_hold_their_item_rows_and_totals_and_the_PDF_holds_the_figures()
    {
        var (company, buyer) = await CompanyWithBuyerAsync();
        var docs = app.Get<PrimaryDocumentService>();
        var act = NewDocument(company.Id, buyer.Id, PrimaryDocumentTypes.Act, vat: true);
        await docs.SaveAsync(act);
        var full = (await docs.GetByIdAsync(act.Id))!;

        // Normalises a cell for comparison. Numbers get two decimals and a dot; strings lose all
        // whitespace and have commas turned to dots. Both 1800 and "1 800,00" therefore read
        // 1800.00.
        static string Text(IXLCell c) => c.DataType == XLDataType.Number
            ? c.GetDouble().ToString("0.00", CultureInfo.InvariantCulture)
            : Regex.Replace(c.GetString(), @"\s", "").Replace(',', '.');
        // Gives the normalised cells of the first used row that has a cell starting with the
        // label. The label's own cell is normalised too, which is why names appear there without
        // spaces.
        static List<string> Row(IXLWorksheet ws, string first) =>
            ws.RowsUsed().First(r => r.CellsUsed().Any(c => c.GetFormattedString().StartsWith(first))).CellsUsed().Select(Text).ToList();
        foreach (var path in new[] { await ActExcelService.GenerateAsync(full), await WaybillExcelService.GenerateAsync(full), await InvoiceExcelService.GenerateAsync(full) })
        {
            using var book = new XLWorkbook(path);
            var ws = book.Worksheet(1);
            Assert.Contains("1800.00", Row(ws, "Розробка сайту"));
            Assert.Contains("451.50", Row(ws, "Хостинг"));
            Assert.Equal("2566.70", Row(ws, "Всього із ПДВ").Last());
            Assert.Contains(ws.CellsUsed(), c => c.GetString().Contains("Бондар А. М.")); // the director signs, not the company
        }

        var catalog = app.Get<NomenclatureService>();
        await catalog.SaveAsync(new Nomenclature { CompanyId = company.Id, Name = "Папір А4", Unit = "пач", BasePrice = 100 });
        var stock = app.Get<StockService>();
        var draft = await stock.GetInventoryDraftAsync(company.Id);
        // The first draft row counts 6 at the base price of 100, so the act's sum is 6 × 100 =
        // 600.
        draft[0].ActualQuantity = 6;
        var audit = (await docs.GetByIdAsync(await stock.SaveInventoryAuditAsync(company.Id, DateTime.Today, draft, null)))!;
        using (var book = new XLWorkbook(await InventoryActExcelService.GenerateAsync(audit)))
        {
            var ws = book.Worksheet(1);
            // The cells are the row number 1, the name with its space stripped, the unit, the
            // quantity, the price and the sum.
            Assert.Equal(new[] { "1.00", "ПапірА4", "пач", "6.00", "100.00", "600.00" }, Row(ws, "Папір А4"));
            Assert.Equal("600.00", Row(ws, "Всього за актом").Last());
        }

        // The act workbook is converted to PDF. Its text, flattened the same way as the cells,
        // must still hold the line name and the figures.
        var pdf = app.Get<IDocumentConverterService>().ConvertXlsxToPdf(await ActExcelService.GenerateAsync(full));
        using var pdfDoc = PdfDocument.Open(pdf);
        var text = Regex.Replace(string.Concat(pdfDoc.GetPages().Select(p => p.Text)), @"\s", "").Replace(',', '.');
        Assert.Contains("Розробкасайту", text);
        Assert.Contains("1800.00", text);
        Assert.Contains("2566.70", text);
    }
}

using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Tests;

[Collection("App")]
public class WarehouseTests(AppFixture app)
{
    /// <summary>
    /// Strips all whitespace, including number group separators, so "1 650,00" matches "1650,00".
    /// </summary>
    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s", "");

    private async Task<(Company Company, Counterparty Supplier, Nomenclature Paper)> StockedCompanyAsync()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var supplier = new Counterparty { Type = CounterpartyType.LegalEntity, Name = "ТОВ \"Агросвіт Плюс\"", TaxId = "38104521" };
        await app.Get<CounterpartyService>().SaveAsync(supplier);
        // BasePrice 90 is the cost used when nothing is on hand.
        var paper = new Nomenclature { CompanyId = company.Id, Name = "Папір А4", Unit = "пач", BasePrice = 90 };
        await app.Get<NomenclatureService>().SaveAsync(paper);
        return (company, supplier, paper);
    }

    private async Task<PrimaryDocument> PostAsync(Company company, Counterparty cp, string type, DateTime date, params (Nomenclature? Item, decimal Qty, decimal Price)[] lines)
    {
        var doc = new PrimaryDocument { CompanyId = company.Id, CounterpartyId = cp.Id, DocType = type, DocDate = date };
        // A line without an item becomes "Доставка". It has no NomenclatureId and moves no stock.
        doc.Items.AddRange(lines.Select(l => new PrimaryDocumentItem { NomenclatureId = l.Item?.Id, Name = l.Item?.Name ?? "Доставка", Quantity = l.Qty, Price = l.Price }));
        await app.Get<PrimaryDocumentService>().SaveAsync(doc);
        return doc;
    }

    [Fact]
    public async Task Balances_come_from_receipts_and_issues_then_an_audit_and_an_adjustment_correct_them()
    {
        var (company, supplier, paper) = await StockedCompanyAsync();
        var today = DateTime.Today;
        await PostAsync(company, supplier, PrimaryDocumentTypes.PurchaseInvoice, today.AddDays(-9), (paper, 10, 100));
        // The average cost is (10 × 100 + 10 × 120) / 20 = 110. The delivery line is not stock.
        await PostAsync(company, supplier, PrimaryDocumentTypes.PurchaseInvoice, today.AddDays(-8), (paper, 10, 120), (null, 1, 300));
        // The issue is priced at 200 but costed at 110, leaving 15 × 110 = 1 650.
        await PostAsync(company, supplier, PrimaryDocumentTypes.Waybill, today.AddDays(-7), (paper, 5, 200));

        await using var ctx = app.Render();
        var cut = ctx.Render<WarehousePage>();
        cut.WaitForAssertion(() => Assert.Contains("1650,00", Plain(cut.Find("table").TextContent)));
        Assert.Contains("110,00", Plain(cut.Find("table").TextContent));

        cut.WaitForAssertion(() => cut.Find("button[title='Провести інвентаризацію складу']").Click());
        // Counting 12 against 15 writes off 3, so 12 × 110 = 1 320.
        cut.WaitForAssertion(() => cut.Find(".app-modal-backdrop input[type=number]").Input("12"));
        cut.WaitForAssertion(() => cut.FindAll(".app-modal-backdrop button").First(b => b.TextContent.Contains("Провести інвентаризацію")).Click());
        cut.WaitForAssertion(() => Assert.Contains("1320,00", Plain(cut.Find("table").TextContent)), TimeSpan.FromSeconds(10));

        var stock = app.Get<StockService>();
        // Writing off 2 leaves 10 × 110 = 1 100.
        await stock.CreateManualAdjustmentAsync(company.Id, paper.Id, 2, 110, StockMovementType.WriteOff, today.AddDays(-5), "Брак");
        var balance = Assert.Single(await stock.GetStockBalancesAsync(company.Id));
        Assert.Equal((10m, 1100m), (balance.CurrentQuantity, balance.TotalCost));

        cut.WaitForAssertion(() => cut.Find("button[title^='Історія руху товару']").Click());
        cut.WaitForAssertion(() => Assert.Contains("Брак", cut.Find(".app-modal-backdrop").TextContent));
        var history = await stock.GetStockHistoryAsync(company.Id, paper.Id);
        // History comes newest first. Reversed, it is in posting order.
        Assert.Equal(new[] { (StockMovementType.GoodsReceipt, 10m, 100m), (StockMovementType.GoodsReceipt, 10m, 120m), (StockMovementType.GoodsIssue, -5m, 110m),
                             (StockMovementType.WriteOff, -2m, 110m), (StockMovementType.WriteOff, -3m, 110m) },
            history.AsEnumerable().Reverse().Select(m => (m.MovementType, m.Quantity, m.UnitCost)));
        var audit = (await app.Get<PrimaryDocumentService>().GetDocumentsAsync(company.Id, PrimaryDocumentTypes.Inventory)).Single();
        // The audit is saved as a posted inventory document holding the counted quantity.
        Assert.Equal(("MR-ІНВ-0001", PrimaryDocStatus.Posted, 12m), (audit.DocNumber, audit.Status, audit.Items.Single().Quantity));
    }

    [Fact]
    public async Task Editing_archiving_and_restoring_a_document_repost_its_stock()
    {
        var (company, supplier, paper) = await StockedCompanyAsync();
        var docs = app.Get<PrimaryDocumentService>();
        var stock = app.Get<StockService>();
        async Task<decimal> Quantity() => (await stock.GetStockBalancesAsync(company.Id)).Single().CurrentQuantity;

        var receipt = await PostAsync(company, supplier, PrimaryDocumentTypes.PurchaseInvoice, DateTime.Today, (paper, 10, 100));
        var issue = await PostAsync(company, supplier, PrimaryDocumentTypes.Waybill, DateTime.Today, (paper, 4, 150));
        Assert.Equal(6m, await Quantity());

        issue = (await docs.GetByIdAsync(issue.Id))!;
        issue.Items[0].Quantity = 7;
        // Re-saving reposts the issue: 10 − 7 = 3.
        await docs.SaveAsync(issue);
        Assert.Equal(3m, await Quantity());
        // Archiving removes the issue's movements and restoring posts them again.
        await docs.ArchiveAsync(issue.Id);
        Assert.Equal(10m, await Quantity());
        await docs.RestoreAsync(issue.Id);
        Assert.Equal(3m, await Quantity());

        // Saved again with nothing on hand, the issue is costed at the item's base price.
        await docs.ArchiveAsync(receipt.Id);
        await docs.SaveAsync((await docs.GetByIdAsync(issue.Id))!);
        var movement = Assert.Single(await stock.GetStockHistoryAsync(company.Id, paper.Id));
        // With the receipt archived only the issue moves: 7 × 90 = 630 out.
        Assert.Equal((-7m, 90m, -630m), (movement.Quantity, movement.UnitCost, movement.TotalCost));
    }

    [Fact]
    public async Task Manual_adjustment_takes_its_sign_from_the_operation_and_skips_zero()
    {
        var (company, _, paper) = await StockedCompanyAsync();
        var stock = app.Get<StockService>();
        // The sign comes from the operation: InitialBalance turns −8 into +8 and WriteOff turns 3
        // into −3. A zero quantity writes no movement.
        await stock.CreateManualAdjustmentAsync(company.Id, paper.Id, -8, 50, StockMovementType.InitialBalance, DateTime.Today, null);
        await stock.CreateManualAdjustmentAsync(company.Id, paper.Id, 3, 50, StockMovementType.WriteOff, DateTime.Today, null);
        await stock.CreateManualAdjustmentAsync(company.Id, paper.Id, 0, 50, StockMovementType.Surplus, DateTime.Today, null);
        Assert.Equal(new[] { -3m, 8m }, (await stock.GetStockHistoryAsync(company.Id, paper.Id)).Select(m => m.Quantity));
        var balance = Assert.Single(await stock.GetStockBalancesAsync(company.Id));
        // 8 − 3 = 5 on hand at 50, so 250.
        Assert.Equal((5m, 250m, 50m), (balance.CurrentQuantity, balance.TotalCost, balance.AverageUnitCost));
    }
}

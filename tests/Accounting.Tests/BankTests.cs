/*
 * Covers bank statement import end to end. The BankStatementsPage paths are a PrivatBank xlsx
 * upload and a custom CSV mapped by hand and kept as a profile. The services cover format
 * detection, Sense import, rule categorisation, invoice settlement and API sync for Monobank and
 * PrivatBank. Most tests start from CompanyWithAccountAsync, a FOP whose primary account is set up
 * for Monobank sync with a token encrypted by CryptoHelper. The page flows share one pattern:
 * Click opens a dialog, PickAsync or the sync button fills its review table, and
 * CategoriseAndImport confirms it. The results are then read back through BankStatementService.
 */
using System.Text.RegularExpressions;
using ElbeDor.Components.Pages;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.BankParsers;
using ElbeDor.Services.BankSync;
using ElbeDor.Services.BankSync.Dtos;
using ElbeDor.Services.Helpers;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;

namespace ElbeDor.Tests;

[Collection("App")]
public class BankTests(AppFixture app)
{
    /// <summary>
    /// The Monobank IBAN belongs to the company's primary account. The PrivatBank IBAN is the
    /// account the PrivatBank file and sync refer to, so rows from them must land there and not on
    /// the primary account.
    /// </summary>
    private const string MonoIban = "UA943220010000026007055123456", PrivatIban = "UA443052990000026002052712345";

    /// <summary>
    /// Test data files are read from a Data folder next to the test assembly.
    /// </summary>
    private static byte[] DataFile(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    /// <summary>A FOP (the owner the statements name) whose primary account is the Monobank one, set up for the API.</summary>
    private async Task<(Company Company, BankAccount Mono)> CompanyWithAccountAsync()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        // ExternalAccountId together with the encrypted ApiToken is what BankSyncService uses to
        // reach this account.
        var mono = new BankAccount { CompanyId = company.Id, Iban = MonoIban, BankName = "АТ \"УНІВЕРСАЛ БАНК\"", IsPrimary = true,
            BankSyncType = BankSyncType.Monobank, ExternalAccountId = "kKGVoZuHWzqVoZuH", ApiToken = CryptoHelper.Encrypt("mono-demo-token") };
        // The account is written straight through a context made by the factory, and that context
        // is disposed when the method returns.
        await using var db = await app.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        db.BankAccounts.Add(mono);
        await db.SaveChangesAsync();
        return (company, mono);
    }

    /// <summary>A picked file. bUnit's UploadFiles blocks the renderer, which the import's Task.Run then waits on.</summary>
    private sealed class Picked(string name) : IBrowserFile
    {
        public string Name => name;
        public DateTimeOffset LastModified => DateTimeOffset.Now;
        /// <summary>
        /// Every member rereads the file, so Size always equals the length of the stream that
        /// OpenReadStream hands out.
        /// </summary>
        public long Size => DataFile(name).Length;
        public string ContentType => "";
        public Stream OpenReadStream(long maxAllowedSize, CancellationToken cancellationToken) => new MemoryStream(DataFile(name));
    }

    private static async Task PickAsync(IRenderedComponent<BankStatementsPage> cut, string file)
    {
        // Polls until the page has rendered its InputFile; the lambda assigns the component to
        // input.
        IRenderedComponent<InputFile>? input = null;
        cut.WaitForAssertion(() => input = cut.FindComponent<InputFile>());
        // OnChange is raised on the dispatcher with one Picked file, so the page sees a
        // single-file pick.
        await input!.InvokeAsync(() => input.Instance.OnChange.InvokeAsync(new InputFileChangeEventArgs(new[] { new Picked(file) })));
    }

    /// <summary>
    /// scope is a CSS prefix such as ".app-modal-backdrop" that limits the search to the modal.
    /// Disabled buttons are skipped, so the click is retried for up to 10 s until the button is
    /// enabled.
    /// </summary>
    private static void Click(IRenderedComponent<BankStatementsPage> cut, string text, string scope = "") =>
        cut.WaitForAssertion(() => cut.FindAll(scope + " button").First(b => b.TextContent.Contains(text) && !b.HasAttribute("disabled")).Click(), TimeSpan.FromSeconds(10));

    /// <summary>Gives every review row still without a category the "other" category of its direction, then imports.</summary>
    private static void CategoriseAndImport(IRenderedComponent<BankStatementsPage> cut)
    {
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".app-modal-backdrop tbody select")), TimeSpan.FromSeconds(10));
        // The row count is taken once. Each row's select is found again inside the retry because
        // every Change re-renders the table and earlier element references go stale.
        foreach (var i in Enumerable.Range(0, cut.FindAll(".app-modal-backdrop tbody select").Count))
            cut.WaitForAssertion(() =>
            {
                var select = cut.FindAll(".app-modal-backdrop tbody select")[i];
                // Rows that already carry a category, for example from a rule, are left as they
                // are.
                if (string.IsNullOrEmpty(select.GetAttribute("value")))
                    select.Change(select.QuerySelectorAll("option").First(o => o.TextContent is "Інші доходи" or "Інші витрати").GetAttribute("value"));
            });
        Click(cut, "Імпортувати обрані", ".app-modal-backdrop");
        // The import is taken as finished once the modal backdrop is gone.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("div.app-modal-backdrop")), TimeSpan.FromSeconds(10));
    }

    private static void ShowAllOf2026(IRenderedComponent<BankStatementsPage> cut)
    {
        // The month select value "0" means all months, and the year field is set to 2026, the year
        // of the statement rows.
        cut.WaitForAssertion(() => cut.FindAll("select").First(s => s.TextContent.Contains("Всі місяці")).Change("0"));
        cut.WaitForAssertion(() => cut.Find("input[placeholder='2026']").Change("2026"));
    }

    [Fact]
    public async Task PrivatBank_statement_is_reviewed_imported_onto_its_own_account_and_trashed()
    {
        var (company, _) = await CompanyWithAccountAsync();
        await using var ctx = app.Render();
        var cut = ctx.Render<BankStatementsPage>();
        Click(cut, "Завантажити виписку");
        await PickAsync(cut, "bank-privat.xlsx");
        CategoriseAndImport(cut);

        var statements = app.Get<BankStatementService>();
        var imported = await statements.GetTransactionsAsync(company.Id);
        // The three rows of the file come back in this order with positive amounts; the direction
        // carries the sign.
        Assert.Equal(new[] { (TransactionDirection.Income, 9250.50m), (TransactionDirection.Expense, 150m), (TransactionDirection.Income, 18600m) },
            imported.Select(t => (t.Direction, t.Amount)));
        Assert.All(imported, t => Assert.Equal(PrivatIban, t.BankAccount!.Iban));
        // The bank fee row is categorised without the helper, because CategoriseAndImport only
        // fills empty selects.
        Assert.Equal("Послуги банку та комісії", imported[1].CashFlowCategory!.Name);

        ShowAllOf2026(cut);
        // Whitespace is removed because the formatted total may contain group separators. Worked
        // total: 9250.50 + 18600 − 150 = 27700.50.
        cut.WaitForAssertion(() => Assert.Contains("+27700,50", Regex.Replace(cut.Markup, @"\s", "")));
        cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("Комісія банку")).QuerySelector("button[title='Перемістити в корзину']")!.Click());
        // The last button in the modal footer confirms moving the row to the trash.
        cut.WaitForAssertion(() => cut.FindAll(".app-modal-footer button").Last().Click());
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("div.app-modal-backdrop")));
        // After trashing the fee, two rows stay active and one sits in the trash.
        Assert.Equal((2, 1), await statements.GetCountsAsync(company.Id));

        // A Windows-1251 text export with an account line above the table header.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Code page 1251 is only available after the provider above is registered. The bytes hold
        // an account line, a header and one row.
        var text = System.Text.Encoding.GetEncoding(1251).GetBytes($"Рахунок {PrivatIban}\r\nДата операції;Сума;Призначення платежу\r\n03.11.2026;-150,00;Комісія банку\r\n");
        var fee = Assert.Single((await new PrivatBankParser().ParseAsync(text)).Transactions);
        // "-150,00" becomes an expense of 150. The file has no counterparty IBAN column, so that
        // field is an empty string.
        Assert.Equal((TransactionDirection.Expense, 150m, ""), (fee.Direction, fee.Amount, fee.CounterpartyIban));
    }

    [Fact]
    public async Task Custom_file_is_mapped_by_hand_kept_as_a_profile_and_read_again_through_it()
    {
        var (company, _) = await CompanyWithAccountAsync();
        await using var ctx = app.Render();
        var cut = ctx.Render<BankStatementsPage>();
        Click(cut, "Завантажити виписку");
        // The first select in the modal chooses the format; "Custom" makes the page ask for a
        // column mapping after the file is picked.
        cut.WaitForAssertion(() => cut.Find(".app-modal-backdrop select").Change("Custom"));
        await PickAsync(cut, "bank-custom.csv");
        var roles = new[] { "Date", "Amount", "Purpose", "CounterpartyName", "CounterpartyTaxId" };
        // Six selects: the format chooser plus one role select per column, which is why the loop
        // below writes to index i + 1.
        cut.WaitForAssertion(() => Assert.Equal(6, cut.FindAll(".app-modal-backdrop select").Count), TimeSpan.FromSeconds(10));
        for (var i = 0; i < roles.Length; i++)
            cut.WaitForAssertion(() => cut.FindAll(".app-modal-backdrop select")[i + 1].Change(roles[i]));
        cut.WaitForAssertion(() => cut.Find("input[placeholder^='Назва шаблону']").Change("Мій банк"));
        Click(cut, "Зберегти", ".app-modal-backdrop");
        // The saved profile appears as an option in the format chooser, so the save is seen
        // without a reload.
        cut.WaitForAssertion(() => Assert.Contains("Мій банк", cut.Find(".app-modal-backdrop select").TextContent));
        var profile = Assert.Single(await app.Get<BankImportService>().GetMappingProfilesAsync(company.Id));
        Click(cut, "Застосувати мапінг");
        CategoriseAndImport(cut);

        var imported = await app.Get<BankStatementService>().GetTransactionsAsync(company.Id);
        // The 800 expense is categorised before the helper runs. The 2500 income had no category,
        // so the helper gave it the generic income category.
        Assert.Equal(new[] { (TransactionDirection.Expense, 800m, "2876543210", "Оренда та комунальні платежі"), (TransactionDirection.Income, 2500m, "39876543", "Інші доходи") },
            imported.Select(t => (t.Direction, t.Amount, t.CounterpartyTaxId, t.CashFlowCategory!.Name)));

        // Read through the saved profile, the same file comes back as duplicates only.
        Click(cut, "Завантажити виписку");
        // Profiles are offered in the format chooser under the value "profile_" followed by their
        // id.
        cut.WaitForAssertion(() => cut.Find(".app-modal-backdrop select").Change("profile_" + profile.Id));
        await PickAsync(cut, "bank-custom.csv");
        // Reading the same file again through the profile marks both rows as duplicates of the
        // ones already imported.
        cut.WaitForAssertion(() => Assert.Equal(2, Regex.Matches(cut.Find(".app-modal-backdrop tbody").TextContent, "Дублікат").Count), TimeSpan.FromSeconds(10));
        await app.Get<BankImportService>().DeleteMappingProfileAsync(profile.Id);
        Assert.Empty(await app.Get<BankImportService>().GetMappingProfilesAsync(company.Id));

        // An English debit label and an amount with thousands and decimal separators.
        var matrix = new RawTableMatrix { Rows = { new() { "Дата", "Сума", "Тип", "Призначення" }, new() { "12.11.2026", "1.234,56", "Outgoing", "Оренда" } } };
        var tx = Assert.Single(CustomStatementParser.Parse(matrix, new BankStatementMappingProfile
            { ColDate = 0, ColAmount = 1, ColOperationType = 2, ColPurpose = 3, OperationTypeMode = BankOperationTypeMode.TextDebitCredit }).Transactions);
        // With TextDebitCredit, "Outgoing" gives an expense. "1.234,56" uses a dot for thousands
        // and a comma for decimals, giving 1234.56.
        Assert.Equal((TransactionDirection.Expense, 1234.56m), (tx.Direction, tx.Amount));
    }

    [Theory]
    [InlineData("bank-privat.xlsx", "PrivatBank")]
    [InlineData("bank-sense.xlsx", "SenseBank")]
    [InlineData("bank-custom.csv", "Custom")]
    public void Statement_format_is_told_from_its_header(string file, string format) =>
        Assert.Equal(format, app.Get<BankImportService>().DetectBankType(TabularFileReader.Read(DataFile(file), Path.GetExtension(file))));

    [Fact]
    public async Task Sense_statement_takes_direction_from_the_operation_and_adds_its_account_to_the_owner()
    {
        var (company, _) = await CompanyWithAccountAsync();
        var result = await app.Get<BankImportService>().ProcessBankStatementAsync(new MemoryStream(DataFile("bank-sense.xlsx")), "SenseBank", company.Id, new());
        // The owner's tax id, IBAN and bank name are suggested from the statement itself.
        Assert.Equal(("3012345678", "UA463510050000026001234567890", "АТ \"УКРСИББАНК\""), (result.SuggestedTaxId, result.SuggestedIban, result.SuggestedBankName));
        Assert.Equal(new[] { (TransactionDirection.Income, 12000m, "40075815"), (TransactionDirection.Expense, 1730m, "44116011") },
            result.Transactions.Select(t => (t.Direction, t.Amount, t.CounterpartyTaxId!)));
        // Single shows that processing added exactly one account with the suggested IBAN to the
        // company, and every parsed row points to it.
        var account = (await app.Get<BankStatementService>().GetCompanyBankAccountsAsync(company.Id)).Single(a => a.Iban == result.SuggestedIban);
        Assert.All(result.Transactions, t => Assert.Equal(account.Id, t.BankAccountId));
    }

    [Fact]
    public async Task Imported_payments_take_rule_categories_settle_the_invoice_they_name_and_unsettle_it_when_trashed()
    {
        var (company, mono) = await CompanyWithAccountAsync();
        var buyer = new Counterparty { Type = CounterpartyType.LegalEntity, Name = "ТОВ \"Полісся Софт\"", TaxId = "40075815" };
        await app.Get<CounterpartyService>().SaveAsync(buyer);
        // No DocNumber is given. The payments below name MR-РХ-0001 and are linked to this
        // invoice, so that is the number the save gives it. Its total is 1000.
        var invoice = new PrimaryDocument { CompanyId = company.Id, CounterpartyId = buyer.Id, DocDate = DateTime.Today, Items = { new() { Name = "Консультація", Price = 1000 } } };
        await app.Get<PrimaryDocumentService>().SaveAsync(invoice);

        var statements = app.Get<BankStatementService>();
        var categories = await statements.GetCategoriesAsync();
        int Category(string name) => categories.Single(c => c.Name == name).Id;
        await statements.GetRulesAsync();
        // The counterparty rule matches by tax id; the keyword rule below matches text in the
        // purpose.
        await statements.SaveRuleAsync(new CategoryRule { RuleType = CategoryRuleType.ByCounterparty, CounterpartyTaxId = "40075815", CategoryId = Category("Оплата від покупців / замовників") });
        await statements.SaveRuleAsync(new CategoryRule { RuleType = CategoryRuleType.ByKeyword, Keyword = "оренда офісу", CategoryId = Category("Інші витрати") });

        BankTransactionPreviewDto Row(TransactionDirection direction, decimal amount, string purpose, string taxId = "") =>
            new() { BankAccountId = mono.Id, TransactionDate = DateTime.Today, Direction = direction, Amount = amount, Purpose = purpose, CounterpartyTaxId = taxId };
        // 400 + 600 = 1000 covers the invoice in full. The 50 income row contains the keyword too,
        // but it ends up in the supplier refund category, not in the expense category of the
        // keyword rule.
        await statements.ImportTransactionsPreviewAsync(company.Id, new()
        {
            Row(TransactionDirection.Income, 400, "Оплата згідно рахунку MR-РХ-0001", "40075815"),
            Row(TransactionDirection.Income, 600, "Доплата за рахунком MR-РХ-0001", "40075815"),
            Row(TransactionDirection.Expense, 7000, "Оренда офісу за грудень"),
            Row(TransactionDirection.Income, 50, "Повернення за оренда офісу"),
        });
        var rows = (await statements.GetTransactionsAsync(company.Id)).OrderBy(t => t.Id).ToList();
        Assert.Equal(new[] { "Оплата від покупців / замовників", "Оплата від покупців / замовників", "Інші витрати", "Повернення коштів від постачальника" },
            rows.Select(t => t.CashFlowCategory?.Name));
        Assert.Equal(new int?[] { invoice.Id, invoice.Id, null, null }, rows.Select(t => t.PrimaryDocumentId));
        async Task<PrimaryDocStatus> InvoiceStatus() => (await app.Get<PrimaryDocumentService>().GetByIdAsync(invoice.Id))!.Status;
        Assert.Equal(PrimaryDocStatus.Paid, await InvoiceStatus());

        // Without a category a row goes back to New unless it pays a document.
        await statements.UpdateCategoryBatchAsync(new() { rows[0].Id, rows[2].Id }, 0);
        Assert.Equal(new[] { BankTransactionStatus.Recognized, BankTransactionStatus.New },
            (await statements.GetTransactionsAsync(company.Id)).Where(t => t.CashFlowCategoryId == null).OrderBy(t => t.Id).Select(t => t.Status));

        // Trashing the 600 payment leaves 400 of 1000 paid, so the invoice becomes PartiallyPaid.
        // Restoring the payment makes it Paid again.
        await statements.SoftDeleteTransactionsAsync(new() { rows[1].Id });
        Assert.Equal(PrimaryDocStatus.PartiallyPaid, await InvoiceStatus());
        await statements.RestoreTransactionsAsync(new() { rows[1].Id });
        Assert.Equal(PrimaryDocStatus.Paid, await InvoiceStatus());
        await statements.HardDeleteTransactionsAsync(new() { rows[3].Id });
        // The hard-deleted refund leaves three active rows and nothing in the trash.
        Assert.Equal((3, 0), await statements.GetCountsAsync(company.Id));

        // Raising the invoice's total leaves it partly paid.
        var docs = app.Get<PrimaryDocumentService>();
        var raised = (await docs.GetByIdAsync(invoice.Id))!;
        // The total becomes 2000 against 1000 paid.
        raised.Items.First().Price = 2000;
        await docs.SaveAsync(raised);
        Assert.Equal(PrimaryDocStatus.PartiallyPaid, await InvoiceStatus());

        // A short number names a document only standing alone, not inside another number or a date.
        await docs.SaveAsync(new PrimaryDocument { CompanyId = company.Id, CounterpartyId = buyer.Id, DocNumber = "12", DocDate = DateTime.Today, Items = { new() { Name = "Консультація", Price = 300 } } });
        // "12" occurs only inside "0125" and inside the date "01.12.2026", never on its own, so no
        // document is linked.
        await statements.ImportTransactionsPreviewAsync(company.Id, new() { Row(TransactionDirection.Income, 300, "Оплата за рахунком MR-РХ-0125 від 01.12.2026") });
        Assert.Null((await statements.GetTransactionsAsync(company.Id)).Single(t => t.Amount == 300).PrimaryDocumentId);
    }

    [Fact]
    public async Task Monobank_sync_is_previewed_and_imported_from_the_page_and_PrivatBank_marks_what_is_already_there()
    {
        var (company, mono) = await CompanyWithAccountAsync();
        await using var ctx = app.Render();
        var cut = ctx.Render<BankStatementsPage>();
        Click(cut, "Синхронізація (API)");
        // The two date inputs are the from and to ends of the sync range.
        cut.WaitForAssertion(() => cut.FindAll(".app-modal-backdrop input[type=date]")[0].Change("2026-11-01"));
        cut.WaitForAssertion(() => cut.FindAll(".app-modal-backdrop input[type=date]")[1].Change("2026-11-30"));
        Click(cut, "Запустити синхронізацію", ".app-modal-backdrop");
        CategoriseAndImport(cut);
        var statements = app.Get<BankStatementService>();
        Assert.Equal(new[] { ("ZuHWzqkKGVo2", TransactionDirection.Expense, 1730m), ("ZuHWzqkKGVo1", TransactionDirection.Income, 35000m) },
            (await statements.GetTransactionsAsync(company.Id)).Select(t => (t.ExternalTransactionId, t.Direction, t.Amount)));

        var sync = app.Get<BankSyncService>();
        // Monobank serves at most 31 days: a longer range keeps its last 30.
        var december = Assert.Single(await sync.GetTransactionsForPreviewAsync(mono.Id, new DateTime(2026, 10, 1), new DateTime(2026, 12, 31)));
        Assert.Equal(("ZuHWzqkKGVo3", false), (december.ExternalTransactionId, december.IsDuplicate));

        // For PrivatBank the encrypted token holds an id and a token separated by a colon.
        var privat = new BankAccount { CompanyId = company.Id, Iban = PrivatIban, BankName = "АТ КБ \"ПРИВАТБАНК\"", BankSyncType = BankSyncType.PrivatBank,
            ExternalAccountId = PrivatIban, ApiToken = CryptoHelper.Encrypt("privat-demo-id:privat-demo-token") };
        await using (var db = await app.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.BankAccounts.Add(privat);
            await db.SaveChangesAsync();
        }
        // This manually imported 150 expense on November 14 is what makes the matching synced row
        // a duplicate.
        await statements.ImportTransactionsPreviewAsync(company.Id, new() { new() { BankAccountId = privat.Id, TransactionDate = new DateTime(2026, 11, 14), Direction = TransactionDirection.Expense, Amount = 150, CounterpartyTaxId = "14360570", Purpose = "РКО" } });
        var preview = await sync.GetTransactionsForPreviewAsync(privat.Id, new DateTime(2026, 11, 1), new DateTime(2026, 12, 31));
        Assert.Equal(new[] { (TransactionDirection.Income, 18600m, false), (TransactionDirection.Expense, 150m, true), (TransactionDirection.Income, 9250.50m, false) },
            preview.Select(p => (p.Direction, p.Amount, p.IsDuplicate)));
        // Duplicates start unselected, and new rows start selected.
        Assert.Equal(new[] { true, false, true }, preview.Select(p => p.IsSelected));

        privat.ApiToken = null;
        await using (var db = await app.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.BankAccounts.Update(privat);
            await db.SaveChangesAsync();
        }
        // With the token cleared, asking for a preview throws instead of returning rows.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sync.GetTransactionsForPreviewAsync(privat.Id, DateTime.Today.AddDays(-7), DateTime.Today));
    }
}

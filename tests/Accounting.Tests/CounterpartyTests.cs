/*
 * Drives the counterparty screen and CounterpartyService through the shared app fixture. One test
 * fills the form by a tax-ID lookup and an IBAN, one covers saving, the duplicate check, archiving
 * and deletion in the service, and one renders the grid alone with thirty rows. The service tests
 * expect the fresh sign-up to start with no counterparties, since the saved one must be the single
 * row.
 */
using ElbeDor.Components.Features.Counterparties;
using ElbeDor.Components.Pages;
using ElbeDor.Data;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Blazor;

namespace ElbeDor.Tests;

[Collection("App")]
public class CounterpartyTests(AppFixture app)
{
    [Fact]
    public async Task Counterparty_form_finds_the_person_by_tax_id_looks_up_the_bank_and_saves()
    {
        await app.SignUpAsync();
        // The FOP company comes with its owner's person record, and the tax-ID lookup below finds
        // that record, as the surname it fills and the PersonId check show.
        var company = await app.CreateCompanyAsync(CompanyType.Fop);
        await using var ctx = app.Render();
        var cut = ctx.Render<CounterpartiesPage>();
        // The button only appears once the page's first load finishes, so First throws until then
        // and WaitForAssertion retries the click.
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains("Додати контрагента")).Click());

        await cut.InvokeAsync(() => cut.Find("input[maxlength='10']").ChangeAsync("3012345678"));
        await cut.InvokeAsync(() => cut.Find("button[title='Знайти людину за ІПН та підставити дані']").ClickAsync(new()));
        cut.WaitForAssertion(() => Assert.Equal("Бондар", cut.Find("input[placeholder='Шевченко']").GetAttribute("value")));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("3. Банківський рахунок")).ClickAsync(new()));
        // The IBAN is typed with spaces but stored without them, and the bank code field fills
        // with the six digits after UA21, 305299.
        await cut.InvokeAsync(() => cut.Find("input[placeholder='UA213052990000026001234567890']").InputAsync("UA21 3052 9900 0002 6001 2345 6789 1"));
        cut.WaitForAssertion(() => Assert.Equal("305299", cut.Find("input[placeholder='305299']").GetAttribute("value")));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Зберегти").ClickAsync(new()));
        cut.WaitForAssertion(() => Assert.Contains("ФОП Бондар Андрій Миколайович", cut.Find("table").TextContent), TimeSpan.FromSeconds(10));

        var saved = Assert.Single(await app.Get<CounterpartyService>().GetCounterpartiesAsync());
        // The saved row links to the owner's existing person rather than a new one, and carries
        // the bank name resolved from that bank code.
        Assert.Equal((company.PersonId, "UA213052990000026001234567891", "АТ КБ \"ПРИВАТБАНК\""), (saved.PersonId, saved.Iban, saved.BankName));
    }

    [Fact]
    public async Task Counterparty_with_bank_operations_is_archived_and_restored_others_are_deleted_with_an_unshared_person()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop);
        var counterparties = app.Get<CounterpartyService>();
        var firm = new Counterparty { Type = CounterpartyType.LegalEntity, Name = "ТОВ \"Полісся Софт\"", TaxId = "40075815" };
        await counterparties.SaveAsync(firm);
        firm.Phone = "+380412000000";
        // Saving the same instance a second time updates its row rather than adding one, as the
        // phone read back by id shows.
        await counterparties.SaveAsync(firm);
        Assert.Equal("+380412000000", (await counterparties.GetByIdAsync(firm.Id))!.Phone);
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => counterparties.SaveAsync(new Counterparty { Type = CounterpartyType.LegalEntity, Name = "ТОВ \"Інша\"", TaxId = "40075815" }));
        Assert.Contains("40075815", duplicate.Message);

        // The transaction is written through a context of its own and disposed before the service
        // reads, so the counterparty gets a dependency.
        await using (var db = await app.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.BankTransactions.Add(new BankTransaction { CompanyId = company.Id, CounterpartyId = firm.Id, Amount = 1000, TransactionDate = new DateTime(2025, 8, 1), ImportedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // Dependencies come back as labelled counts; a bank transaction is the case the test name
        // says is archived instead of deleted.
        Assert.Equal(new[] { "Банківські транзакції (1)" }, await counterparties.GetDependenciesAsync(firm.Id));
        await counterparties.ArchiveAsync(firm.Id);
        Assert.Empty(await counterparties.GetCounterpartiesAsync());
        await counterparties.RestoreAsync(firm.Id);
        Assert.Single(await counterparties.GetCounterpartiesAsync());

        // An individual's person goes with the counterparty unless a company (here: the owner) still uses it.
        foreach (var (taxId, kept) in new[] { ("3012345678", true), ("3111111111", false) })
        {
            var fop = new Counterparty { Type = CounterpartyType.Fop, Name = "ФОП " + taxId, TaxId = taxId, Person = new Person { LastName = "Мельник", FirstName = "Олег", TaxId = taxId } };
            await counterparties.SaveAsync(fop);
            Assert.Empty(await counterparties.GetDependenciesAsync(fop.Id));
            await counterparties.HardDeleteAsync(fop);
            Assert.Null(await counterparties.GetByIdAsync(fop.Id));
            Assert.Equal(kept, await counterparties.FindPersonByTaxIdAsync(taxId) != null);
        }
    }

    [Fact]
    public async Task Grid_shows_rows_sorts_on_a_header_click_and_pages()
    {
        // The names are a permutation of 01 to 30, because 7 and 30 share no factor. For i = 0, (0
        // + 3) % 30 + 1 gives 04, so a first row of 04 shows the grid keeps input order.
        var rows = Enumerable.Range(0, 30).Select(i => new Counterparty { Name = $"Контрагент {(i * 7 + 3) % 30 + 1:00}", TaxId = "4000000" + i }).ToList();
        await using var ctx = app.Render();
        // The grid reads its texts through the IServiceProvider it is given, which in bunit has no fallback to the program's.
        ctx.Services.AddSingleton(app.Get<ISyncfusionStringLocalizer>());
        var cut = ctx.Render<CounterpartyTable>(p => p.Add(t => t.Counterparties, rows));
        string FirstName() => cut.Find("tbody tr").QuerySelector("[title]")!.TextContent;

        // The grid shows 25 of the 30 rows per page.
        Assert.Equal(25, cut.FindAll("tbody tr").Count);
        Assert.Equal("Контрагент 04", FirstName());
        // The first header click sorts names ascending (01), and the second sorts them descending
        // (30).
        await cut.InvokeAsync(() => cut.FindAll("th").First(th => th.TextContent.Contains("Тип / Назва")).ClickAsync(new()));
        Assert.Equal("Контрагент 01", FirstName());
        await cut.InvokeAsync(() => cut.FindAll("th").First(th => th.TextContent.Contains("Тип / Назва")).ClickAsync(new()));
        Assert.Equal("Контрагент 30", FirstName());

        // In descending order, page two holds the last five rows, 05 down to 01, so its first row
        // is 05.
        await cut.InvokeAsync(() => cut.Find("button[title='Наступна сторінка']").ClickAsync(new()));
        Assert.Equal(5, cut.FindAll("tbody tr").Count);
        Assert.Equal("Контрагент 05", FirstName());
        Assert.Equal("2 з 2 сторінок (30 записів)", cut.Find(".e-pagerinfo").TextContent);
    }
}

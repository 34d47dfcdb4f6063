/*
 * Tests CompanyService and the CompanyForm component. The form tests cover filling the form from a
 * DPS card file and stripping the legal form from a name. The service tests cover tax system
 * history, dependency checks around archive and delete, uniqueness of tax id, prefix and IBAN, and
 * reuse of a person found by tax id. Each test signs up first. The form tests render CompanyForm
 * and wait for its OnSaved callback through a TaskCompletionSource before reading the result back
 * through the service.
 */
using ElbeDor.Components.Features.Companies;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.BankSync;
using Microsoft.AspNetCore.Components.Forms;

namespace ElbeDor.Tests;

[Collection("App")]
public class CompanyTests(AppFixture app)
{
    [Fact]
    public async Task Company_form_fills_from_a_DPS_card_and_saves()
    {
        await app.SignUpAsync();
        var companies = app.Get<CompanyService>();
        // Completed by OnSaved, so the test can await the save with a timeout and not poll the
        // database.
        var saved = new TaskCompletionSource();
        await using var ctx = app.Render();
        // The starting values, group 2 and prefix ФО, are ones the card must overwrite; the
        // assertion below expects group 3 at 5% and prefix КІ.
        var cut = ctx.Render<CompanyForm>(p => p
            .Add(f => f.Company, new Company { CompanyType = CompanyType.Fop, TaxSystem = TaxSystemType.SingleTaxGroup2, DocumentPrefix = "ФО" })
            .Add(f => f.AllKveds, new List<Kved>())
            .Add(f => f.OnSaved, () => saved.TrySetResult()));

        var card = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Data", "dps-card.xlsx"));
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(card, "card.xlsx"));
        // The surname showing up in the markup means the card has been parsed into the form.
        cut.WaitForAssertion(() => Assert.Contains("Коваль", cut.Markup), TimeSpan.FromSeconds(10));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Зберегти").ClickAsync(new()));
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var company = Assert.Single(await companies.GetCompaniesAsync());
        Assert.Equal(("3209876543", "Коваль Іван Петрович", "КІ", TaxSystemType.SingleTaxGroup3_5Pct, "2650 — ГУ ДПС у м. Києві"),
            (company.TaxId, company.Name, company.DocumentPrefix, company.TaxSystem, company.TaxOffice));
        Assert.Equal("+380441234567", company.Person!.Phone);
        // Both accounts from the card are saved, and only the UAH one is primary.
        Assert.Equal(new[] { ("UA213052990000026001234567890", "UAH", true), ("UA913220010000026201234567890", "USD", false) },
            company.BankAccounts.OrderBy(b => b.Currency).Select(b => (b.Iban, b.Currency, b.IsPrimary)));
        var kveds = await companies.GetCompanyKvedsAsync(company.Id);
        Assert.Equal(new[] { ("62.01", true), ("62.02", false) }, kveds.OrderBy(k => k.Kved.Code).Select(k => (k.Kved.Code, k.IsPrimary)));
        var history = Assert.Single(await companies.GetCompanyTaxHistoryAsync(company.Id));
        Assert.Equal(new DateTime(2021, 3, 15), history.StartDate);
    }

    [Fact]
    public async Task Company_form_drops_the_legal_form_only_as_a_whole_word()
    {
        await app.SignUpAsync();
        var saved = new TaskCompletionSource();
        await using var ctx = app.Render();
        var cut = ctx.Render<CompanyForm>(p => p
            .Add(f => f.Company, new Company { CompanyType = CompanyType.LegalEntity, TaxSystem = TaxSystemType.General, Name = "ТОВ «Атлант Трейд»", TaxId = "41234568", DocumentPrefix = "АТ" })
            .Add(f => f.AllKveds, new List<Kved>())
            .Add(f => f.OnSaved, () => saved.TrySetResult()));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Зберегти").ClickAsync(new()));
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The legal form prefix and the quotation marks are removed from the saved name.
        Assert.Equal("Атлант Трейд", Assert.Single(await app.Get<CompanyService>().GetCompaniesAsync()).Name);
    }

    [Fact]
    public async Task Company_keeps_tax_history_and_is_archived_restored_and_deleted_by_its_dependencies()
    {
        await app.SignUpAsync();
        var companies = app.Get<CompanyService>();
        // The card the form offers after "Отримати картки" comes from the bank stand-in; its IBAN names the bank.
        var card = (await app.Get<BankSyncService>().FetchAccountsFromBankAsync(BankSyncType.Monobank, "mono-demo-token")).First();
        var bank = await app.Get<BankService>().FindBankByIbanAsync(card.Iban);
        // A Ukrainian IBAN carries the bank's six-digit code right after the country code and the
        // check digits, and that is how the bank is found.
        Assert.Equal("322001", bank!.Mfo);

        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup2);
        company = (await companies.GetCompanyByIdAsync(company.Id))!;
        company.BankAccounts.Add(new BankAccount { Iban = card.Iban, BankName = bank.Name, Mfo = bank.Mfo, BankSyncType = BankSyncType.Monobank, ExternalAccountId = card.Id, IsPrimary = true });
        company.TaxSystem = TaxSystemType.SingleTaxGroup3_5Pct;
        var kved = (await companies.GetAllKvedsAsync()).First(k => k.Code == "62.01");
        // Changing the tax system with a start date of 2025-07-01 and a note is what adds the
        // second history period.
        await companies.SaveCompanyAsync(company, new List<CompanyKved> { new() { KvedId = kved.Id, IsPrimary = true } }, new DateTime(2025, 7, 1), "Заява");

        var history = (await companies.GetCompanyTaxHistoryAsync(company.Id)).OrderBy(h => h.StartDate).ToList();
        // The old period is closed on the day before the new one starts, and the new one stays
        // open-ended.
        Assert.Equal(new[] { (new DateTime(2024, 1, 10), (DateTime?)new DateTime(2025, 6, 30), TaxSystemType.SingleTaxGroup2),
                             (new DateTime(2025, 7, 1), null, TaxSystemType.SingleTaxGroup3_5Pct) },
            history.Select(h => (h.StartDate, h.EndDate, h.TaxSystem)));
        Assert.Equal("Заява", history[1].ReasonNote);
        Assert.Equal("62.01", Assert.Single(await companies.GetCompanyKvedsAsync(company.Id)).Kved.Code);

        var zReports = app.Get<ZReportService>();
        await zReports.SaveZReportsAsync(new List<ZReport> { new() { CompanyId = company.Id, FiscalNumber = "4000123456", ReportDate = new DateTime(2025, 8, 1), TotalAmount = 100 } });
        // The dependency list names each kind of dependent record with its count.
        Assert.Equal(new[] { "Z-звіти (1)" }, await companies.GetCompanyDependenciesAsync(company.Id));
        // Archiving and restoring succeed even while the company still has Z-reports.
        await companies.ArchiveCompanyAsync(company.Id);
        Assert.Equal(company.Id, Assert.Single(await companies.GetCompaniesAsync(isArchived: true)).Id);
        await companies.RestoreCompanyAsync(company.Id);
        Assert.Single(await companies.GetCompaniesAsync());

        // Hard-deleting the Z-reports empties the dependency list, after which DeleteCompanyAsync
        // removes the company.
        await zReports.HardDeleteZReportsAsync((await zReports.GetZReportsAsync(company.Id)).Select(z => z.Id).ToList());
        Assert.Empty(await companies.GetCompanyDependenciesAsync(company.Id));
        await companies.DeleteCompanyAsync(company);
        Assert.Empty(await companies.GetCompaniesAsync(includeArchived: true));
        // Deleting the company also leaves no person at this tax id.
        Assert.Null(await companies.FindPersonByTaxIdAsync("3012345678"));
    }

    [Theory]
    [InlineData("41234567", "ZZ", "UA213052990000026001234567891", "ІПН/ЄДРПОУ '41234567'")]
    [InlineData("41234568", "mr", "UA213052990000026001234567891", "Префікс документів 'MR'")]
    [InlineData("41234568", "ZZ", "ua21 3052 9900 0002 6001 2345 6789 0", "IBAN 'UA213052990000026001234567890'")]
    public async Task Saving_a_company_refuses_a_taken_tax_id_prefix_or_iban(string taxId, string prefix, string iban, string message)
    {
        await app.SignUpAsync();
        var companies = app.Get<CompanyService>();
        var first = await app.CreateCompanyAsync();
        first.BankAccounts = new List<BankAccount> { new() { Iban = "UA213052990000026001234567890" } };
        await companies.SaveCompanyAsync(first, new List<CompanyKved>());

        var second = new Company { CompanyType = CompanyType.LegalEntity, Name = "Вектор", TaxId = taxId, DocumentPrefix = prefix,
            BankAccounts = new List<BankAccount> { new() { Iban = iban } } };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => companies.SaveCompanyAsync(second, new List<CompanyKved>()));
        Assert.Contains(message, error.Message);
        // A refused save adds nothing; only the first company exists.
        Assert.Single(await companies.GetCompaniesAsync());
    }

    [Fact]
    public async Task A_new_company_takes_the_person_found_by_tax_id()
    {
        await app.SignUpAsync();
        await app.Get<CounterpartyService>().SaveAsync(new Counterparty { Type = CounterpartyType.Fop, Name = "ФОП Мельник Олег", TaxId = "3111111111",
            Person = new Person { LastName = "Мельник", FirstName = "Олег", TaxId = "3111111111" } });
        var companies = app.Get<CompanyService>();

        // As the form's "Знайти" does: the found person is linked by navigation and by id, then the form's names go onto it.
        var person = (await companies.FindPersonByTaxIdAsync("3111111111"))!;
        // The name change is made on the found person object, so the save writes it to the
        // existing person and does not create a new one.
        person.Patronymic = "Іванович";
        await companies.SaveCompanyAsync(new Company { CompanyType = CompanyType.Fop, Name = "Мельник Олег Іванович", TaxId = "3111111111",
            DocumentPrefix = "МО", Person = person, PersonId = person.Id }, new List<CompanyKved>());

        var company = Assert.Single(await companies.GetCompaniesAsync());
        // The company links to the existing person by id, and that person now carries the new
        // patronymic.
        Assert.Equal((person.Id, "Іванович"), (company.PersonId!.Value, company.Person!.Patronymic));
    }
}

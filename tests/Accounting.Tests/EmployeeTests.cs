/*
 * Exercises the employee screen and EmployeeService end to end. One test fills the four-tab form,
 * saves, checks the stored record, prints the P-2 card as DOCX and PDF, edits a phone and deletes
 * the employee. The other checks service rules: a person is reused by tax ID, job data is locked
 * after a hire order, and deletion is refused while HR documents exist. HrKit and PayrollKit do
 * the clicks, the field entry and the reading of the opened files.
 */
using System.Text.RegularExpressions;
using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Tests;

[Collection("App")]
public class EmployeeTests(AppFixture app)
{
    [Fact]
    public async Task Employee_is_added_with_profession_passport_and_alimony_edited_printed_as_P2_and_deleted()
    {
        await app.SignUpAsync();
        await app.CreateCompanyAsync();
        await using var ctx = app.Render();
        var cut = ctx.Render<EmployeesPage>();
        // The form takes its fields from the page again whenever the page redraws, so typing starts once the list is loaded.
        await PayrollKit.ActAsync(cut, () => cut.FindAll("input.search-input:not([disabled])").FirstOrDefault(), _ => { });
        await HrKit.ClickAsync(cut, "Додати працівника");
        await HrKit.SetAsync(cut, "[placeholder='Введіть 10 цифр ІПН']", "3123456789");
        await HrKit.SetAsync(cut, "[placeholder='Шевченко']", "Коваленко");
        await HrKit.SetAsync(cut, "[placeholder='Тарас']", "Ольга");
        await HrKit.SetAsync(cut, "[placeholder='Григорович']", "Петрівна");
        // The gender select takes the enum name as its value.
        await HrKit.SetAsync(cut, "select", "Female");

        await HrKit.ClickAsync(cut, "2. Посада та оклад");
        // The selector searches the classifier its first render starts loading; typing waits for that, as a user would.
        await app.Get<ProfessionService>().EnsureLoadedAsync();
        await HrKit.SetAsync(cut, "[placeholder^='Введіть перші літери посади']", "Бухгал");
        // Picking the classifier entry fills both the position and its code, 3433, as the saved
        // record shows.
        await HrKit.ClickAsync(cut, "Бухгалтер КП: 3433");
        // Typed as 12000, stored as 12000 and printed on the card as 12 000,00.
        await HrKit.SetAsync(cut, "[placeholder='8000.00']", "12000");

        await HrKit.ClickAsync(cut, "3. Паспортні дані та адреса");
        await HrKit.SetAsync(cut, "[placeholder='001234567 (9 цифр)']", "001234567");
        await HrKit.SetAsync(cut, "input[type=date]", "2020-03-15");
        await HrKit.SetAsync(cut, "[placeholder^='напр. 1234']", "8031");
        await HrKit.SetAsync(cut, "[placeholder^='01001']", "м. Київ, вул. Лесі Українки, 5, кв. 7");

        await HrKit.ClickAsync(cut, "4. Утримання та аліменти");
        await cut.InvokeAsync(() => cut.Find("#hasAlimonySwitch").Change(true));
        await HrKit.SetAsync(cut, "[placeholder='напр. 123/45-ВЛ']", "123/45-ВЛ");
        await HrKit.SetAsync(cut, "input[type=date]", "2026-01-01");
        await HrKit.SetAsync(cut, "[placeholder='Петренко Ганна Сергіївна']", "Петренко Ганна Сергіївна");
        // Entered in lower case; the assertion below expects it stored in upper case.
        await HrKit.SetAsync(cut, "[placeholder='UA213052990000026001234567890']", "ua213052990000026001234567890");
        await HrKit.ClickAsync(cut, "Зберегти");
        // Dismisses the question shown after saving.
        await HrKit.ClickAsync(cut, "Ні, пізніше");

        var employees = app.Get<EmployeeService>();
        var emp = (await employees.GetEmployeesWithDetailsAsync(null)).Single();
        Assert.Equal(("Бухгалтер", "3433", 12000m, "001234567", "8031", Gender.Female), (emp.Position, emp.ProfessionCode, emp.BaseSalary,
            emp.Person!.PassportSeriesNumber, emp.Person.PassportIssuedBy, emp.Person.Gender));
        // The alimony percent was never typed, so 25 is a value supplied by the form or the
        // service.
        Assert.Equal(("123/45-ВЛ", 25m, "UA213052990000026001234567890"), (emp.AlimonyDocNumber, emp.AlimonyPercent, emp.AlimonyRecipientIban));

        // Not hired yet, so the row is on the second tab.
        await HrKit.ClickAsync(cut, "Звільнені");
        // Runs of whitespace collapse to single spaces so figures such as 12 000,00 match. Female
        // gender prints as жіноча, and the date input 2020-03-15 prints as 15.03.2020.
        var docx = Regex.Replace(PayrollKit.DocxText(await PayrollKit.OpenedAsync(cut, "Особова картка П-2 (DOCX)")), @"\s+", " ");
        foreach (var s in new[] { "Коваленко", "Петрівна", "3123456789", "жіноча", "Бухгалтер", "3433", "12 000,00", "001234567", "15.03.2020", "Лесі Українки" })
            Assert.Contains(s, docx);
        // No {{ left means every template field on the card was filled.
        Assert.DoesNotContain("{{", docx);
        var pdf = string.Concat(PayrollKit.PdfPages(await PayrollKit.OpenedAsync(cut, "Особова картка П-2 (PDF)")));
        Assert.Contains(PayrollKit.Flat("3123456789"), pdf);
        Assert.Contains(PayrollKit.Flat("12 000,00"), pdf);

        await HrKit.ClickAsync(cut, "Редагувати");
        await HrKit.ClickAsync(cut, "3. Паспортні дані та адреса");
        await HrKit.SetAsync(cut, "[placeholder='+380...']", "+380501234567");
        await HrKit.ClickAsync(cut, "Зберегти");
        // The save finishes asynchronously, so the stored phone is polled, with the service call
        // run synchronously inside the retried check.
        cut.WaitForAssertion(() => Assert.Equal("+380501234567", HrKit.Sync(() => employees.GetFullEmployeeDetailsAsync(emp.Id))!.Person!.Phone), PayrollKit.Wait);

        // The employee is still not hired, so the delete button is on the second tab.
        await HrKit.ClickAsync(cut, "Звільнені");
        await HrKit.ClickAsync(cut, "Видалити");
        await HrKit.ClickAsync(cut, "Так, видалити");
        // The person goes with the employee, as no one else uses it.
        cut.WaitForAssertion(() => Assert.Equal((0, null), (HrKit.Sync(() => employees.GetEmployeesWithDetailsAsync(null)).Count,
            HrKit.Sync(() => employees.FindPersonByTaxIdAsync("3123456789")))), PayrollKit.Wait);
    }

    [Fact]
    public async Task Saving_matches_the_person_by_tax_id_keeps_ordered_job_data_and_delete_is_refused_with_documents()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var employees = app.Get<EmployeeService>();
        // The tax ID has spaces on both sides, the passport is a booklet and a UNZR is given; the
        // check below shows how the service treats each.
        var person = new Person { TaxId = " 3345678901 ", LastName = "Мельник", FirstName = "Ігор", PassportType = PassportType.Booklet, Unzr = "19900101-12345" };
        var id = await employees.SaveEmployeeWithPersonAsync(new Employee { CompanyId = company.Id, Position = "Водій", BaseSalary = 9000 }, person);
        var saved = (await employees.GetFullEmployeeDetailsAsync(id))!;
        // The tax id is trimmed, a booklet passport has no UNZR and citizenship defaults to Ukraine.
        Assert.Equal(("3345678901", null, "Україна"), (saved.Person!.TaxId, saved.Person.Unzr, saved.Person.Citizenship));

        // A second job of the same person reuses (and updates) the person record.
        var second = await employees.SaveEmployeeWithPersonAsync(new Employee { CompanyId = company.Id, Position = "Охоронець", BaseSalary = 8000 },
            new Person { TaxId = "3345678901", LastName = "Мельник", FirstName = "Ігор", Patronymic = "Олегович" });
        // The second job shares the first job's PersonId.
        Assert.Equal(saved.PersonId, (await employees.GetFullEmployeeDetailsAsync(second))!.PersonId);

        var docs = app.Get<DocumentRegistryService>();
        await docs.SaveOrUpdateDocumentAsync(company.Id, id, DocumentType.HireApplication, "Заява", "1-З", docDate: new(2026, 1, 5));
        // Two HR documents, an application and a hire order, are registered for the first job.
        await docs.SaveOrUpdateDocumentAsync(company.Id, id, DocumentType.HireOrder, "Наказ", "1-К", docDate: new(2026, 1, 5));
        // Once hired by an order, the card no longer changes position or salary; the person data still changes.
        saved.Position = "Директор";
        saved.BaseSalary = 30000;
        saved.Person.Phone = "+380671112233";
        // The card read earlier is saved again with a new position, salary and phone.
        await employees.SaveEmployeeWithPersonAsync(saved, saved.Person);
        var after = (await employees.GetFullEmployeeDetailsAsync(id))!;
        // The status now reads as working, following the hire order.
        Assert.Equal(("Водій", 9000m, "+380671112233", "Працює"), (after.Position, after.BaseSalary, after.Person!.Phone, after.StatusText));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => employees.DeleteEmployeeAsync(id));
        // Deletion is refused with a message that counts the HR documents.
        Assert.Contains("Кадрові документи/накази (2)", error.Message);
    }
}

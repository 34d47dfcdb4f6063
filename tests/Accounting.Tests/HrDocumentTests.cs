/*
 * Drives the HR document journal from start to finish, using the program's own services and a new
 * tenant for each test. The first test works through HrDocumentsPage in bunit: it creates a hire
 * statement, creates an order based on it, prints the order, edits it and deletes it. The second
 * test saves orders straight through DocumentRegistryService and checks how each one changes the
 * employee, and which saves and deletions are refused. The third test prints every document type
 * to Word and looks for declined names, figures and leftover placeholders. HrKit holds the screen
 * helpers these tests share.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using ElbeDor.Components.Pages;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using ElbeDor.Services.Payroll;
using Microsoft.AspNetCore.Components;

namespace ElbeDor.Tests;

/// <summary>
/// Puts these tests in the App collection, so they share one AppFixture (the stub server process
/// and the MAUI app) and run one after another with the other tests that use it.
/// </summary>
[Collection("App")]
public class HrDocumentTests(AppFixture app)
{
    /// <summary>
    /// The dismissal reason used by the statement and the order. It is compared exactly with the
    /// employee's DismissalReason after the dismissal.
    /// </summary>
    private const string Art38 = "ст. 38 — За власним бажанням";

    [Fact]
    public async Task Hr_documents_are_created_from_the_employee_based_on_printed_edited_and_deleted()
    {
        // Signing up gives each test its own tenant database, so the checks below can expect first
        // numbers such as 1-З and 1-К.
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        var employees = app.Get<EmployeeService>();
        // Only the employee and their person record exist at this point. The later status checks
        // depend on the documents saved through the page.
        var id = await employees.SaveEmployeeWithPersonAsync(new Employee { CompanyId = company.Id, Position = "Бухгалтер", BaseSalary = 12000 },
            new Person { TaxId = "3123456789", LastName = "Коваленко", FirstName = "Ольга", Patronymic = "Петрівна", Gender = Gender.Female });

        await using var ctx = app.Render();
        // The page reads its services from the program through the fallback provider that Render
        // sets up.
        var cut = ctx.Render<HrDocumentsPage>();
        // The list loads first (a re-render of the page while the modal is open starts it over).
        cut.WaitForAssertion(() => Assert.Contains("Документів не знайдено", cut.Markup), PayrollKit.Wait);
        // Opens the create modal. The wait for its default notes shows that the modal has finished
        // filling before the employee is picked.
        await HrKit.ClickAsync(cut, "Створити документ");
        HrKit.WaitForNotes(cut, "Прийняття на посаду працівника");
        // Focuses the picker's search input before its entry is clicked, as a user would.
        await cut.InvokeAsync(() => cut.Find("[placeholder^='Введіть ПІБ або РНОКПП']").Focus());
        await HrKit.ClickAsync(cut, "Коваленко Ольга Петрівна");
        // The notes now name the chosen employee's position, which shows that the pick took
        // effect.
        HrKit.WaitForNotes(cut, "Прийняття на посаду Бухгалтер");
        // Uses the ' >> 1' suffix to pick the modal's second date input. The value typed there is
        // read back below as the document's EffectiveDate.
        await HrKit.SetAsync(cut, ".app-modal-dialog input[type=date] >> 1", "2026-02-02");
        await HrKit.ClickAsync(cut, "Зберегти документ");
        var docs = app.Get<DocumentRegistryService>();
        // Single() needs exactly one document to exist. HrKit.Sync reads the service outside the
        // renderer's thread, inside the wait.
        cut.WaitForAssertion(() => Assert.Equal(new DateTime(2026, 2, 2), HrKit.Sync(() => docs.GetDocumentsAsync(company.Id)).Single().EffectiveDate), PayrollKit.Wait);
        // The statement's row has an action that creates an order based on it. Choosing the order
        // type fills the order's basis from the statement.
        await HrKit.RowClickAsync(cut, "Заява про прийняття на роботу", "Створити відповідний наказ на підставі цієї заяви");
        await HrKit.ClickAsync(cut, "Наказ про прийняття на роботу");
        // The basis names the employee in the genitive and cites the statement it was based on.
        cut.WaitForAssertion(() => Assert.Contains("Заява Коваленко Ольги Петрівни від", cut.Find(".app-modal-dialog").InnerHtml), PayrollKit.Wait);
        await HrKit.ClickAsync(cut, "Зберегти документ");
        // Local reader of the employee's current record, used inside waits. The null-forgiving
        // operator assumes the record still exists.
        Employee Emp() => HrKit.Sync(() => employees.GetFullEmployeeDetailsAsync(id))!;
        // Saving the order hires the employee: the status becomes working and the hire date
        // matches the statement's effective date.
        cut.WaitForAssertion(() => Assert.Equal(("Працює", new DateTime(2026, 2, 2)), (Emp().StatusText, Emp().HireDate!.Value.Date)), PayrollKit.Wait);

        // The order converted to PDF holds the accusative name and the salary.
        var pdf = string.Concat(PayrollKit.PdfPages(await PayrollKit.OpenedAsync(() => HrKit.RowClickAsync(cut, "1-К", "Зберегти PDF"))));
        // The expected texts go through PayrollKit.Flat, as button texts do in ClickAsync.
        Assert.Contains(PayrollKit.Flat("ПРИЙНЯТИ КОВАЛЕНКО Ольгу Петрівну"), pdf);
        Assert.Contains(PayrollKit.Flat("12 000,00 грн"), pdf);

        // The order is found by its row text 1-К, the number it was given on its first save.
        await HrKit.RowClickAsync(cut, "1-К", "Редагувати документ");
        // The modal fills itself from the document asynchronously after it opens; the number is typed until it stays.
        await PayrollKit.EventuallyAsync(async () =>
        {
            // Typing is repeated until the value stays, because the modal's asynchronous fill can
            // overwrite a number typed too early.
            await HrKit.SetAsync(cut, "[placeholder='1-К']", "1-К/26");
            // The pause gives any late fill the chance to overwrite the value before it is read
            // back.
            await Task.Delay(200);
            return cut.Find("[placeholder='1-К']").GetAttribute("value");
        }, number => Assert.Equal("1-К/26", number));
        await HrKit.ClickAsync(cut, "Зберегти документ");
        // The save must replace the number on the existing document, so the old 1-К no longer
        // appears.
        cut.WaitForAssertion(() => Assert.Contains(HrKit.Sync(() => docs.GetDocumentsAsync(company.Id)), d => d.DocumentNumber == "1-К/26"), PayrollKit.Wait);

        // The statement cannot go while its order stands; the order can, and the employee is no longer hired.
        await HrKit.RowClickAsync(cut, "1-З", "Видалити документ");
        // Confirms the first deletion. The final check shows the statement survived it.
        await HrKit.ClickAsync(cut, "Так, видалити");
        // Deleting the order removes the only document that made the employee working.
        await HrKit.RowClickAsync(cut, "1-К/26", "Видалити документ");
        await HrKit.ClickAsync(cut, "Так, видалити");
        // Exactly one document is left, the statement, and the employee's status goes back to not
        // formalised.
        cut.WaitForAssertion(() => Assert.Equal(("1-З", "Не оформлений"), (HrKit.Sync(() => docs.GetDocumentsAsync(company.Id)).Single().DocumentNumber, Emp().StatusText)),
            PayrollKit.Wait);
    }

    [Fact]
    public async Task Orders_change_the_employee_state_and_the_chain_rules_hold()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        // HireAsync returns the employee once hired. Because alimonyFrom is passed, alimony is
        // switched on from that date.
        var emp = await PayrollKit.HireAsync(app, company, "Коваленко", 20000, new(2026, 2, 2), alimonyFrom: new(2026, 7, 1));
        // A fresh hire counts the hire date as the salary's last increase.
        Assert.Equal(("Працює", new DateTime(2026, 2, 2), true, new DateTime(2026, 7, 1)),
            (emp.StatusText, emp.SalaryLastIncreasedDate!.Value.Date, emp.HasAlimony, emp.AlimonyStartDate!.Value.Date));
        var docs = app.Get<DocumentRegistryService>();
        var employees = app.Get<EmployeeService>();
        // Local helper that saves an order with the same document date and effective date. The
        // enum name serves as the document name, and a profession code is sent only along with a
        // position. It then rereads the employee, so each assertion sees the state that save left.
        async Task<Employee> SaveAsync(DocumentType type, string number, DateTime date, decimal? salary = null, string? position = null, string? reason = null)
        {
            await docs.SaveOrUpdateDocumentAsync(company.Id, emp.Id, type, type.ToString(), number, docDate: date, effectiveDate: date,
                newSalary: salary, newPosition: position, newProfessionCode: position == null ? null : "1231", dismissalReasonText: reason);
            return (await employees.GetFullEmployeeDetailsAsync(emp.Id))!;
        }

        // A second hire order for an employee who is already working is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SaveAsync(DocumentType.HireOrder, "2-К", new(2026, 2, 3)));
        // A salary increase sets both the new salary and its date.
        var e = await SaveAsync(DocumentType.SalaryIncreaseOrder, "2-К", new(2026, 5, 1), salary: 25000);
        Assert.Equal((25000m, new DateTime(2026, 5, 1)), (e.BaseSalary, e.SalaryLastIncreasedDate!.Value.Date));
        // A transfer changes the position and profession code and leaves the salary as it was.
        e = await SaveAsync(DocumentType.TransferOrder, "3-К", new(2026, 6, 1), position: "Головний бухгалтер");
        Assert.Equal(("Головний бухгалтер", "1231", 25000m), (e.Position, e.ProfessionCode, e.BaseSalary));
        // Stopping alimony switches it off and records the order's date as its end date.
        e = await SaveAsync(DocumentType.AlimonyStopOrder, "5-К", new(2026, 8, 1));
        Assert.Equal((false, new DateTime(2026, 8, 1)), (e.HasAlimony, e.AlimonyEndDate!.Value.Date));

        // Dismissal at will needs the employee's statement first.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SaveAsync(DocumentType.DismissalOrder, "6-К", new(2026, 9, 30), reason: Art38));
        // The statement comes first; the order with the same reason is then accepted.
        await SaveAsync(DocumentType.DismissalApplication, "2-З", new(2026, 9, 16), reason: Art38);
        e = await SaveAsync(DocumentType.DismissalOrder, "6-К", new(2026, 9, 30), reason: Art38);
        Assert.Equal(("Звільнений", new DateTime(2026, 9, 30), Art38), (e.StatusText, e.DismissalDate!.Value.Date, e.DismissalReason));
        // A dismissed employee can receive no further salary orders.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SaveAsync(DocumentType.SalaryIncreaseOrder, "7-К", new(2026, 10, 1), salary: 30000));

        // Deleting the dismissal order replays the journal: working again, with the later salary and position kept.
        var all = await docs.GetDocumentsAsync(company.Id, emp.Id);
        // Deleting the hire order is refused while the employee's later orders remain.
        await Assert.ThrowsAsync<InvalidOperationException>(() => docs.DeleteDocumentAsync(all.Single(d => d.Type == DocumentType.HireOrder).Id));
        // Deleting the dismissal order brings back the state the remaining orders produce.
        await docs.DeleteDocumentAsync(all.Single(d => d.Type == DocumentType.DismissalOrder).Id);
        e = (await employees.GetFullEmployeeDetailsAsync(emp.Id))!;
        // The dismissal date is cleared, while the salary and position from the later orders are
        // kept.
        Assert.Equal(("Працює", null, 25000m, "Головний бухгалтер"), (e.StatusText, e.DismissalDate, e.BaseSalary, e.Position));
    }

    [Fact]
    public async Task Each_document_type_prints_the_declined_name_and_figures_with_no_placeholder_left()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync();
        // Starting alimony inside the payroll month means the printed certificates carry a
        // deduction for that month.
        var emp = await PayrollKit.HireAsync(app, company, "Коваленко", 20000, new(2026, 2, 2), alimonyFrom: new(2026, 3, 1));
        // A timesheet by norm is saved for the month, then its payroll is calculated and saved, so
        // the certificates below have figures to print.
        await PayrollKit.SaveTimesheetByNormAsync(app, company.Id, 2026, 3);
        var salary = app.Get<SalaryCalculationService>();
        // The batch is calculated from the month's existing payroll rows, and its result is then
        // saved for that month.
        await salary.SaveMonthlyPayrollsAsync(company.Id, 2026, 3,
            await salary.CalculateCompanyMonthBatchAsync(company.Id, 2026, 3, await salary.GetMonthlyPayrollsAsync(company.Id, 2026, 3)));
        var docs = app.Get<DocumentRegistryService>();
        // Local helper that names each document by its type's DisplayName from HrDocumentTypes.
        // Dates and durations are passed by name.
        Task<GeneratedDocument> SaveAsync(DocumentType type, string number, DateTime date, string notes = "", int? days = null, string? reason = null) =>
            docs.SaveOrUpdateDocumentAsync(company.Id, emp.Id, type, HrDocumentTypes.Get(type).DisplayName, number, notes, docDate: date, effectiveDate: date,
                durationDays: days, dismissalReasonText: reason);
        await SaveAsync(DocumentType.EmploymentContract, "1-ТД", new(2026, 2, 2));
        // The VacationSchedule below refers to this statement through ApplicationDocumentId, which
        // is how the vacation order can print the period and cite the statement.
        var application = await SaveAsync(DocumentType.VacationApplication, "1-ЗВ", new(2026, 4, 6), days: 10);
        await app.Get<VacationCalculationService>().SaveVacationAsync(new VacationSchedule
        {
            CompanyId = company.Id, EmployeeId = emp.Id, ApplicationDocumentId = application.Id, LeaveType = LeaveType.AnnualPaid,
            StartDate = new(2026, 4, 6), EndDate = new(2026, 4, 15), DaysCount = 10, Year = 2026, Status = VacationStatus.Calculated,
        });
        // The order is dated before the vacation starts. The printed period comes from the
        // schedule's dates.
        await SaveAsync(DocumentType.VacationOrder, "1-В", new(2026, 4, 1));
        // A later application is not bound by the earlier vacation's order: it can be edited and deleted.
        var later = await SaveAsync(DocumentType.VacationApplication, "2-ЗВ", new(2026, 4, 20), days: 5);
        // Passing documentId updates the later statement in place, changing its date and days,
        // instead of saving a new document.
        await docs.SaveOrUpdateDocumentAsync(company.Id, emp.Id, DocumentType.VacationApplication, later.DocumentName, "2-ЗВ", documentId: later.Id, docDate: new(2026, 4, 21), durationDays: 6);
        await docs.DeleteDocumentAsync(later.Id);
        // Notes are printed as the document's basis, as the mobilization check below expects.
        await SaveAsync(DocumentType.MobilizationOrder, "3-К", new(2026, 5, 4), "Повістка ТЦК № 77");
        // Certificate notes carry the reporting period. The 12-row check below expects one row for
        // each month of it.
        await SaveAsync(DocumentType.SalaryCertificate, "1-Д", new(2026, 6, 1), "Для банку за 01.01.2026 - 31.12.2026");
        await SaveAsync(DocumentType.IncomeCertificateSubsidy, "2-Д", new(2026, 6, 1), "за 01.01.2026 - 31.12.2026");
        await SaveAsync(DocumentType.InsuranceCertificate, "3-Д", new(2026, 6, 1), "за 01.01.2026 - 31.12.2026");
        await SaveAsync(DocumentType.DismissalApplication, "2-З", new(2026, 9, 16), reason: Art38);
        // The duration given here is printed as the number of days of compensation.
        await SaveAsync(DocumentType.DismissalOrder, "4-К", new(2026, 9, 30), days: 7, reason: Art38);

        // Regex prefix: the month name and year, then any whitespace, then that month's figures in
        // a certificate.
        var march = @"березень 2026 р\.\s+";
        // Every document type the company holds needs an entry here, or the lookup in the loop
        // throws. The hire statement, hire order and alimony order have no save above and are
        // expected from the hire step.
        var expected = new Dictionary<DocumentType, string[]>
        {
            [DocumentType.HireApplication] = ["від Коваленко Олени Петрівни", "«Бухгалтер» з 02.02.2026"],
            [DocumentType.HireOrder] = ["ПРИЙНЯТИ КОВАЛЕНКО Олену Петрівну", "20 000,00 грн"],
            [DocumentType.EmploymentContract] = ["Коваленко Олена Петрівна", "20 000,00 грн (Двадцять тисяч гривень 00 копійок)"],
            [DocumentType.VacationApplication] = ["від Коваленко Олени Петрівни", "тривалістю 10 календарних днів з 06.04.2026"],
            [DocumentType.VacationOrder] = ["НАДАТИ КОВАЛЕНКО Олені Петрівні", "з 06.04.2026 по 15.04.2026", "Заява Коваленко О. П. від 06.04.2026"],
            [DocumentType.AlimonyOrder] = ["заробітної плати Коваленко Олени Петрівни", "Ознайомити з наказом Коваленко Олені Петрівні", "25%", "UA213052990000026001234567890"],
            [DocumentType.MobilizationOrder] = ["УВІЛЬНИТИ від роботи КОВАЛЕНКО Олену Петрівну", "з 04.05.2026", "Повістка ТЦК № 77"],
            [DocumentType.SalaryCertificate] = ["Видана Коваленко Олені Петрівні", march + "20 000,00 4 600,00 3 850,00 11 550,00"],
            [DocumentType.IncomeCertificateSubsidy] = ["Видана Коваленко Олена Петрівна", march + "20 000,00 3 600,00"],
            [DocumentType.InsuranceCertificate] = ["Видана Коваленко Олена Петрівна", march + "31 20 000,00 4 400,00"],
            [DocumentType.DismissalApplication] = ["від КОВАЛЕНКО Олени Петрівни", "16.09.2026 за власним бажанням"],
            [DocumentType.DismissalOrder] = ["ЗВІЛЬНИТИ КОВАЛЕНКО Олену Петрівну", "компенсацію за 7 календарних днів"],
        };
        // Rereads the employee so the printouts reflect every save above rather than the object
        // HireAsync returned.
        emp = (await app.Get<EmployeeService>().GetEmployeeByIdAsync(emp.Id))!;
        var print = app.Get<HrDocumentPrintService>();
        // Failures are collected instead of asserted one by one, so a single run reports every
        // missing fragment.
        var failures = new List<string>();
        foreach (var doc in await docs.GetDocumentsAsync(company.Id))
        {
            var path = await PayrollKit.OpenedAsync(() => print.PrintDocumentAsync(doc, company, emp));
            // Collapses whitespace so that fragments match across line and cell breaks in the Word
            // text.
            var text = Regex.Replace(PayrollKit.DocxText(path), @"\s+", " ");
            // Only parentheses are escaped, so the contract's amount in words matches literally.
            // The dot and \s+ in the month prefix keep their regex meaning.
            failures.AddRange(expected[doc.Type].Where(s => !Regex.IsMatch(text, s.Replace("(", @"\(").Replace(")", @"\)"))).Select(s => $"{doc.Type}: {s}"));
            // A leftover {{ means a template field was never filled. The interpolated message ends
            // in {{ because doubled braces stand for single ones.
            if (text.Contains("{{")) failures.Add($"{doc.Type}: {{{{");
            // Certificates have one table row per month of the period.
            if (doc.Type is DocumentType.SalaryCertificate or DocumentType.IncomeCertificateSubsidy or DocumentType.InsuranceCertificate
                && Regex.Matches(PayrollKit.DocxText(path), @"^(січень|лютий|березень|квітень|травень|червень|липень|серпень|вересень|жовтень|листопад|грудень) 2026", RegexOptions.Multiline).Count != 12)
                failures.Add($"{doc.Type}: 12 month rows");
            // The contract underlines the chosen kind of job.
            if (doc.Type == DocumentType.EmploymentContract)
            {
                // Opens the printed file read-only. It is disposed at the end of this block.
                using var word = WordprocessingDocument.Open(path, false);
                // Collects the text of every run that has an underline property set.
                var underlined = word.MainDocumentPart!.Document!.Body!.Descendants<Run>().Where(r => r.RunProperties?.Underline != null).Select(r => r.InnerText);
                // The main job's text must be underlined, and the part-time option's text must not
                // be.
                if (!underlined.Any(t => t.Contains("за основним місцем роботи")) || underlined.Any(t => t.Contains("за сумісництвом")))
                    failures.Add("EmploymentContract: underline");
            }
        }
        // An empty list means every document printed all its fragments, had no placeholders, and
        // the certificates and contract passed their extra checks.
        Assert.Empty(failures);
    }
}

/// <summary>Screen and output helpers of the HR tests.</summary>
internal static class HrKit
{
    /// <summary>Clicks the button whose title or text (spaces aside) is <paramref name="button"/>, else the first whose text starts with it.</summary>
    public static async Task ClickAsync<T>(IRenderedComponent<T> cut, string button, string within = "") where T : IComponent
    {
        // The wanted text is flattened once and compared with each button's flattened text.
        var flat = PayrollKit.Flat(button);
        // A title or exact text match is tried first, and a prefix match is the fallback. The
        // within argument narrows the search with a CSS scope, such as the modal.
        AngleSharp.Dom.IElement? Find() => cut.FindAll(within + " button").FirstOrDefault(b => b.GetAttribute("title") == button || PayrollKit.Flat(b.TextContent) == flat)
            ?? cut.FindAll(within + " button").FirstOrDefault(b => PayrollKit.Flat(b.TextContent).StartsWith(flat));
        // ActAsync receives the finder itself along with the click to apply to whatever it finds.
        await PayrollKit.ActAsync(cut, Find, b => b.Click());
    }

    /// <summary>Clicks the button titled <paramref name="title"/> in the table row that holds <paramref name="rowText"/>.</summary>
    public static async Task RowClickAsync<T>(IRenderedComponent<T> cut, string rowText, string title) where T : IComponent
    {
        // Takes the first row that contains the text and also has a button with that title. Rows
        // that contain the text but lack the button are skipped.
        AngleSharp.Dom.IElement? Find() => cut.FindAll("tr").Where(r => r.TextContent.Contains(rowText))
            .Select(r => r.QuerySelector($"button[title='{title}']")).FirstOrDefault(b => b != null);
        await PayrollKit.ActAsync(cut, Find, b => b.Click());
    }

    /// <summary>Types into the element (input or change event, whichever it listens to); "selector >> n" takes the n-th match.</summary>
    public static Task SetAsync<T>(IRenderedComponent<T> cut, string selector, string value) where T : IComponent
    {
        // A selector such as "input >> 1" splits into the CSS part and an index. Without the
        // suffix the first match is used.
        var parts = selector.Split(" >> ");
        var n = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        return PayrollKit.ActAsync(cut, () => cut.FindAll(parts[0]).ElementAtOrDefault(n), e =>
        {
            // bunit markup marks a bound oninput handler with this attribute. Elements without it
            // get a change event instead.
            if (e.HasAttribute("blazor:oninput")) e.Input(value);
            else e.Change(value);
        });
    }

    /// <summary>The document modal fills itself asynchronously; its basis text is the last thing it sets.</summary>
    public static void WaitForNotes<T>(IRenderedComponent<T> cut, string start) where T : IComponent =>
        cut.WaitForAssertion(() => Assert.StartsWith(start, cut.FindAll(".app-modal-dialog input").Last().GetAttribute("value") ?? ""), PayrollKit.Wait);

    /// <summary>A service read inside a wait: run off the renderer's thread, whose context the service's awaits would need.</summary>
    public static T Sync<T>(Func<Task<T>> read) => Task.Run(read).GetAwaiter().GetResult();
}

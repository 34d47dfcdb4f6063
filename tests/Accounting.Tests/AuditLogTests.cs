/*
 * Exercises the audit log in two ways: through the rendered AuditLogsTab and through
 * AuditLogService directly. The first test saves 51 Z-reports and edits one of them, so the log
 * runs past one page of 50. It then drives the tab's paging, its entity and action dropdowns, the
 * modal that shows the changed field, and the text search with its reset. The second test takes
 * one Z-report through create, trash, restore, trash and hard delete. It checks that the service
 * returns those five actions in order, and it checks the day filter, the value search and the
 * distinct entity list.
 */
using ElbeDor.Components.Features.Settings;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;

namespace ElbeDor.Tests;

[Collection("App")]
public class AuditLogTests(AppFixture app)
{
    /// <summary>
    /// Upper limit for each WaitForAssertion below. The tab loads its data asynchronously, so each
    /// assertion is retried until it passes or this much time has gone.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Audit_log_lists_filters_pages_and_shows_the_field_diff()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        var zreports = app.Get<ZReportService>();
        // 51 reports saved at once are 51 entries: with the company's, more than one page of 50.
        await zreports.SaveZReportsAsync(Enumerable.Range(1, 51).Select(i => new ZReport
            { CompanyId = company.Id, FiscalNumber = $"Z{i}", ReportDate = new DateTime(2025, 1, 1).AddDays(i), CashAmount = 100, TotalAmount = 100 }).ToList());
        // Z7 is chosen so that exactly one of the 51 reports gains an edit entry. Its CashAmount
        // goes from 100 to 250, which is the change the diff modal must show later.
        var edited = (await zreports.GetZReportsAsync(company.Id)).First(z => z.FiscalNumber == "Z7");
        edited.CashAmount = 250;
        // Saving the edited report adds one more entry: 51 creates, 1 edit and the company's entry
        // make 53, which is still two pages.
        await zreports.SaveZReportsAsync(new() { edited });

        await using var ctx = app.Render();
        var tab = ctx.Render<AuditLogsTab>();
        // Runs the click on the renderer's dispatcher and presses the first button that matches
        // the predicate, so each predicate must single out the intended button.
        Task Click(Func<AngleSharp.Dom.IElement, bool> which) => tab.InvokeAsync(() => tab.FindAll("button").First(which).Click());
        // Joins the text of the top-level nodes without tags. The event count and the page label
        // can then be matched as one string even when they sit in separate elements.
        string Text() => string.Concat(tab.Nodes.Select(n => n.TextContent));
        tab.WaitForAssertion(() => Assert.Contains("(Сторінка 1 з 2)", tab.Markup), Wait);
        // The first page holds exactly 50 rows, the page size.
        Assert.Equal(50, tab.FindAll("tbody tr").Count);
        await Click(b => b.InnerHtml.Contains("bi-chevron-right"));
        tab.WaitForAssertion(() => Assert.Contains("(Сторінка 2 з 2)", tab.Markup), Wait);

        // The third select is the entity filter. Z-report alone leaves 51 creates plus 1 edit, 52
        // entries, so there are still two pages.
        await tab.InvokeAsync(() => tab.FindAll("select")[2].Change("Z-звіт"));
        tab.WaitForAssertion(() => Assert.Contains("Всього подій: 52 (Сторінка 1 з 2)", Text()), Wait);
        // The second select is the action filter. Combined with the entity filter, only the Z7
        // edit remains.
        await tab.InvokeAsync(() => tab.FindAll("select")[1].Change("Редагування"));
        tab.WaitForAssertion(() => Assert.Single(tab.FindAll("tbody tr")), Wait);
        await Click(b => b.GetAttribute("title") == "Переглянути змінені поля");
        tab.WaitForAssertion(() => Assert.Contains("Деталі змін: Z-звіт", tab.Markup), Wait);
        // The cash row of the diff holds the old and new values. Both are formatted with N2 in the
        // current culture, so the check does not depend on the decimal separator.
        var diff = tab.FindAll("tr").First(r => r.TextContent.Contains("Готівка")).TextContent;
        Assert.Contains(100m.ToString("N2"), diff);
        Assert.Contains(250m.ToString("N2"), diff);
        await Click(b => b.TextContent.Trim() == "Закрити");
        // Checked at once, without waiting, because Click awaits the dispatched click before
        // returning.
        Assert.DoesNotContain("Деталі змін", tab.Markup);

        await tab.InvokeAsync(() => tab.Find("input[type=text]").Input("немає-такого"));
        tab.WaitForAssertion(() => Assert.Empty(tab.FindAll("tbody tr")), Wait);
        // The reset clears the search and both filters, so the two-page list returns.
        await Click(b => b.TextContent.Contains("Скинути"));
        tab.WaitForAssertion(() => Assert.Contains("(Сторінка 1 з 2)", tab.Markup), Wait);
    }

    [Fact]
    public async Task Audit_log_names_trash_restore_and_delete_and_filters_by_day_and_text()
    {
        await app.SignUpAsync();
        var company = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup3_5Pct);
        var zreports = app.Get<ZReportService>();
        await zreports.SaveZReportsAsync(new() { new ZReport { CompanyId = company.Id, FiscalNumber = "777", ReportDate = new DateTime(2025, 5, 5), CashAmount = 300, TotalAmount = 300 } });
        var id = (await zreports.GetZReportsAsync(company.Id)).Single().Id;
        // Create, trash, restore, trash and hard delete give five entries for the same entity id.
        await zreports.SoftDeleteZReportsAsync(new() { id });
        await zreports.RestoreZReportsAsync(new() { id });
        await zreports.SoftDeleteZReportsAsync(new() { id });
        await zreports.HardDeleteZReportsAsync(new() { id });

        var audit = app.Get<AuditLogService>();
        // Items come newest first, so they are reversed to compare against the order of the calls.
        var logs = (await audit.GetLogsAsync(new(EntityName: "Z-звіт"))).Items;
        Assert.Equal(new[] { "Створення", "В корзину", "Відновлено", "В корзину", "Видалено остаточно" }, logs.Select(l => l.Action).Reverse());
        Assert.All(logs, l => Assert.Equal(id.ToString(), l.EntityId));
        // The day filter takes whole days; the search also looks inside the recorded values.
        var all = (await audit.GetLogsAsync(new())).TotalCount;
        // From and To both set to now still cover the whole day, so every entry written during the
        // test counts, the company's included.
        Assert.Equal(all, (await audit.GetLogsAsync(new(FromDate: DateTime.UtcNow, ToDate: DateTime.UtcNow))).TotalCount);
        // A To date of yesterday matches nothing, because every entry here was written today.
        Assert.Equal(0, (await audit.GetLogsAsync(new(ToDate: DateTime.UtcNow.AddDays(-1)))).TotalCount);
        Assert.Equal(2, (await audit.GetLogsAsync(new(SearchQuery: "777"))).TotalCount);
        Assert.Equal(new[] { "Z-звіт", "Підприємство" }, await audit.GetDistinctEntitiesAsync());
    }
}

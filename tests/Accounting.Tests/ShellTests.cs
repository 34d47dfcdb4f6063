/*
 * Drives the team, subscription, company-limit, shell, offline and home screens through bUnit
 * renders of the real components backed by the shared AppFixture services. A test usually signs up
 * a fresh account, prepares data through services, renders components in one context from
 * app.Render(), then finds and clicks markup on the renderer's thread via On and waits with
 * WaitForAssertion up to Wait. Launcher requests are read by redirecting Console.Error. Tests
 * touch process-wide state (stderr, the MAUISTUB_NETWORK variable, the Api:BaseUrl setting,
 * Preferences); the first three are put back in finally blocks.
 */
using AngleSharp.Dom;
using ElbeDor.Components.Features.Settings;
using ElbeDor.Components.Pages;
using ElbeDor.Components.Shared;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

namespace ElbeDor.Tests;

/// <summary>Team, subscription, the shell around every screen, and the home page.</summary>
[Collection("App")]
public class ShellTests(AppFixture app)
{
    /// <summary>
    /// Upper bound for each WaitForAssertion in this class; a check still failing after ten seconds
    /// fails the test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Text matches as a substring, so a prefix such as "Оплатити через Monobank (590" finds the
    /// full label, while a title must match exactly; First throws when nothing matches, so call it
    /// only after the button is known to be rendered.
    /// </summary>
    private static IElement Button(IRenderedComponent<IComponent> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text) || b.GetAttribute("title") == text);

    /// <summary>Finds and acts on the renderer's thread, so no render comes between (the screens re-render from service events).</summary>
    private static Task On(IRenderedComponent<IComponent> cut, Action act) => cut.InvokeAsync(act);

    /// <summary>
    /// The first row whose text contains the value wins, so callers pass something unique to one
    /// row, such as the viewer's generated email.
    /// </summary>
    private static IElement Row(IRenderedComponent<IComponent> cut, string text) =>
        cut.FindAll("tr").First(r => r.TextContent.Contains(text));

    /// <summary>Pays a plan as a test may: an invoice, then the test payment the servers allow here.</summary>
    private async Task PayAsync(string planId)
    {
        var billing = app.Get<BillingService>();
        // The invoice is dereferenced without a check; an unknown plan id gives null here, as the
        // payment-error test shows, and would throw.
        var invoice = await billing.InitiatePaymentAsync(planId, SubscriptionPeriodType.Monthly);
        Assert.True(await billing.SimulatePaymentAsync(invoice.InvoiceId));
    }

    /// <summary>
    /// A second company, a FOP with its own tax id and document prefix, saved with an empty KVED
    /// list; two companies let the tests exceed the one-company limit of the smaller plan.
    /// </summary>
    private Task SecondCompanyAsync()
    {
        var company = new Company
        {
            CompanyType = CompanyType.Fop, TaxSystem = TaxSystemType.SingleTaxGroup3_5Pct, Name = "ФОП Мельник Олена Іванівна",
            TaxId = "3023456789", DocumentPrefix = "ML", Address = "м. Львів, пл. Ринок, 1", RegistrationDate = new DateTime(2024, 3, 1),
            Person = new Person { LastName = "Мельник", FirstName = "Олена", Patronymic = "Іванівна", TaxId = "3023456789" },
        };
        return app.Get<CompanyService>().SaveCompanyAsync(company, new List<CompanyKved>());
    }

    /// <summary>Clicks and waits for the launcher stand-in to be asked to open <paramref name="target"/> (it writes to stderr).</summary>
    private static async Task LaunchesAsync(IRenderedComponent<IComponent> cut, Action click, string target)
    {
        var output = new StringWriter();
        var error = Console.Error;
        Console.SetError(output);
        try
        {
            await On(cut, click);
            // Polled because the launcher may be asked after the click returns; Contains lets a
            // prefix such as the servers URL plus "/pay/" match whatever invoice path follows.
            cut.WaitForAssertion(() => Assert.Contains("[Launcher] open " + target, output.ToString()), Wait);
        }
        finally { Console.SetError(error); }
    }

    [Fact]
    public async Task Team_owner_adds_blocks_and_removes_members_a_viewer_saves_nothing_and_a_member_switches_in()
    {
        var auth = app.Get<AuthService>();
        // The member signs up first with her own organisation; the next sign-up leaves the owner
        // of a second organisation logged in, and that owner adds her.
        var member = await app.SignUpAsync("Коваль Іванна Петрівна", "ФОП Коваль");
        await app.SignUpAsync();
        // A fresh Guid keeps the email unique, so a rerun against the same servers does not
        // collide with an existing account.
        var viewer = $"v{Guid.NewGuid():N}@firm.example";
        await using var ctx = app.Render();
        IRenderedComponent<IComponent> tab = ctx.Render<TeamManagementTab>();
        foreach (var (name, email, role) in new[] { ("Коваль Іванна Петрівна", member, UserRole.Accountant),
                     ("Бондар Андрій", viewer, UserRole.Viewer), ("Тимчасовий Гість", $"t{Guid.NewGuid():N}@firm.example", UserRole.Viewer) })
        {
            // The "Це ви" marker on the owner's own row shows the table has loaded before the add
            // form is opened.
            tab.WaitForAssertion(() => Assert.Contains("Це ви", tab.Markup), Wait);
            await On(tab, () => Button(tab, "Додати співробітника").Click());
            await On(tab, () => tab.Find("input[placeholder='Іванна Коваль']").Change(name));
            await On(tab, () => tab.Find("input[type=email]").Change(email));
            await On(tab, () => tab.Find("input[type=password]").Change("viewpass1"));
            // The select takes the enum member's name as its value.
            await On(tab, () => tab.Find("select").Change(role.ToString()));
            await On(tab, () => Button(tab, "Надати доступ").Click());
            tab.WaitForAssertion(() => Assert.Contains(tab.FindAll("tr"), r => r.TextContent.Contains(email)), Wait);
        }
        // Blocking and unblocking swap the row's button title, so each click first waits for the
        // status that shows the previous click took effect.
        await On(tab, () => Row(tab, viewer).QuerySelector("button[title='Заблокувати доступ']")!.Click());
        tab.WaitForAssertion(() => Assert.Contains("Заблокований", Row(tab, viewer).TextContent), Wait);
        await On(tab, () => Row(tab, viewer).QuerySelector("button[title='Розблокувати доступ']")!.Click());
        tab.WaitForAssertion(() => Assert.Contains("Активний", Row(tab, viewer).TextContent), Wait);
        await On(tab, () => Row(tab, "Тимчасовий Гість").QuerySelector("button[title='Видалити з команди']")!.Click());
        // Removal asks for confirmation; the row disappears only after this second click.
        await On(tab, () => Button(tab, "Так, видалити").Click());
        tab.WaitForAssertion(() => Assert.DoesNotContain("Тимчасовий Гість", tab.Markup), Wait);

        // A Viewer's changes are refused by the database context itself.
        auth.Logout();
        await auth.LoginAsync(viewer, "viewpass1");
        Assert.Equal(UserRole.Viewer, auth.UserRole);
        // The refusal comes from the database context itself, so even a service call made outside
        // the screens fails for a Viewer.
        Assert.Contains("Дія заблокована", (await Assert.ThrowsAsync<InvalidOperationException>(() => app.CreateCompanyAsync())).Message);

        // The member still signs in to her own organisation and switches to the one she was added to, as an Accountant.
        auth.Logout();
        await auth.LoginAsync(member, "secret123");
        Assert.Equal("ФОП Коваль", auth.TenantName);
        // Switching changes the session's tenant and role together; here she becomes an Accountant
        // in the owner's organisation.
        await auth.SwitchTenantAsync(auth.AvailableTenants.Single(t => t.TenantName == "ТОВ «Мрія»").TenantId);
        Assert.Equal((UserRole.Accountant, "ТОВ «Мрія»"), (auth.UserRole, auth.TenantName));
        // An Accountant may not add team members, so the service throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.Get<TenantTeamService>().AddTeamMemberAsync("Гість", "g@firm.example", "secret123", UserRole.Viewer));
    }

    [Fact]
    public async Task Subscription_shows_plans_opens_an_unpaid_invoice_and_refuses_a_second_company()
    {
        await app.SignUpAsync();
        await app.CreateCompanyAsync();
        await using var ctx = app.Render();
        // The toast container shares the context with the tab, so toasts raised by the tab's
        // services appear in its markup.
        IRenderedComponent<IComponent> toasts = ctx.Render<ToastContainer>();
        IRenderedComponent<IComponent> tab = ctx.Render<SubscriptionTab>();
        tab.WaitForAssertion(() => Assert.Contains("Професійний", tab.Markup), Wait);
        Assert.Contains("до 1 підприємства", tab.Markup);

        await LaunchesAsync(tab, () => Button(tab, "Оплатити через Monobank (590").Click(), app.ServersUrl + "/pay/");
        Assert.Contains("Рахунок сформовано", toasts.Markup);
        var billing = app.Get<BillingService>();
        await billing.RefreshAsync();
        // Opening an invoice does not buy a plan; after a refresh there is still no plan id.
        Assert.Null(billing.CurrentStatus.PlanId);

        IRenderedComponent<IComponent> page = ctx.Render<CompaniesPage>();
        // Waiting for the existing company's code ensures the list loaded before the add button is
        // clicked.
        page.WaitForAssertion(() => Assert.Contains("41234567", page.Markup), Wait);
        await On(page, () => Button(page, "Додати підприємство").Click());
        toasts.WaitForAssertion(() => Assert.Contains("доступно максимум 1 підприємств", toasts.Markup), Wait);
        // The limit check stops the new-company form from opening at all.
        Assert.DoesNotContain("Нове підприємство", page.Markup);
    }

    [Fact]
    public async Task Payment_errors_come_back_as_a_toast_and_leave_the_plan_as_it_was()
    {
        await app.SignUpAsync();
        var billing = app.Get<BillingService>();
        await using var ctx = app.Render();
        IRenderedComponent<IComponent> toasts = ctx.Render<ToastContainer>();
        // An unknown plan id yields no invoice and an unknown invoice id yields false; each
        // failure raises its own toast, and the company limit stays at one.
        Assert.Null(await billing.InitiatePaymentAsync("gold", SubscriptionPeriodType.Monthly));
        Assert.False(await billing.SimulatePaymentAsync("no-such-invoice"));
        toasts.WaitForAssertion(() => Assert.Contains("Помилка створення інвойсу", toasts.Markup), Wait);
        Assert.Contains("Помилка емуляції", toasts.Markup);
        Assert.Equal(1, billing.GetMaxAllowedCompanies());
    }

    [Fact]
    public async Task Excess_companies_modal_archives_companies_when_a_smaller_plan_is_paid()
    {
        await app.SignUpAsync();
        // Paying the larger plan first allows two companies; paying the smaller plan afterwards
        // leaves one too many, which opens the adaptation modal once the routes render.
        await PayAsync("business");
        await app.CreateCompanyAsync();
        await SecondCompanyAsync();
        await PayAsync("start");
        await using var ctx = app.Render();
        IRenderedComponent<IComponent> cut = ctx.Render<Components.Routes>();
        cut.WaitForAssertion(() => Assert.Contains("Оновлення тарифу: адаптація підприємств", cut.Markup), Wait);
        // With nothing selected the archive button is disabled and its count reads zero.
        Assert.True(Button(cut, "Заархівувати обрані (0)").HasAttribute("disabled"));
        await On(cut, () => Row(cut, "Мельник Олена Іванівна").QuerySelector("input[type=checkbox]")!.Change(true));
        await On(cut, () => Button(cut, "Заархівувати обрані (1)").Click());
        cut.WaitForAssertion(() => Assert.DoesNotContain("адаптація підприємств", cut.Markup), Wait);
        // The archived company drops out of GetCompaniesAsync, so exactly one company is left.
        Assert.Equal("ТОВ «Мрія»", Assert.Single(await app.Get<CompanyService>().GetCompaniesAsync()).Name);
    }

    [Fact]
    public async Task Shell_keeps_tabs_per_company_switches_theme_and_sidebar_and_opens_support()
    {
        await app.SignUpAsync();
        await PayAsync("business");
        await app.CreateCompanyAsync();
        await SecondCompanyAsync();
        await using var ctx = app.Render();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        IRenderedComponent<IComponent> cut = ctx.Render<Components.Routes>();
        // Joins tab titles with "|", for example "Головна|Підприємства" after opening the
        // companies page.
        string Tabs() => string.Join("|", cut.FindAll(".chrome-tab-title").Select(t => t.TextContent));
        async Task Pick(string company)
        {
            // Opens the company picker card and chooses the first dropdown entry whose text
            // contains the given name.
            await On(cut, () => cut.Find(".company-workspace-card").Click());
            await On(cut, () => cut.FindAll(".company-search-dropdown button").First(b => b.TextContent.Contains(company)).Click());
        }
        cut.WaitForAssertion(() => Assert.Equal("Головна", Tabs()), Wait);
        await cut.InvokeAsync(() => nav.NavigateTo("/companies"));
        cut.WaitForAssertion(() => Assert.Equal("Головна|Підприємства", Tabs()), Wait);
        await Pick("Мельник");
        // Tabs are kept per company: the second company starts with only the home tab, and
        // switching back restores the companies tab and its address.
        cut.WaitForAssertion(() => Assert.Equal("Головна", Tabs()), Wait);
        await Pick("Мрія");
        cut.WaitForAssertion(() => Assert.Equal("Головна|Підприємства", Tabs()), Wait);
        Assert.EndsWith("/companies", nav.Uri);
        // Index 1 is the companies tab; once it closes no close buttons remain and navigation
        // falls back to the root.
        await On(cut, () => cut.FindAll(".chrome-tab-close")[1].Click());
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".chrome-tab-close")), Wait);
        Assert.EndsWith("/", nav.Uri);

        await On(cut, () => Button(cut, "Темна тема").Click());
        Assert.NotEmpty(cut.FindAll(".app-layout-root.app-dark-mode"));
        await On(cut, () => Button(cut, "Світла тема").Click());
        // The theme choice persists in Preferences, so after switching to light the stored flag
        // reads false even though the default asked for is true.
        Assert.False(Preferences.Default.Get("is_dark_mode", true));
        await On(cut, () => cut.Find(".header-toggle-btn").Click());
        Assert.NotEmpty(cut.FindAll(".sidebar.collapsed"));

        // The profile badge must read 1 before the support button is used; the expected launch
        // address carries the user's external id.
        cut.WaitForAssertion(() => Assert.Equal("1", cut.Find(".user-profile-box .badge").TextContent.Trim()), Wait);
        await LaunchesAsync(cut, () => Button(cut, "Підтримка в Telegram").Click(),
            $"https://t.me/RenroRo_Support_bot?start=u_{app.Get<TenantProvider>().UserExternalId:N}_v_");
        Assert.Null(await app.Get<UpdateService>().CheckForUpdatesAsync());
    }

    [Fact]
    public async Task Offline_bar_shows_without_network_and_its_retry_hides_it_once_back()
    {
        var network = app.Get<NetworkStatusService>();
        await using var ctx = app.Render();
        IRenderedComponent<IComponent> bar = ctx.Render<OfflineAlertBar>();
        try
        {
            // The MAUI stub reads this variable for connectivity; the finally block sets it back
            // to online so the retry below can succeed.
            Environment.SetEnvironmentVariable("MAUISTUB_NETWORK", "none");
            await network.CheckConnectivityAsync();
            bar.WaitForAssertion(() => Assert.Contains("Немає зв'язку з хмарною базою даних", bar.Markup), Wait);
        }
        finally { Environment.SetEnvironmentVariable("MAUISTUB_NETWORK", "internet"); }
        await On(bar, () => bar.Find("button").Click());
        bar.WaitForAssertion(() => Assert.Empty(bar.Markup.Trim()), Wait);

        // With the device online, a cloud gateway that does not answer is offline too.
        var config = app.Get<Microsoft.Extensions.Configuration.IConfiguration>();
        // Port 1 on loopback does not answer, so the check reports offline although the device
        // reports a network; the setting is restored straight after.
        config["Api:BaseUrl"] = "http://127.0.0.1:1/";
        try { Assert.False(await network.CheckConnectivityAsync()); }
        finally { config["Api:BaseUrl"] = app.ServersUrl + "/"; }
        // The bar stays up after the setting is restored until the retry button checks again.
        bar.WaitForAssertion(() => Assert.Contains("Немає зв'язку з хмарною базою даних", bar.Markup), Wait);
        await On(bar, () => bar.Find("button").Click());
        bar.WaitForAssertion(() => Assert.Empty(bar.Markup.Trim()), Wait);
    }

    [Fact]
    public async Task Home_greets_through_the_language_model_shows_fop_limits_and_opens_quick_actions()
    {
        await app.SignUpAsync();
        var fop = await app.CreateCompanyAsync(CompanyType.Fop, TaxSystemType.SingleTaxGroup2);
        await using var ctx = app.Render();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        IRenderedComponent<IComponent> home = ctx.Render<HomePage>();
        home.WaitForAssertion(() => Assert.Contains("У межах норми", home.Find(".fop-limit-row").TextContent), Wait);
        await On(home, () => Button(home, "Оновити побажання").Click());
        // Only a reply of the language model is kept as the day's wish.
        home.WaitForAssertion(() => Assert.Equal(Preferences.Default.Get("ai_greeting_cached_wish", "-"), home.Find(".page-subtitle span").TextContent), Wait);
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Preferences.Default.Get("ai_greeting_cached_date", ""));

        await On(home, () => Button(home, "Книга доходів").Click());
        Assert.EndsWith("/income-book", nav.Uri);
        await home.InvokeAsync(() => nav.NavigateTo("/"));
        // Clicking the limit row makes the FOP the current company and opens its income book.
        await On(home, () => home.Find(".fop-limit-row").Click());
        Assert.Equal((fop.Id, true), (app.Get<CompanyContextService>().CurrentCompanyId!.Value, nav.Uri.EndsWith("/income-book")));
    }
}

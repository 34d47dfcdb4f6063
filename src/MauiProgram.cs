using ElbeDor.Data;
using ElbeDor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Http;
using Microsoft.EntityFrameworkCore;
using Syncfusion.Blazor;
using Syncfusion.Licensing;
using QuestPDF.Infrastructure;   
using Sentry.Maui;               

namespace ElbeDor;

/// <summary>
/// Sets up the whole app: process culture, component licences, configuration, WebView handlers, the
/// DI container and error monitoring.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// The steps that change the culture, the WebView environment and licences run before
    /// MauiApp.CreateBuilder, so they are in place before any service or view is created.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        // WebView2 reads this variable when it creates its browser process, so it has to be set
        // before the Blazor WebView is built. Otherwise the page locale does not follow the uk-UA
        // culture.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--lang=uk");

        var cultureInfo = new System.Globalization.CultureInfo("uk-UA");

        // The default cultures apply to threads started later. The two Current* lines below apply
        // to the thread running startup. Both are needed so dates and decimals format as uk-UA
        // everywhere.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        System.Globalization.CultureInfo.CurrentCulture = cultureInfo;
        System.Globalization.CultureInfo.CurrentUICulture = cultureInfo;

        // 1. Ліцензія для безкоштовного пакету QuestPDF
        QuestPDF.Settings.License = LicenseType.Community; 
    
        // 2. Ліцензія для Syncfusion
        SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

        var builder = MauiApp.CreateBuilder();
        
        // With optional false, a missing appsettings.json throws here and the app does not start.
        // The file is looked up next to the executable, not in the working directory.
        builder.Configuration.SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular"))
            .ConfigureMauiHandlers(handlers =>
            {
                // CoreWebView2 exists only after CoreWebView2Initialized fires, so the zoom
                // settings must be applied inside that handler. Setting them directly on the
                // mapper would find no CoreWebView2 to change.
                BlazorWebViewHandler.BlazorWebViewMapper.AppendToMapping("DisableZoom", (handler, view) =>
                {
                    // Синхронізуємо властивість безпосередньо на "нативний" WebView2 (тільки Windows)
                    handler.PlatformView.CoreWebView2Initialized += (s, e) =>
                    {
                        handler.PlatformView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                        handler.PlatformView.CoreWebView2.Settings.IsPinchZoomEnabled = false; // Забороняє зум пальцями на дотикових екранах
                    };
                });
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<TenantProvider>();
        builder.Services.AddSingleton<NetworkStatusService>();

        // This configure delegate runs each time a "ElbeDorApi" client is created, so it reads the
        // tenant's URL when the client is created, not once at startup. ApiBaseUrl must be an
        // absolute URI, or the Uri constructor throws when the client is created.
        builder.Services.AddHttpClient("ElbeDorApi", (sp, client) =>
        {
            var tenantProvider = sp.GetRequiredService<TenantProvider>();
            client.BaseAddress = new Uri(tenantProvider.ApiBaseUrl); 
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        builder.Services.AddSingleton<ElbeDorApiClient>();
        builder.Services.AddSingleton<CompanyContextService>();
        builder.Services.AddSingleton<AuthService>();
        // The factory is a singleton and hands out a new AppDbContext on each call. Callers own
        // each context and must dispose it.
        builder.Services.AddSingleton<IDbContextFactory<AppDbContext>, DynamicTenantDbContextFactory>();
        builder.Services.AddScoped<CompanyService>();
        builder.Services.AddScoped<CounterpartyService>();
        builder.Services.AddScoped<NomenclatureService>();
        builder.Services.AddScoped<UnitOfMeasureService>();
        // Singletons such as this one live for the whole app. They must not take scoped services
        // like CompanyService in their constructors.
        builder.Services.AddSingleton<ProfessionService>();
        builder.Services.AddSingleton<BankService>();      
        builder.Services.AddScoped<PrimaryDocumentService>();
        builder.Services.AddScoped<DocumentRegistryService>();
        builder.Services.AddScoped<IncomeBookService>();
        builder.Services.AddScoped<TaxService>();
        builder.Services.AddSingleton<TaxRateProvider>(); // Системний довідник (доступний для всіх)

        // Реєстрація оновлення інфляції
        builder.Services.AddScoped<InflationSyncService>();
        builder.Services.AddScoped<AuditLogService>();
        builder.Services.AddScoped<PeriodClosingService>();

        // Бізнес-сервіси обробки виписок
        builder.Services.AddScoped<BankStatementService>();
        builder.Services.AddScoped<BankImportService>();
        
        builder.Services.AddScoped<ZReportService>();
        builder.Services.AddScoped<ZReportImportService>();
        
        // Сервіси онлайн-синхронізації з API (бізнес-процеси)
        builder.Services.AddScoped<ElbeDor.Services.BankSync.MonobankSyncProvider>();
        builder.Services.AddScoped<ElbeDor.Services.BankSync.PrivatBankSyncProvider>();
        builder.Services.AddScoped<ElbeDor.Services.BankSync.BankSyncService>();
        
        // Сервіси HR та Payroll (Кар'єра, кадри, А-ча відомість)
        builder.Services.AddScoped<ElbeDor.Services.EmployeeService>();
        builder.Services.AddScoped<ElbeDor.Services.Payroll.SalaryCalculationService>();
        builder.Services.AddScoped<ElbeDor.Services.Payroll.VacationCalculationService>();
        builder.Services.AddScoped<ElbeDor.Services.Payroll.IndexationCalculationService>();
        builder.Services.AddScoped<ElbeDor.Services.Payroll.AlimonyCalculationService>();
        builder.Services.AddScoped<ElbeDor.Services.HrDocumentDependencyService>();
        builder.Services.AddScoped<ElbeDor.Services.Payroll.TimesheetService>();
        builder.Services.AddScoped<ElbeDor.Services.XmlTemplates.DpsNotificationXmlService>();
        builder.Services.AddScoped<ElbeDor.Services.XmlTemplates.UnifiedReportDataService>();
        builder.Services.AddScoped<ElbeDor.Services.XmlTemplates.UnifiedReportXmlService>();
        builder.Services.AddSingleton<ElbeDor.Services.Export.IDocumentConverterService, ElbeDor.Services.Export.SyncfusionDocumentConverterService>();
        
        // Сервіс сповіщень про оновлення платформи
        builder.Services.AddSingleton<AppNotifierService>();

        // Сервіси ШІ-Асистента
        builder.Services.AddSingleton<AiGreetingService>();
        builder.Services.AddSingleton<ToastService>();

        // Сервіс друку кадрових документів
        builder.Services.AddScoped<HrDocumentPrintService>();

        // Сервіс керування командою та ліцензіями
        builder.Services.AddScoped<TenantTeamService>();

        // Реєстрація обробників атомарних змін кадрових документів
        builder.Services.AddSingleton<ElbeDor.Services.HrDocumentAppliers.IHrDocumentStateApplier, ElbeDor.Services.HrDocumentAppliers.HireOrderApplier>();
        builder.Services.AddSingleton<ElbeDor.Services.HrDocumentAppliers.IHrDocumentStateApplier, ElbeDor.Services.HrDocumentAppliers.SalaryIncreaseOrderApplier>();
        builder.Services.AddSingleton<ElbeDor.Services.HrDocumentAppliers.IHrDocumentStateApplier, ElbeDor.Services.HrDocumentAppliers.TransferOrderApplier>();
        builder.Services.AddSingleton<ElbeDor.Services.HrDocumentAppliers.IHrDocumentStateApplier, ElbeDor.Services.HrDocumentAppliers.AlimonyOrderApplier>();
        builder.Services.AddSingleton<ElbeDor.Services.HrDocumentAppliers.IHrDocumentStateApplier, ElbeDor.Services.HrDocumentAppliers.AlimonyStopOrderApplier>();
        builder.Services.AddSingleton<ElbeDor.Services.HrDocumentAppliers.IHrDocumentStateApplier, ElbeDor.Services.HrDocumentAppliers.DismissalOrderApplier>();

        // Сервіс листків непрацездатності (лікарняні)
        builder.Services.AddScoped<SickLeaveService>();

        // Сервіс посадових інструкцій
        builder.Services.AddScoped<JobDescriptionService>();

        // Сервіс Вхідних залишків (переносу початкового сальдо розрахунків із лицьових рахунків)
        builder.Services.AddScoped<ElbeDor.Services.Payroll.OpeningBalanceService>();

        // Сервіс присутності користувачів
        builder.Services.AddSingleton<PresenceService>();

        // Сервіс управління товарно-матеріальними запасами (ФІФО)
        builder.Services.AddScoped<StockService>();

        // Сервіс тихого оновлення
        builder.Services.AddSingleton<UpdateService>();

        // Registered before AddSyncfusionBlazor so that Syncfusion components resolve this
        // localizer for their built-in texts.
        builder.Services.AddSingleton(typeof(Syncfusion.Blazor.ISyncfusionStringLocalizer), typeof(ElbeDor.Services.SyncfusionLocalizer));
        builder.Services.AddScoped<WorkspaceOrchestrator>();
        builder.Services.AddSyncfusionBlazor();


        // Ініціалізація Sentry (Зовнішній моніторинг та логування)
        builder.UseSentry(options =>
        {
            options.Dsn = "https://publickey@sentry.example/1";
            options.Debug = false; // Вимкнути у продуктиві для швидкості
            // 1.0 sends every transaction. For example, 0.2 would keep about one in five.
            options.TracesSampleRate = 1.0; // 100% трасування транзакцій (щоб бачити швидкість роутингу)
            options.SendDefaultPii = false; // Не надсилати конфіденційну інформацію (комп'ютерні імена)
        });

        // Менеджер оплати та підписок (Monetization)
        builder.Services.AddSingleton<BillingService>();
        
        // After Build the service collection is frozen. Every registration must come before this
        // line.
        return builder.Build();
    }
}

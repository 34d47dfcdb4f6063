using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bunit;
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Npgsql;

namespace ElbeDor.Tests;

/// <summary>
/// The program as MauiProgram joins it, signed in against stubs/Servers (started as a process on a free port) and the
/// local PostgreSQL. One per test run; the tests that use it run one after another.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private static readonly string Root = FindRoot();
    private readonly ConcurrentQueue<string> _serverOutput = new();
    private Process? _servers;

    public string ServersUrl { get; private set; } = "";
    public string Work { get; } = Directory.CreateTempSubdirectory("accounting-tests-").FullName;
    public MauiApp App { get; private set; } = null!;
    public IServiceProvider Services => App.Services;
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var cfg = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(Root, "stubs", "Servers", "bin", cfg, "net10.0", "Servers.Stub.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--Servers:Port=0", $"--Servers:DataDir={Work}/servers", "--Billing:AllowTestPayments=true",
                     $"--Banks:DataFile={Path.Combine(Root, "stubs", "Servers", "data", "banks.sample.json")}", "--Gemini:ApiKey=test-key", "--Banks:PrivatPageSize=2" })
            psi.ArgumentList.Add(a);
        _servers = Process.Start(psi)!;
        var ready = new TaskCompletionSource<string>();
        _servers.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            _serverOutput.Enqueue(e.Data);
            var m = Regex.Match(e.Data, @"listening on (http://\S+)");
            if (m.Success) ready.TrySetResult(m.Groups[1].Value);
        };
        _servers.ErrorDataReceived += (_, e) => { if (e.Data != null) _serverOutput.Enqueue(e.Data); };
        _servers.BeginOutputReadLine();
        _servers.BeginErrorReadLine();
        _servers.EnableRaisingEvents = true;
        _servers.Exited += (_, _) => ready.TrySetException(new InvalidOperationException(string.Join('\n', _serverOutput)));
        ServersUrl = await ready.Task.WaitAsync(TimeSpan.FromSeconds(60));

        // The settings run.sh passes, as environment variables, and a private app-data folder for Preferences.
        var env = new Dictionary<string, string>
        {
            ["Api__BaseUrl"] = ServersUrl + "/",
            ["Gemini__ApiKey"] = "test-key",
            ["MauiStub__Redirect__api.monobank.ua"] = ServersUrl,
            ["MauiStub__Redirect__acp.privatbank.ua"] = ServersUrl,
            ["MauiStub__Redirect__tax-data.example"] = ServersUrl,
            ["MauiStub__Redirect__generativelanguage.googleapis.com"] = ServersUrl,
            ["MAUISTUB_NETWORK"] = "internet",
            ["MAUISTUB_NO_LAUNCH"] = "1",
            ["XDG_DATA_HOME"] = Path.Combine(Work, "data"),
            ["XDG_CACHE_HOME"] = Path.Combine(Work, "cache"),
        };
        foreach (var (k, v) in env) Environment.SetEnvironmentVariable(k, v);
        // As the program's start (WinUI.App) does before anything else; the sidebar reads the version through it.
        Velopack.VelopackApp.Build().Run();
        App = MauiProgram.CreateMauiApp();
    }

    private readonly ConcurrentDictionary<string, int> _codesTaken = new();

    /// <summary>The next e-mail code the cloud API stand-in wrote for this address, waiting for its line to be read.</summary>
    public async Task<string> CodeForAsync(string email)
    {
        var n = _codesTaken.AddOrUpdate(email, 1, (_, c) => c + 1);
        for (var i = 0; i < 100; i++)
        {
            var code = _serverOutput.Select(l => Regex.Match(l, $@"code for {Regex.Escape(email)}: (\d+)"))
                .Where(m => m.Success).Skip(n - 1).FirstOrDefault()?.Groups[1].Value;
            if (code != null) return code;
            await Task.Delay(100);
        }
        throw new InvalidOperationException("No code was written for " + email);
    }

    /// <summary>Registers a new owner with a new organisation (a fresh tenant database) and opens its workspace.</summary>
    public async Task<string> SignUpAsync(string fullName = "Шевченко Тарас Григорович", string organisation = "ТОВ «Мрія»")
    {
        var email = $"u{Guid.NewGuid():N}@firm.example";
        var auth = Get<AuthService>();
        await Get<WorkspaceOrchestrator>().ResetAsync();
        var result = await auth.RegisterAsync(email, "secret123", organisation, fullName);
        Assert.True(result.RequireEmailVerification);
        await auth.VerifyEmailAsync(email, await CodeForAsync(email));
        await Get<WorkspaceOrchestrator>().InitializeAsync();
        return email;
    }

    /// <summary>Saves a company through CompanyService and makes it the current one, as the company form and switcher do.</summary>
    public async Task<Company> CreateCompanyAsync(CompanyType type = CompanyType.LegalEntity, TaxSystemType tax = TaxSystemType.General)
    {
        var fop = type == CompanyType.Fop;
        var company = new Company
        {
            CompanyType = type, TaxSystem = tax, Name = fop ? "ФОП Бондар Андрій Миколайович" : "ТОВ «Мрія»",
            TaxId = fop ? "3012345678" : "41234567", DocumentPrefix = "MR", Address = "м. Київ, вул. Хрещатик, 1",
            DirectorPosition = fop ? null : "Директор", RegistrationDate = new DateTime(2024, 1, 10),
            Person = new Person { LastName = "Бондар", FirstName = "Андрій", Patronymic = "Миколайович", TaxId = fop ? "3012345678" : "2987654321" },
        };
        var companies = Get<CompanyService>();
        await companies.SaveCompanyAsync(company, new List<CompanyKved>());
        var context = Get<CompanyContextService>();
        context.RefreshList(await companies.GetCompaniesAsync());
        context.SetCompany(company.Id);
        return context.CurrentCompany!;
    }

    /// <summary>A bunit context whose services are the program's own.</summary>
    public BunitContext Render()
    {
        // Waits are for renders that follow database calls; a loaded machine needs more than bunit's default second.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(30);
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(Services);
        return ctx;
    }

    public async Task DisposeAsync()
    {
        App?.Dispose();
        if (_servers is { HasExited: false }) { _servers.Kill(true); await _servers.WaitForExitAsync(); }

        // The run's tenant databases and roles (names the stand-in made from [0-9a-f]) go, so runs don't pile them up.
        var store = Path.Combine(Work, "servers", "store.json");
        if (File.Exists(store))
        {
            NpgsqlConnection.ClearAllPools();
            await using var conn = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres");
            await conn.OpenAsync();
            foreach (var tenant in JsonDocument.Parse(await File.ReadAllTextAsync(store)).RootElement.GetProperty("Tenants").EnumerateArray())
            {
                var name = tenant.GetProperty("DatabaseName").GetString();
                if (string.IsNullOrEmpty(name)) continue;
                foreach (var sql in new[] { $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", $"DROP ROLE IF EXISTS \"{name}\"" })
                {
                    await using var cmd = new NpgsqlCommand(sql, conn);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        Directory.Delete(Work, true);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Accounting.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<AppFixture> { }

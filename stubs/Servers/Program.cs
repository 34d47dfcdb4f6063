// Stand-in for every outside server the program talks to, in one ASP.NET Core process on 127.0.0.1:
// its cloud API (CloudApi.cs, TeamApi.cs, BillingApi.cs, PresenceHub.cs), Monobank and PrivatBank (BankApis.cs),
// the tax-data host (TaxData.cs) and Gemini (Gemini.cs). The program reaches the outside hosts through the host
// stand-in's MauiStub:Redirect:<host> setting and the cloud API through Api:BaseUrl.
// Settings: Servers:Port (0 = a free port), Servers:DataDir, Servers:PostgresAdmin, Billing:AllowTestPayments,
// Banks:DataFile, Banks:PrivatPageSize, Gemini:ApiKey.
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Servers;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, builder.Configuration.GetValue("Servers:Port", 5080)));
builder.Services.AddSingleton<CloudStore>();
builder.Services.AddSingleton<TenantDatabases>();
builder.Services.AddSignalR();

var app = builder.Build();
app.MapCloudApi();
app.MapTeamApi();
app.MapBillingApi();
PresenceHub.MapPresenceHub(app);
app.MapBankApis();
app.MapTaxData();
app.MapGemini();

await app.StartAsync();
Console.WriteLine($"Servers.Stub listening on {app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()}");
await app.WaitForShutdownAsync();

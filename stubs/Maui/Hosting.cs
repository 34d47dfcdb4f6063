// Stand-in for Microsoft.Maui.Hosting (MauiApp, MauiAppBuilder and the builder extensions the program calls).
// MauiAppBuilder wraps an ASP.NET Core WebApplicationBuilder: what the program registers is what Blazor resolves
// when BlazorWebViewHost serves the app's BlazorWebView with Blazor Server.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp : IDisposable
    {
        internal MauiApp(WebApplication web) => Web = web;
        internal WebApplication Web { get; }
        public IServiceProvider Services => Web.Services;
        public IConfiguration Configuration => Web.Configuration;
        /// <summary>
        /// useDefaults is ignored, so the builder is always set up the same way.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
        public void Dispose() => ((IDisposable)Web).Dispose();
    }

    public sealed class MauiAppBuilder
    {
        internal WebApplicationBuilder Web { get; }

        internal MauiAppBuilder()
        {
            // Windows always has a Documents folder; .NET on Linux reports MyDocuments as "" until it exists.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
            Web = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = Environment.GetCommandLineArgs().Skip(1).ToArray(),
                ContentRootPath = AppContext.BaseDirectory,
            });
            Web.WebHost.UseStaticWebAssets();
            Web.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            // ASP.NET Core turns both checks on in the Development environment; here they are off
            // in every environment, so a singleton may take a scoped service without an error.
            Web.Host.UseDefaultServiceProvider(o => { o.ValidateScopes = false; o.ValidateOnBuild = false; });
            // MauiStub:Redirect:<host> = <base url> sends every IHttpClientFactory client's requests for <host> to that base.
            Web.Services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b =>
                b.AdditionalHandlers.Add(new RedirectHandler(b.Services.GetRequiredService<IConfiguration>()))));
        }

        public IServiceCollection Services => Web.Services;
        public ConfigurationManager Configuration => Web.Configuration;
        public ILoggingBuilder Logging => Web.Logging;
        public MauiApp Build() => new(Web.Build());
    }

    internal sealed class RedirectHandler(IConfiguration config) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var target = request.RequestUri is { IsAbsoluteUri: true } uri ? config[$"MauiStub:Redirect:{uri.Host}"] : null;
            if (!string.IsNullOrEmpty(target))
                request.RequestUri = new Uri(target.TrimEnd('/') + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    public interface IFontCollection { IFontCollection AddFont(string filename, string? alias = null); }
    public interface IMauiHandlersCollection : IServiceCollection { }

    public static class MauiAppBuilderExtensions
    {
        private sealed class Fonts : IFontCollection { public IFontCollection AddFont(string filename, string? alias = null) => this; }
        private sealed class Handlers : List<ServiceDescriptor>, IMauiHandlersCollection { }

        /// <summary>Fonts come from the page's CSS here, so nothing is registered.</summary>
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection> configure)
        {
            configure(new Fonts());
            return builder;
        }

        public static MauiAppBuilder ConfigureMauiHandlers(this MauiAppBuilder builder, Action<IMauiHandlersCollection> configure)
        {
            // Whatever handlers the program registers go into a list that is then dropped, so
            // unlike MAUI no view-to-handler mapping takes effect.
            configure(new Handlers());
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : Microsoft.Maui.Controls.Application
        {
            builder.Services.AddSingleton<Microsoft.Maui.Controls.Application, TApp>();
            return builder;
        }
    }
}

namespace Sentry.Maui
{
    using Microsoft.Maui.Hosting;

    /// <summary>Stand-in for Sentry.Maui: the options are recorded and registered; nothing is initialised or sent.</summary>
    public class SentryMauiOptions
    {
        public string? Dsn { get; set; }
        public bool Debug { get; set; }
        public double? TracesSampleRate { get; set; }
        public bool SendDefaultPii { get; set; }
    }

    public static class SentryMauiAppBuilderExtensions
    {
        public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryMauiOptions> configure)
        {
            var options = new SentryMauiOptions();
            configure(options);
            builder.Services.AddSingleton(options);
            return builder;
        }
    }
}

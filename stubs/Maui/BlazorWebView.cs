// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (BlazorWebView, its handler and AddMauiBlazorWebView) and the
// WinUI WebView2 it wraps. BlazorWebViewHost serves the view's host page and root components with Blazor Server
// (interactive, no prerendering) on http://127.0.0.1:<MauiStub:Port>.
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public interface IBlazorWebView { }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent> { }

    public class BlazorWebView : Microsoft.Maui.Controls.View, IBlazorWebView
    {
        public string? HostPage { get; set; }
        public string? StartPath { get; set; }
        public RootComponentsCollection RootComponents { get; } = new();
    }

    public class BlazorWebViewHandler
    {
        public static Microsoft.Maui.PropertyMapper<IBlazorWebView, BlazorWebViewHandler> BlazorWebViewMapper { get; } = new();
        public IBlazorWebView VirtualView { get; private set; } = null!;
        public WebView2 PlatformView { get; } = new();

        /// <summary>Runs the mapper's actions for the shown view, then raises CoreWebView2Initialized as WinUI would.</summary>
        internal static BlazorWebViewHandler Connect(BlazorWebView view)
        {
            var handler = new BlazorWebViewHandler { VirtualView = view };
            // Each action runs once, in list order, for the single view that Run finds. MAUI
            // instead runs a view's mappings whenever its handler connects and again whenever a
            // mapped property changes.
            foreach (var action in BlazorWebViewMapper.Actions) action(handler, view);
            // The event fires synchronously inside Connect, with no browser behind it. Handlers
            // that touch CoreWebView2 therefore only change the recorded Settings.
            handler.PlatformView.RaiseInitialized();
            return handler;
        }
    }

    internal sealed class BlazorWebViewHostState
    {
        public List<RootComponent> RootComponents { get; } = new();
    }

    public static class BlazorWebViewHost
    {
        public static void Run(MauiApp mauiApp)
        {
            var web = mauiApp.Web;
            var view = (web.Services.GetRequiredService<Microsoft.Maui.Controls.Application>().CreateWindowForHost().Page
                as Microsoft.Maui.Controls.ContentPage)?.Content as BlazorWebView
                ?? throw new InvalidOperationException("MainPage holds no BlazorWebView.");
            BlazorWebViewHandler.Connect(view);
            web.Services.GetRequiredService<BlazorWebViewHostState>().RootComponents.AddRange(view.RootComponents);

            var hostFile = (view.HostPage ?? "wwwroot/index.html").Replace('\\', '/');
            if (hostFile.StartsWith("wwwroot/")) hostFile = hostFile["wwwroot/".Length..];
            var file = web.Environment.WebRootFileProvider.GetFileInfo(hostFile);
            if (!file.Exists) throw new FileNotFoundException($"Host page '{view.HostPage}' not found.");
            string html;
            using (var reader = new StreamReader(file.CreateReadStream())) html = reader.ReadToEnd();
            html = Regex.Replace(html, @"<script[^>]*blazor\.webview\.js[^>]*>\s*</script>", "", RegexOptions.IgnoreCase);
            var adds = string.Concat(view.RootComponents.Select((c, i) =>
                $"Blazor.rootComponents.add(document.querySelector({System.Text.Json.JsonSerializer.Serialize(c.Selector)}), \"maui-root-{i}\", {{}});"));
            html = html.Replace("</body>", "<script src=\"_framework/blazor.server.js\" autostart=\"false\"></script>\n"
                + $"<script>Blazor.start().then(function () {{ {adds} }});</script>\n</body>");

            IResult HostPage() => Results.Content(html, "text/html");
            web.UseStaticFiles();
            web.MapBlazorHub();
            web.MapGet("/index.html", HostPage);
            web.MapFallback(HostPage);

            web.Urls.Clear();
            web.Urls.Add($"http://127.0.0.1:{web.Configuration.GetValue("MauiStub:Port", 5000)}");
            web.Start();
            if (web.Configuration.GetValue("MauiStub:OpenBrowser", false))
                _ = Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(web.Urls.First()));
            web.WaitForShutdown();
        }
    }
}

namespace Microsoft.Maui
{
    public class PropertyMapper<TVirtualView, TViewHandler>
    {
        internal List<Action<TViewHandler, TVirtualView>> Actions { get; } = new();
        /// <summary>
        /// The key is ignored and the action goes into one shared list. MAUI chains the new action
        /// after the mapping already held under that key.
        /// </summary>
        public void AppendToMapping(string key, Action<TViewHandler, TVirtualView> method) => Actions.Add(method);
        /// <summary>
        /// The action goes ahead of every action in the list, not only ahead of the one for its
        /// key.
        /// </summary>
        public void PrependToMapping(string key, Action<TViewHandler, TVirtualView> method) => Actions.Insert(0, method);
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2
    {
        public CoreWebView2 CoreWebView2 { get; } = new();
        public event EventHandler<CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;
        internal void RaiseInitialized() => CoreWebView2Initialized?.Invoke(this, new CoreWebView2InitializedEventArgs());
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
    }

    /// <summary>The zoom flags are only recorded: a browser tab keeps its own zoom.</summary>
    public class CoreWebView2Settings
    {
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public interface IMauiBlazorWebViewBuilder
    {
        IServiceCollection Services { get; }
    }

    public static class BlazorWebViewServiceCollectionExtensions
    {
        private sealed record Builder(IServiceCollection Services) : IMauiBlazorWebViewBuilder;

        public static IMauiBlazorWebViewBuilder AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddSingleton<BlazorWebViewHostState>();
            services.AddServerSideBlazor(o => o.DetailedErrors = true);
            services.AddOptions<CircuitOptions>().Configure<BlazorWebViewHostState>((o, s) =>
            {
                for (var i = 0; i < s.RootComponents.Count; i++)
                    o.RootComponents.RegisterForJavaScript(s.RootComponents[i].ComponentType!, "maui-root-" + i);
            });
            return new Builder(services);
        }
    }
}

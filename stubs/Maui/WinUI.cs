// Stand-in for the WinUI start (Microsoft.UI.Xaml.Application) and MAUI's MauiWinUIApplication.
// OnLaunched builds the MauiApp and serves its BlazorWebView until the process is stopped.
using Microsoft.Maui.Hosting;

namespace Microsoft.UI.Xaml
{
    public sealed class ApplicationInitializationCallbackParams { }
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class LaunchActivatedEventArgs
    {
        public string Arguments { get; init; } = string.Empty;
    }

    public class Application
    {
        public Application() => Current = this;
        public static Application? Current { get; private set; }

        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new());
            // OnLaunched blocks in BlazorWebViewHost.Run until the web host stops, so Start
            // returns only then. In WinUI, OnLaunched returns and Start runs the message loop.
            Current?.OnLaunched(new LaunchActivatedEventArgs { Arguments = string.Join(' ', Environment.GetCommandLineArgs().Skip(1)) });
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }
        public void Exit() => Environment.Exit(0);
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        protected abstract MauiApp CreateMauiApp();
        public IServiceProvider Services { get; protected set; } = null!;

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            var app = CreateMauiApp();
            Services = app.Services;
            Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebViewHost.Run(app);
        }
    }
}

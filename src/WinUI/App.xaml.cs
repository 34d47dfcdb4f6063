using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;
using Velopack;

namespace ElbeDor.WinUI;

public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Velopack runs before any UI setup, because it may handle install or update hooks and exit
    /// the process.
    /// </summary>
    public App()
    {
        // Инициализация Velopack (обновления)
        VelopackApp.Build().Run();
        
        // Метод InitializeComponent генерируется в файле App.g.i.cs

        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

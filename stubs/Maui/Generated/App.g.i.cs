// Stand-in for what WinUI's XAML compiler generates from App.xaml (absent): InitializeComponent and Program.Main.
// Compiled into the program through stubs/Maui/Maui.props.
namespace ElbeDor.WinUI
{
    partial class App
    {
        private void InitializeComponent() { }
    }

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args) => Microsoft.UI.Xaml.Application.Start(p => new App());
    }
}

/*
 * Starts the app with one window whose page hosts a BlazorWebView that loads wwwroot/index.html
 * and mounts the Routes component on the #app element.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace ElbeDor;

public partial class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage());
}

public class MainPage : ContentPage
{
    public MainPage()
    {
        var view = new BlazorWebView { HostPage = "wwwroot/index.html" };
        view.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Routes) });
        Content = view;
    }
}

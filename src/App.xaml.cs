/*
 * The application: its resources merge the shared styles, and its one window shows the splash
 * page first, then a NavigationPage rooted at MainPage, which MainActivity and SettingsPage read
 * back as Windows[0].Page.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace MauiApp2;

public partial class App : Application
{
    private static readonly TimeSpan SplashTime = TimeSpan.FromSeconds(2);

    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new SplashScreenPage());
        Dispatcher.DispatchDelayed(SplashTime, () => window.Page = new NavigationPage(new MainPage()));
        return window;
    }
}

/*
 * Startup page whose constructor only loads the layout declared in its paired XAML.
 */
using Microsoft.Maui.Controls;

namespace MauiApp2;

public partial class SplashScreenPage : ContentPage
{
    public SplashScreenPage()
    {
        // Creates the XAML-declared controls, so it must run before any code touches them.
        InitializeComponent();
    }
}

/*
 * The app's start: builds the MAUI app around App. A platform's entry point (or stubs/Host here)
 * calls CreateMauiApp and then asks App for its window.
 */
using Microsoft.Maui.Hosting;

namespace MauiApp2;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}

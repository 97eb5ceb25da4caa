/*
 * STAND-IN for the parts of the MAUI platform the app reaches: a handler with a MauiContext for
 * the window and each page (so animations find their manager and alerts reach the host), the alert
 * subscription, and the Essentials the pages call (SecureStorage in memory, FilePicker answering
 * with the file the `file` command named, Launcher printing the URL, FileSystem opening the app's
 * package files from the build output).
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace CyberShield.Host;

/// <summary>Nothing is drawn: the handler only carries the MauiContext.</summary>
public sealed class StandInHandler : IViewHandler
{
    public StandInHandler(IMauiContext context) => MauiContext = context;

    public IMauiContext? MauiContext { get; private set; }
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public object? PlatformView => null;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }

    public void SetMauiContext(IMauiContext context) => MauiContext = context;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>The app's services, plus the animation manager and alert subscription a platform adds.</summary>
public sealed class PlatformServices : IServiceProvider
{
    private static readonly Type SubscriptionType =
        typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription", true)!;

    private readonly IServiceProvider _app;
    private readonly IAnimationManager _animations;
    private readonly object _alerts;

    public PlatformServices(IServiceProvider app, UiThread ui, Action<string> print, Action<Action<string>> ask)
    {
        _app = app;
        _animations = new AnimationManager(new UiThread.UiTicker(ui));
        _alerts = AlertProxy.Create(SubscriptionType, print, ask);
    }

    public object? GetService(Type serviceType) =>
        serviceType == typeof(IAnimationManager) ? _animations
        : serviceType == SubscriptionType ? _alerts
        : _app.GetService(serviceType);
}

/// <summary>Prints each alert or action sheet and hands the host the way to answer it.</summary>
public class AlertProxy : DispatchProxy
{
    private Action<string> _print = _ => { };
    private Action<Action<string>> _ask = _ => { };

    public static object Create(Type type, Action<string> print, Action<Action<string>> ask)
    {
        var proxy = (AlertProxy)DispatchProxy.Create(type, typeof(AlertProxy));
        proxy._print = print;
        proxy._ask = ask;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (args?[1])
        {
            case AlertArguments alert:
                _print($"alert: {alert.Title}: {alert.Message} [{alert.Accept}{(alert.Cancel == null ? "" : " / " + alert.Cancel)}]");
                _ask(answer => alert.SetResult(alert.Cancel == null || answer == "yes"));
                break;
            case ActionSheetArguments sheet:
                _print($"action sheet: {sheet.Title}: {string.Join(" | ", sheet.Buttons)}{(sheet.Cancel == null ? "" : " | " + sheet.Cancel)}");
                _ask(answer => sheet.SetResult(answer));
                break;
        }
        return null;
    }
}

public sealed class MemorySecureStorage : ISecureStorage
{
    private readonly ConcurrentDictionary<string, string> _values = new();
    public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
    public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
    public bool Remove(string key) => _values.TryRemove(key, out _);
    public void RemoveAll() => _values.Clear();
}

public sealed class CommandFilePicker : IFilePicker
{
    public string? Path { get; set; }

    public Task<FileResult?> PickAsync(PickOptions? options = null) =>
        Task.FromResult(Path == null ? null : new FileResult(System.IO.Path.GetFullPath(Path)));

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) =>
        new[] { await PickAsync(options) }.Where(f => f != null);
}

public sealed class PrintingLauncher : ILauncher
{
    private readonly Action<string> _print;
    public PrintingLauncher(Action<string> print) => _print = print;

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { _print("open: " + uri); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { _print("open: " + request.File?.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>Package files are the app's Resources/Raw files, copied beside the program.</summary>
public sealed class OutputFileSystem : IFileSystem
{
    private static string Raw(string name) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", name);

    public string CacheDirectory { get; } = Directory.CreateTempSubdirectory("cybershield-cache").FullName;
    public string AppDataDirectory { get; } = Directory.CreateTempSubdirectory("cybershield-data").FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Raw(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Raw(filename)));
}

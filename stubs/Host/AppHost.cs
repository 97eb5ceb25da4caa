/*
 * STAND-IN for the MAUI platform's start and its user: builds the app with
 * MauiProgram.CreateMauiApp on one UI thread, creates App's window as a platform does and joins it
 * to the application, gives the window and every page a stand-in handler, sets the Essentials
 * stand-ins, creates MainActivity once, and carries out the commands a user would give (tap, type,
 * pick, toggle, navigate, file, answer, back, wait), printing the screen once the command's work is
 * done.
 */
using System.Diagnostics.Metrics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MauiApp2;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace CyberShield.Host;

public sealed class AppHost : IDisposable
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private readonly Action<string> _print;
    private readonly CommandFilePicker _picker = new();
    private readonly MeterListener _replies = new();
    private long _requests;
    private Action<string>? _answer;
    private Window _window = null!;

    public UiThread Ui { get; }
    public MainActivity Activity { get; private set; } = null!;

    private AppHost(Action<string> print)
    {
        _print = print;
        Ui = new UiThread(print);
        // HttpClient counts its outstanding requests; the app's replies are awaited through it.
        _replies.InstrumentPublished = (instrument, listener) =>
        {
            if (instrument.Meter.Name == "System.Net.Http" && instrument.Name == "http.client.active_requests")
                listener.EnableMeasurementEvents(instrument);
        };
        _replies.SetMeasurementEventCallback<long>((_, change, _, _) => { lock (_replies) _requests = Math.Max(0, _requests + change); });
        _replies.Start();
    }

    /// <summary>Starts the app; print receives alerts, toasts, opened URLs and errors as they happen.</summary>
    public static AppHost Start(Action<string> print)
    {
        var host = new AppHost(print);
        DispatcherProvider.SetCurrent(host.Ui);
        SynchronizationContext.SetSynchronizationContext(null);
        host.Ui.Invoke(host.Boot);
        return host;
    }

    private void Boot()
    {
        EssentialsPatches.Apply();
        SetDefault(typeof(SecureStorage), "SetDefault", new MemorySecureStorage());
        SetDefault(typeof(FilePicker), "SetDefault", _picker);
        SetDefault(typeof(Launcher), "SetDefault", new PrintingLauncher(_print));
        SetDefault(typeof(FileSystem), "SetCurrent", new OutputFileSystem());

        var mauiApp = MauiProgram.CreateMauiApp();
        var context = new MauiContext(new PlatformServices(mauiApp.Services, Ui, _print, answer => _answer = answer));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        app.Handler = new StandInHandler(context);

        _window = (Window)((IApplication)app).CreateWindow(null);
        _window.DescendantAdded += (_, e) => Attach(e.Element, context);
        _window.Handler = new StandInHandler(context);
        Attach(_window.Page, context);
        typeof(Application).GetMethod("AddWindow", Any)!.Invoke(app, new object[] { _window });
        var alerts = typeof(Window).GetProperty("AlertManager", Any)!.GetValue(_window)!;
        alerts.GetType().GetMethod("Subscribe", Any)!.Invoke(alerts, null);

        Activity = new MainActivity();
    }

    private static void SetDefault(Type type, string method, object implementation) =>
        type.GetMethod(method, Any)!.Invoke(null, new[] { implementation });

    /// <summary>A page gets a handler; a toast label is watched so its messages are printed.</summary>
    private void Attach(Element? element, IMauiContext context)
    {
        if (element is ContentPage page && page.Handler == null)
        {
            page.Handler = new StandInHandler(context);
            if (page.FindByName("ToastLabel") is Label toast)
                toast.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Label.Text)) _print("toast: " + toast.Text); };
        }
    }

    public Page CurrentPage => Ui.Invoke(() => _window.Page is NavigationPage nav ? nav.CurrentPage : _window.Page);

    /// <summary>Polls on the UI thread until the condition holds or the time is up.</summary>
    public bool WaitFor(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Ui.Invoke(condition))
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>Carries out one command line, lets the app settle and returns the screen (or the error).</summary>
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException($"{parts[0]}: missing argument");
        string Rest() => string.Join(' ', parts.Skip(1));
        try
        {
            // As a user would, waits a few seconds for what the command acts on to appear (a panel
            // shown after an animation, a page still being pushed).
            if (parts[0] is "tap" or "type" or "pick" or "toggle" or "navigate")
            {
                var target = parts[0] == "tap" ? Rest() : Arg(1);
                WaitFor(() => { try { FindTarget(target); return true; } catch (ArgumentException) { return false; } }, 5);
            }
            switch (parts[0])
            {
                case "show": break;
                case "tap": Ui.Invoke(() => Tap(Rest())); break;
                // The whole Text is set in one assignment, so TextChanged fires once, whereas
                // typing on a real device changes Text with each keystroke.
                case "type": Ui.Invoke(() => Find<InputView>(Arg(1)).Text = parts.Length > 2 ? parts[2] : ""); break;
                case "pick": Ui.Invoke(() => Find<Picker>(Arg(1)).SelectedIndex = int.Parse(Arg(2))); break;
                case "toggle": Ui.Invoke(() => { var s = Find<Switch>(Arg(1)); s.IsToggled = !s.IsToggled; }); break;
                case "navigate": Ui.Invoke(() => Navigate(Find<WebView>(Arg(1)), Arg(2))); break;
                case "file":
                    if (!File.Exists(Rest())) throw new ArgumentException("file: no such file " + Rest());
                    _picker.Path = Rest();
                    break;
                case "answer":
                    var answer = Interlocked.Exchange(ref _answer, null) ?? throw new InvalidOperationException("answer: no alert is open");
                    Ui.Invoke(() => answer(Rest()));
                    break;
                case "back":
                    var finishing = Activity.IsFinishing;
                    Ui.Invoke(() => Activity.OnBackPressed());
                    if (!finishing && Activity.IsFinishing) _print("finish: " + Activity.GetType().Name);
                    break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture))); break;
                default: throw new ArgumentException("unknown command: " + parts[0]);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            return "error: " + ex.Message;
        }
        return Settle();
    }

    /// <summary>
    /// Waits until the command's work is done (no reply outstanding, no delayed work pending and the
    /// screen unchanged for quietMs) and returns that screen. Animations the app keeps looping
    /// change nothing printed, so they don't hold the screen back.
    /// </summary>
    private string Settle(int quietMs = 500, double maxSeconds = 10)
    {
        var (screen, since) = ("", Environment.TickCount64);
        WaitFor(() =>
        {
            var now = Show();
            if (now != screen || Ui.DelayedWorkPending || Interlocked.Read(ref _requests) > 0) (screen, since) = (now, Environment.TickCount64);
            return Environment.TickCount64 - since >= quietMs;
        }, maxSeconds);
        return screen;
    }

    private void Navigate(WebView view, string url)
    {
        // Only Navigating is raised. A real WebView that is not cancelled goes on to load the page
        // and raise Navigated, but nothing follows here.
        var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, view.Source, url);
        ((IWebViewController)view).SendNavigating(args);
        if (args.Cancel) _print("navigation handled by the app: " + url);
    }

    private void Tap(string target)
    {
        var element = FindTarget(target);
        if (element is Button button)
        {
            if (!button.IsEnabled) throw new InvalidOperationException($"tap: {target} is disabled");
            // Only Clicked is raised. A real touch on a MAUI Button also raises Pressed and
            // Released.
            button.SendClicked();
            return;
        }
        for (Element? e = element; e != null; e = e.Parent)
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", Any)!.Invoke(tap, new object?[] { view, null });
                return;
            }
        throw new InvalidOperationException($"tap: nothing to tap at {target}");
    }

    // ---- the screen ----

    private Dictionary<Element, string> Names(Page page)
    {
        var names = new Dictionary<Element, string>();
        foreach (var field in page.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) is Element e && !names.ContainsKey(e))
                names[e] = field.Name;
        return names;
    }

    private static IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement { IsVisible: false }) yield break;
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in Visible(child)) yield return e;
    }

    private static string? TextOf(Element e) => e switch
    {
        Label label => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text,
        Button button => button.Text,
        _ => null,
    };

    private T Find<T>(string name) where T : Element
    {
        var page = _window.Page is NavigationPage nav ? nav.CurrentPage : _window.Page;
        return Names(page).FirstOrDefault(kv => kv.Value == name && Visible(page).Contains(kv.Key)).Key as T
               ?? throw new ArgumentException($"no visible {typeof(T).Name} named {name}");
    }

    /// <summary>The element named so, or else reading so; "TEXT #n" takes the n-th visible one.</summary>
    private Element FindTarget(string target)
    {
        var page = _window.Page is NavigationPage nav ? nav.CurrentPage : _window.Page;
        var names = Names(page);
        var visible = Visible(page).ToList();
        var nth = Regex.Match(target, @"^(.+) #(\d+)$");
        var (text, index) = nth.Success ? (nth.Groups[1].Value, int.Parse(nth.Groups[2].Value) - 1) : (target, 0);
        return visible.FirstOrDefault(e => names.TryGetValue(e, out var n) && n == target)
               ?? visible.Where(e => TextOf(e)?.Trim() == text).ElementAtOrDefault(index)
               ?? visible.Where(e => TextOf(e)?.Contains(text) == true).ElementAtOrDefault(index)
               ?? throw new ArgumentException($"nothing visible named or reading {target}");
    }

    /// <summary>The page type, then each visible named element or text with its state.</summary>
    public string Show()
    {
        var page = _window.Page is NavigationPage nav ? nav.CurrentPage : _window.Page;
        var names = Names(page);
        var text = new StringBuilder($"[{page.GetType().Name}]\n");
        foreach (var e in Visible(page))
        {
            names.TryGetValue(e, out var name);
            var tappable = e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            string? state = e switch
            {
                Button b => $"\"{b.Text}\"{(b.IsEnabled ? "" : " (disabled)")}",
                Label => $"\"{TextOf(e)}\"",
                Entry en => $"= \"{en.Text}\"{(en.IsPassword ? " (hidden)" : "")}{(string.IsNullOrEmpty(en.Text) ? $" [{en.Placeholder}]" : "")}",
                Editor ed => $"= \"{ed.Text}\"{(string.IsNullOrEmpty(ed.Text) ? $" [{ed.Placeholder}]" : "")}",
                Switch s => s.IsToggled ? "on" : "off",
                Picker p => $"= {p.SelectedItem ?? "(none)"}",
                Image i => i.Source?.ToString() ?? "(no image)",
                ActivityIndicator a => a.IsRunning ? "running" : null,
                WebView w => w.Source is HtmlWebViewSource h ? $"html, {h.Html?.Length ?? 0} chars" : w.Source?.ToString(),
                _ => null,
            };
            if (e is Label && string.IsNullOrWhiteSpace(TextOf(e))) state = name == null ? null : "\"\"";
            if (state == null && name == null && !tappable) continue;
            text.Append("  ").Append(e.GetType().Name);
            if (name != null) text.Append(' ').Append(name);
            if (state != null) text.Append(' ').Append(state);
            if (tappable) text.Append(" (tap)");
            text.Append('\n');
        }
        return text.ToString().TrimEnd();
    }

    public void Dispose()
    {
        _replies.Dispose();
        Ui.Dispose();
    }
}

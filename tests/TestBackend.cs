using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyberShield.Backend;
using CyberShield.Host;
using Xunit;

/// <summary>The backend replacement on loopback for every test, the app pointed at it, and what it prints.</summary>
internal static class TestBackend
{
    public static readonly ConcurrentQueue<string> Printed = new();
    public static BackendServer Server = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        Server = BackendServer.StartAsync(0, Printed.Enqueue).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("CYBERSHIELD_BACKEND", Server.Url);
    }

    public static string NewName() => "user" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The last code the backend "sent" over that channel to that receiver.</summary>
    public static string Code(string channel, string to) =>
        Printed.Reverse().Select(line => Regex.Match(line, $@"^\[{channel} → {Regex.Escape(to)}\] .*: (\d{{6}})$"))
            .First(match => match.Success).Groups[1].Value;

    /// <summary>Posts JSON to a backend path, as test setup outside the app.</summary>
    public static JsonElement Post(string path, object body)
    {
        using var client = new HttpClient();
        var response = client.PostAsJsonAsync(Server.Url + path, body).GetAwaiter().GetResult();
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
    }

    /// <summary>An account made through the backend, returned with a session token.</summary>
    public static (string Name, string Token) Account(string password)
    {
        var name = NewName();
        Post("api_app_register.php", new { username = name, password });
        return (name, Post("api_app_login.php", new { username = name, password }).GetProperty("user").GetProperty("token").GetString()!);
    }

    /// <summary>Waits until the screen or a line the app printed (toasts, alerts, URLs) holds the text; returns the screen.</summary>
    public static string Until(AppHost host, List<string> printed, string text, double seconds = 15)
    {
        var screen = "";
        Assert.True(host.WaitFor(() => (screen = host.Show()).Contains(text) || printed.Any(line => line.Contains(text)), seconds),
            $"never saw \"{text}\" in:\n{screen}\n{string.Join("\n", printed)}");
        return screen;
    }

    /// <summary>From MainPage signed out, logs in through LoginPage.</summary>
    public static string LogIn(AppHost host, List<string> printed, string name, string password, string expect = "UsernameLabel")
    {
        host.Run("tap BtnLogin");
        host.Run("type UsernameEntry " + name);
        host.Run("type PasswordEntry " + password);
        host.Run("tap LoginBtn");
        return Until(host, printed, expect);
    }
}

/*
 * STAND-IN for the app's servers (the *.example hosts the pages call), which can't be reached: one
 * minimal-API program on loopback serving each path the app calls, in the shapes the pages send and
 * parse. Accounts live in memory while it runs, passwords hashed. Telegram, e-mail and MAX can't be
 * had: a code to confirm or to log in with is "sent" by printing it with the account and channel,
 * and a link URL points at this server, where opening it links the channel.
 */
using System.Security.Cryptography;
using System.Text.Json;
using OtpNet;

namespace CyberShield.Backend;

public sealed partial class BackendServer : IAsyncDisposable
{
    /// <summary>The order in which a login asks for the confirmed methods.</summary>
    private static readonly string[] Methods = { "google", "telegram", "email", "max" };

    private readonly WebApplication _app;
    private readonly Action<string> _print;
    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly Dictionary<string, (Account Account, string Channel)> _links = new();
    private readonly Dictionary<string, (string Type, byte[] Bytes)> _uploads = new();

    public string Url { get; private set; } = "";

    private BackendServer(WebApplication app, Action<string> print)
    {
        _app = app;
        _print = print;
    }

    /// <summary>Starts listening on 127.0.0.1 (port 0 picks a free one); print gets what is "sent".</summary>
    public static async Task<BackendServer> StartAsync(int port, Action<string> print)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var server = new BackendServer(builder.Build(), print);
        server.Map();
        await server._app.StartAsync();
        server.Url = server._app.Urls.First() + "/";
        return server;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private void Map()
    {
        Post("/api_app_register.php", Register);
        Post("/api_app_login.php", b => Str(b, "action") == "verify_2fa" ? Verify(b) : Login(b));
        Post("/api_app_forgot.php", Forgot);
        Post("/api_app_profile.php", b => WithAccount(Str(b, "token"), Profile));
        Post("/api_app_settings.php", b => WithAccount(Str(b, "token"), a => Settings(a, b)));
        Post("/api_app_add_score.php", b => WithAccount(Str(b, "token"), a => AddScore(a, b)));
        _app.MapPost("/upload_avatar.php", UploadAvatar);
        _app.MapGet("/uploads/{name}", (string name) =>
            _uploads.TryGetValue(name, out var file) ? Results.File(file.Bytes, file.Type) : Results.NotFound());
        _app.MapGet("/link/{id}", Link);
        MapContent();
    }

    /// <summary>A JSON POST endpoint; the handlers run one at a time on the in-memory state.</summary>
    private void Post(string path, Func<JsonElement, object> handler) =>
        _app.MapPost(path, async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            lock (_lock) return Results.Json(handler(body.RootElement));
        });

    private static string Str(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static object Fail(string message) => new { status = "error", message };

    private static object Ok() => new { status = "success" };

    private object WithAccount(string token, Func<Account, object> handler) =>
        _tokens.TryGetValue(token, out var account) ? handler(account) : Fail("Сессия недействительна, войдите заново");

    private object Register(JsonElement body)
    {
        var username = Str(body, "username");
        var password = Str(body, "password");
        if (username.Length == 0 || password.Length == 0) return Fail("Заполните все поля");
        if (_accounts.ContainsKey(username)) return Fail("Это имя пользователя уже занято");
        var account = new Account { Username = username };
        account.SetPassword(password);
        _accounts[username] = account;
        return Ok();
    }

    private object Login(JsonElement body)
    {
        if (!_accounts.TryGetValue(Str(body, "username"), out var account) || !account.Checks(Str(body, "password")))
            return Fail("Неверный логин или пароль");
        if (account.Confirmed.Count == 0) return SignIn(account);
        account.LoginMethods = new Queue<string>(Methods.Where(account.Confirmed.Contains));
        return AskNextMethod(account);
    }

    /// <summary>Asks for the first method still to pass; a code for it is sent unless it is Google's.</summary>
    private object AskNextMethod(Account account)
    {
        var method = account.LoginMethods!.Peek();
        if (method != "google") Send(account, method, "код входа");
        return new { status = "2fa_required", current_method = method, methods = account.LoginMethods.Skip(1).ToArray() };
    }

    private object Verify(JsonElement body)
    {
        if (!_accounts.TryGetValue(Str(body, "username"), out var account) || account.LoginMethods is not { Count: > 0 })
            return Fail("Сначала введите логин и пароль");
        if (!CodeMatches(account, account.LoginMethods.Peek(), Str(body, "code"))) return Fail("Неверный код");
        account.LoginMethods.Dequeue();
        if (account.LoginMethods.Count > 0) return AskNextMethod(account);
        account.LoginMethods = null;
        return SignIn(account);
    }

    private object SignIn(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = account;
        return new { status = "success", user = new { token, username = account.Username } };
    }

    private object Forgot(JsonElement body)
    {
        var email = Str(body, "email");
        var account = _accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        if (account == null) return Fail("Аккаунт с такой почтой не найден");
        _print($"[email → {account.Email}] ссылка для сброса пароля аккаунта {account.Username}");
        return Ok();
    }

    private object Profile(Account account) => new
    {
        status = "success",
        profile = new
        {
            username = account.Username,
            score = account.Score,
            games_played = account.GamesPlayed,
            role = account.Role,
            avatar = account.Avatar,
            achievements = account.Achievements,
            tg_linked = account.Linked.Contains("telegram"),
            max_linked = account.Linked.Contains("max")
        }
    };

    private async Task<IResult> UploadAvatar(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var file = form.Files["avatar"];
        lock (_lock) return Results.Json(WithAccount(form["token"].ToString(), account =>
        {
            if (file == null || file.Length == 0) return Fail("Файл не получен");
            using var bytes = new MemoryStream();
            file.CopyTo(bytes);
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName).ToLowerInvariant();
            _uploads[name] = (file.ContentType ?? "application/octet-stream", bytes.ToArray());
            account.Avatar = "uploads/" + name;
            return Ok();
        }));
    }

    private object Settings(Account account, JsonElement body)
    {
        var action = Str(body, "action");
        var channel = action[(action.IndexOf('_') + 1)..].Replace("link_url_", "");
        switch (action)
        {
            case "get_2fa_status":
                return new Dictionary<string, object>
                {
                    ["status"] = "success",
                    ["2fa"] = Methods.ToDictionary(m => m, account.Confirmed.Contains)
                };
            case "change_email":
                var email = Str(body, "new_email");
                if (email.Length == 0) return Fail("Введите email");
                account.Email = email;
                return Ok();
            case "change_password":
                if (!account.Checks(Str(body, "old_password"))) return Fail("Неверный текущий пароль");
                if (Str(body, "new_password").Length == 0) return Fail("Введите новый пароль");
                account.SetPassword(Str(body, "new_password"));
                foreach (var token in _tokens.Where(t => t.Value == account).Select(t => t.Key).ToList()) _tokens.Remove(token);
                return Ok();
            case "generate_google_secret":
                account.PendingGoogleSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                return new { status = "success", secret = account.PendingGoogleSecret };
            case "confirm_google":
                if (account.PendingGoogleSecret == null || !TotpMatches(account.PendingGoogleSecret, Str(body, "code")))
                    return Fail("Неверный код");
                account.GoogleSecret = account.PendingGoogleSecret;
                account.PendingGoogleSecret = null;
                account.Confirmed.Add("google");
                return Ok();
            case "disable_google":
                account.GoogleSecret = null;
                account.Confirmed.Remove("google");
                return Ok();
            case "disable_telegram":
            case "disable_email":
            case "disable_max":
                account.Confirmed.Remove(channel);
                return Ok();
            case "check_telegram":
            case "check_max":
                return account.Linked.Contains(channel) ? Ok() : Fail("Аккаунт не привязан");
            case "check_email":
                if (account.Email == null) return Fail("Почта не указана");
                Send(account, "email", "код подтверждения");
                return Ok();
            case "get_link_url_telegram":
            case "get_link_url_max":
                var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _links[id] = (account, channel);
                return new { status = "success", url = Url + "link/" + id };
            case "confirm_telegram":
            case "confirm_email":
            case "confirm_max":
                if (!CodeMatches(account, channel, Str(body, "code"))) return Fail("Неверный код");
                account.Confirmed.Add(channel);
                return Ok();
            default:
                return Fail("Неизвестное действие");
        }
    }

    /// <summary>Opening a link URL links that channel to the account and sends it a confirmation code.</summary>
    private IResult Link(string id)
    {
        lock (_lock)
        {
            if (!_links.Remove(id, out var link)) return Results.NotFound("Ссылка недействительна");
            link.Account.Linked.Add(link.Channel);
            Send(link.Account, link.Channel, "код подтверждения");
            return Results.Text($"{link.Channel}: аккаунт {link.Account.Username} привязан, код отправлен");
        }
    }

    private object AddScore(Account account, JsonElement body)
    {
        account.Score += body.TryGetProperty("points", out var points) ? points.GetInt32() : 0;
        account.GamesPlayed++;
        return Ok();
    }

    /// <summary>"Sends" a fresh 6-digit code over a channel by printing it.</summary>
    private void Send(Account account, string channel, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        account.Codes[channel] = code;
        _print($"[{channel} → {(channel == "email" ? account.Email : account.Username)}] {purpose}: {code}");
    }

    private static bool CodeMatches(Account account, string method, string code) =>
        method == "google"
            ? account.GoogleSecret != null && TotpMatches(account.GoogleSecret, code)
            : account.Codes.TryGetValue(method, out var sent) && sent == code && account.Codes.Remove(method);

    private static bool TotpMatches(string secret, string code) =>
        new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    private sealed class Account
    {
        public string Username = "";
        public string? Email;
        public int Score;
        public int GamesPlayed;
        public string Role = "user";
        public string? Avatar;
        public List<string> Achievements = new();
        public HashSet<string> Linked = new();
        public HashSet<string> Confirmed = new();
        public Dictionary<string, string> Codes = new();
        public string? GoogleSecret;
        public string? PendingGoogleSecret;
        public Queue<string>? LoginMethods;
        private byte[] _salt = Array.Empty<byte>();
        private byte[] _hash = Array.Empty<byte>();

        public void SetPassword(string password)
        {
            _salt = RandomNumberGenerator.GetBytes(16);
            _hash = Hash(password, _salt);
        }

        public bool Checks(string password) => CryptographicOperations.FixedTimeEquals(Hash(password, _salt), _hash);

        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    }
}

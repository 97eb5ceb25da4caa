/*
 * Drives a settings screen with two tabs, one for changing the account email and password and one
 * for turning two-factor methods on and off. Every server call follows one pattern: read the
 * stored auth token, POST a JSON object with the API key, the token and an "action" name to
 * ApiUrl, then branch on the reply's "status" field. When the status is not "success", the reply's
 * "message" or the exception text appears in a toast. On appearing, the page animates in and then
 * copies the stored 2FA state into four switches, with _loadingStatus keeping the toggle handlers
 * quiet meanwhile. Turning a switch on starts that method's setup flow, ending in a six-character
 * code confirmation; turning it off hides its sections and calls Disable2FAAsync.
 */
using System.Text;
using System.Text.Json;

namespace MauiApp2;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Every request on this page goes to this one endpoint; the body's "action" field, not the
    /// URL, picks what the server does.
    /// </summary>
    private static readonly string ApiUrl = BackendUrl.For("https://app-backend.example/api_app_settings.php");
    private const string ApiKey = "YOUR_API_KEY";
    /// <summary>
    /// True while Load2FAStatusAsync sets the switches to the stored state; the toggle handlers
    /// then set nothing up and send nothing.
    /// </summary>
    private bool _loadingStatus;
    /// <summary>Counts ShowToast calls, so only the latest one hides the toast.</summary>
    private int _toastCount;

    public SettingsPage()
    {
        // Must run first: it builds the named XAML controls (SettingsCard, the switches, the
        // sections) that every handler below uses.
        InitializeComponent();
    }

    /// <summary>
    /// Runs each time the page becomes visible, so the entrance animation and the status reload
    /// repeat on every return to this page.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The card starts transparent and 30 units low, so the two 400 ms animations below move it
        // into place together on every appearance.
        SettingsCard.Opacity = 0;
        SettingsCard.TranslationY = 30;

        await Task.WhenAll(
            SettingsCard.FadeTo(1, 400, Easing.CubicOut),
            SettingsCard.TranslateTo(0, 0, 400, Easing.CubicOut)
        );

        // Called without await, so the status request finishes after OnAppearing returns; the
        // switches change only once the reply arrives, after the card animation.
        Load2FAStatusAsync();
    }

    /// <summary>
    /// Shows a coloured banner for about 3.6 seconds: 300 ms in, 3000 ms held, 300 ms out. Being
    /// async void, it is never awaited, so callers move on at once and may start several toasts in
    /// a row.
    /// </summary>
    private async void ShowToast(string message, bool isError = false)
    {
        // Each call takes a new number. Example: toast A gets 1 at time 0 and toast B gets 2 at 1
        // s; when A wakes at about 3.3 s, 1 no longer equals _toastCount 2, so A leaves B showing,
        // and B hides itself at about 4.3 s.
        var toast = ++_toastCount;
        // Stops a fade or slide still running from an earlier toast so it cannot fight the fade-in
        // started below.
        ToastNotification.AbortAnimation("FadeTo");
        ToastNotification.AbortAnimation("TranslateTo");

        ToastLabel.Text = message;
        ToastNotification.BackgroundColor = isError ? Color.FromArgb("#ef4444") : Color.FromArgb("#10b981");
        ToastNotification.IsVisible = true;

        ToastNotification.Opacity = 0;
        ToastNotification.TranslationY = -20;

        await Task.WhenAll(
            ToastNotification.FadeTo(1, 300),
            ToastNotification.TranslateTo(0, 0, 300)
        );

        await Task.Delay(3000);

        // The IsVisible check also skips the fade-out if the banner was already hidden during the
        // wait.
        if (toast == _toastCount && ToastNotification.IsVisible)
        {
            await Task.WhenAll(
                ToastNotification.FadeTo(0, 300),
                ToastNotification.TranslateTo(0, -20, 300)
            );
            ToastNotification.IsVisible = false;
        }
    }

    /// <summary>
    /// With no stored token it returns at once, leaving the switches as they are and never setting
    /// _loadingStatus.
    /// </summary>
    private async Task Load2FAStatusAsync()
    {
        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            // Each request here and in every handler below creates and disposes its own
            // HttpClient; nothing is shared between calls.
            using var client = new HttpClient();
            // The anonymous object's property names become the JSON keys as written, so the server
            // receives "api_key", "token" and "action".
            var req = new { api_key = ApiKey, token, action = "get_2fa_status" };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            // A non-JSON body, or a reply without "status", throws here or on the next line and
            // lands in the catch, which shows the exception text as an error toast.
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                // A success reply without "2fa" changes nothing. When it is present, each of the
                // four booleans must exist; if one is missing GetProperty throws part way, and the
                // switches already set keep their new values.
                if (doc.RootElement.TryGetProperty("2fa", out var f))
                {
                    // Setting IsToggled raises each switch's Toggled event; with this flag set,
                    // the handlers return before sending any setup or disable request, so loading
                    // the state does not echo back to the server.
                    _loadingStatus = true;
                    GoogleSwitch.IsToggled = f.GetProperty("google").GetBoolean();
                    TelegramSwitch.IsToggled = f.GetProperty("telegram").GetBoolean();
                    EmailSwitch.IsToggled = f.GetProperty("email").GetBoolean();
                    MaxSwitch.IsToggled = f.GetProperty("max").GetBoolean();
                }
            }
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
        // Cleared after the try/catch so the flag is released on both success and failure;
        // otherwise a failed parse would leave every switch handler silenced.
        _loadingStatus = false;
    }

    /// <summary>
    /// Highlights the profile tab button, dims the security one and fades EmailSection in over 200
    /// ms from fully transparent.
    /// </summary>
    private async void OnProfileTabClicked(object sender, EventArgs e)
    {
        TabProfileBtn.BackgroundColor = Color.FromArgb("#3b82f6");
        TabProfileBtn.TextColor = Colors.White;
        TabSecurityBtn.BackgroundColor = Colors.Transparent;
        TabSecurityBtn.TextColor = Color.FromArgb("#6b7280");

        // The other section is hidden before this one is shown, so only one section is visible at
        // a time.
        SecuritySection.IsVisible = false;
        EmailSection.IsVisible = true;
        EmailSection.Opacity = 0;
        await EmailSection.FadeTo(1, 200);
    }

    /// <summary>
    /// Mirror of OnProfileTabClicked: highlights the security tab and fades SecuritySection in
    /// while hiding EmailSection.
    /// </summary>
    private async void OnSecurityTabClicked(object sender, EventArgs e)
    {
        TabProfileBtn.BackgroundColor = Colors.Transparent;
        TabProfileBtn.TextColor = Color.FromArgb("#6b7280");
        TabSecurityBtn.BackgroundColor = Color.FromArgb("#3b82f6");
        TabSecurityBtn.TextColor = Colors.White;

        EmailSection.IsVisible = false;
        SecuritySection.IsVisible = true;
        SecuritySection.Opacity = 0;
        await SecuritySection.FadeTo(1, 200);
    }

    /// <summary>
    /// Checks run in order: empty input, then a missing token, each ending with its own error toast
    /// before any network call.
    /// </summary>
    private async void OnSaveEmailClicked(object sender, EventArgs e)
    {
        // Trim makes an all-spaces entry count as empty; the null-conditional covers an Entry
        // whose Text was never set.
        var newEmail = EmailEntry.Text?.Trim();
        if (string.IsNullOrEmpty(newEmail))
        {
            ShowToast("Введите email", true);
            return;
        }

        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token))
        {
            ShowToast("Нет авторизации", true);
            return;
        }

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "change_email", new_email = newEmail };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                ShowToast("Email обновлен!");
                EmailEntry.Text = "";
            }
            else
            {
                // If "message" is missing, GetProperty throws and the catch shows that exception's
                // text; if it is JSON null, the generic error text is used.
                var msg = doc.RootElement.GetProperty("message").GetString();
                ShowToast(msg ?? "Ошибка", true);
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    /// <summary>
    /// Unlike the email, the passwords are not trimmed, so spaces are sent as typed; only null or
    /// empty fields are rejected locally.
    /// </summary>
    private async void OnSavePasswordClicked(object sender, EventArgs e)
    {
        var oldPass = OldPasswordEntry.Text;
        var newPass = NewPasswordEntry.Text;

        if (string.IsNullOrEmpty(oldPass) || string.IsNullOrEmpty(newPass))
        {
            ShowToast("Заполните поля", true);
            return;
        }

        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token))
        {
            ShowToast("Нет авторизации", true);
            return;
        }

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "change_password", old_password = oldPass, new_password = newPass };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                ShowToast("Пароль изменен! Войдите заново.");
                // The token is removed before leaving, so later reads of auth_token return
                // nothing.
                SecureStorage.Remove("auth_token");
                await Navigation.PopToRootAsync();
            }
            else
            {
                var msg = doc.RootElement.GetProperty("message").GetString();
                ShowToast(msg ?? "Ошибка", true);
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    /// <summary>
    /// Turning on asks the server for a new TOTP secret and shows it as a QR code; enabling is
    /// completed only by OnConfirmGoogleClicked. Turning off hides the QR section and sends
    /// disable_google.
    /// </summary>
    private async void OnGoogleToggled(object sender, ToggledEventArgs e)
    {
        if (_loadingStatus) return;
        if (e.Value)
        {
            var token = await SecureStorage.GetAsync("auth_token");
            if (string.IsNullOrEmpty(token)) return;

            try
            {
                using var client = new HttpClient();
                var req = new { api_key = ApiKey, token, action = "generate_google_secret" };
                var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
                var resp = await client.PostAsync(ApiUrl, content);
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    // A success reply without a usable "secret" leaves the QR section hidden and
                    // shows no message, while the switch stays on.
                    var secret = doc.RootElement.TryGetProperty("secret", out var s) ? s.GetString() : null;
                    if (!string.IsNullOrEmpty(secret))
                    {
                        // Falls back to "User" when no username is stored, so the URI's account
                        // label is never empty.
                        var username = await SecureStorage.GetAsync("username") ?? "User";
                        var otpauth = $"otpauth://totp/FennoNia:{username}?secret={secret}&issuer=FennoNia";
                        // EscapeDataString keeps the URI's own "?", "&", "=" and ":" inside one
                        // "data" query value for the external QR image service, which returns a
                        // 200x200 image.
                        QrImage.Source = "https://api.qrserver.com/v1/create-qr-code/?size=200x200&data=" + Uri.EscapeDataString(otpauth);
                        QrSection.IsVisible = true;
                    }
                }
            }
            catch
            {
                // Turning the switch back off raises Toggled again with false, which runs the else
                // branch below and sends disable_google.
                GoogleSwitch.IsToggled = false;
            }
        }
        else
        {
            QrSection.IsVisible = false;
            // The QR section is hidden before the request, so it vanishes even if the disable call
            // then fails.
            await Disable2FAAsync("disable_google");
        }
    }

    /// <summary>Turns a two-factor method off on the server; a failure is shown as a toast.</summary>
    private async Task Disable2FAAsync(string action)
    {
        // With no token it returns silently; the switch that triggered it stays off on screen
        // although nothing was sent.
        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            // Only failures produce feedback; a success leaves the screen as the toggle already
            // set it.
            if (doc.RootElement.GetProperty("status").GetString() != "success")
                ShowToast(doc.RootElement.GetProperty("message").GetString() ?? "Ошибка", true);
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
    }

    /// <summary>
    /// Second step of authenticator setup: the server checks the typed code against the secret
    /// issued by OnGoogleToggled.
    /// </summary>
    private async void OnConfirmGoogleClicked(object sender, EventArgs e)
    {
        var code = GoogleCodeEntry.Text?.Trim() ?? "";
        // Length is the only local check; the characters themselves are judged by the server.
        if (code.Length != 6) { ShowToast("Введите 6-значный код", true); return; }

        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "confirm_google", code };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                ShowToast("Google 2FA включена!");
                QrSection.IsVisible = false;
                GoogleCodeEntry.Text = "";
            }
            else
            {
                var msg = doc.RootElement.GetProperty("message").GetString();
                ShowToast(msg ?? "Неверный код", true);
                // A rejected code turns the switch off, which runs OnGoogleToggled with false: the
                // QR section hides and disable_google is sent.
                GoogleSwitch.IsToggled = false;
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    /// <summary>
    /// Turning on sends check_telegram; success shows TgSection with the linking button, anything
    /// else turns the switch back off with an error toast. Turning off hides both Telegram sections
    /// and sends disable_telegram.
    /// </summary>
    private async void OnTelegramToggled(object sender, ToggledEventArgs e)
    {
        if (_loadingStatus) return;
        if (e.Value)
        {
            var token = await SecureStorage.GetAsync("auth_token");
            if (string.IsNullOrEmpty(token)) return;

            try
            {
                using var client = new HttpClient();
                var req = new { api_key = ApiKey, token, action = "check_telegram" };
                var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
                var resp = await client.PostAsync(ApiUrl, content);
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    TgSection.IsVisible = true;
                }
                else
                {
                    ShowToast("Сначала привяжите Telegram в профиле", true);
                    // This reset re-enters the handler with false, so the else branch also runs
                    // and sends disable_telegram.
                    TelegramSwitch.IsToggled = false;
                }
            }
            catch { TelegramSwitch.IsToggled = false; }
        }
        else
        {
            TgSection.IsVisible = false;
            TgConfirmSection.IsVisible = false;
            await Disable2FAAsync("disable_telegram");
        }
    }

    /// <summary>
    /// Fetches a linking URL, opens it outside the app through Launcher, then reveals the code
    /// section used by OnConfirmTgClicked.
    /// </summary>
    private async void OnLinkTelegramClicked(object sender, EventArgs e)
    {
        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "get_link_url_telegram" };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                var url = doc.RootElement.GetProperty("url").GetString();
                // An empty URL skips the launch, but the confirm section is still shown; a
                // non-success reply shows nothing and gives no toast.
                if (!string.IsNullOrEmpty(url))
                    await Launcher.OpenAsync(url);
                TgConfirmSection.IsVisible = true;
            }
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
    }

    /// <summary>
    /// Unlike the authenticator confirmation, a rejected code only shows a toast; the switch stays
    /// on and the section stays open for another try.
    /// </summary>
    private async void OnConfirmTgClicked(object sender, EventArgs e)
    {
        var code = TgCodeEntry.Text?.Trim() ?? "";
        if (code.Length != 6) { ShowToast("Введите 6-значный код", true); return; }

        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "confirm_telegram", code };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                ShowToast("Telegram 2FA включена!");
                TgConfirmSection.IsVisible = false;
                TgCodeEntry.Text = "";
            }
            else
            {
                var msg = doc.RootElement.GetProperty("message").GetString();
                ShowToast(msg ?? "Неверный код", true);
            }
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
    }

    /// <summary>
    /// Same shape as OnTelegramToggled but without a linking step: a successful check_email reply
    /// opens the code section directly for OnConfirmEmailClicked.
    /// </summary>
    private async void OnEmailToggled(object sender, ToggledEventArgs e)
    {
        if (_loadingStatus) return;
        if (e.Value)
        {
            var token = await SecureStorage.GetAsync("auth_token");
            if (string.IsNullOrEmpty(token)) return;

            try
            {
                using var client = new HttpClient();
                var req = new { api_key = ApiKey, token, action = "check_email" };
                var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
                var resp = await client.PostAsync(ApiUrl, content);
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    EmailConfirmSection.IsVisible = true;
                }
                else
                {
                    ShowToast("Сначала привяжите почту в профиле", true);
                    // As with the other switches, this reset re-enters the handler with false and
                    // sends disable_email.
                    EmailSwitch.IsToggled = false;
                }
            }
            catch { EmailSwitch.IsToggled = false; }
        }
        else
        {
            EmailConfirmSection.IsVisible = false;
            await Disable2FAAsync("disable_email");
        }
    }

    private async void OnConfirmEmailClicked(object sender, EventArgs e)
    {
        var code = EmailCodeEntry.Text?.Trim() ?? "";
        if (code.Length != 6) { ShowToast("Введите 6-значный код", true); return; }

        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "confirm_email", code };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                ShowToast("Email 2FA включена!");
                EmailConfirmSection.IsVisible = false;
                EmailCodeEntry.Text = "";
            }
            else
            {
                var msg = doc.RootElement.GetProperty("message").GetString();
                ShowToast(msg ?? "Неверный код", true);
            }
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
    }

    /// <summary>
    /// Same flow as Telegram under its own names: check_max shows MaxSection, OnLinkMaxClicked
    /// opens a link and reveals MaxConfirmSection, and OnConfirmMaxClicked sends the code.
    /// </summary>
    private async void OnMaxToggled(object sender, ToggledEventArgs e)
    {
        if (_loadingStatus) return;
        if (e.Value)
        {
            var token = await SecureStorage.GetAsync("auth_token");
            if (string.IsNullOrEmpty(token)) return;

            try
            {
                using var client = new HttpClient();
                var req = new { api_key = ApiKey, token, action = "check_max" };
                var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
                var resp = await client.PostAsync(ApiUrl, content);
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    MaxSection.IsVisible = true;
                }
                else
                {
                    ShowToast("Сначала привяжите MAX в профиле", true);
                    MaxSwitch.IsToggled = false;
                }
            }
            catch { MaxSwitch.IsToggled = false; }
        }
        else
        {
            MaxSection.IsVisible = false;
            MaxConfirmSection.IsVisible = false;
            await Disable2FAAsync("disable_max");
        }
    }

    private async void OnLinkMaxClicked(object sender, EventArgs e)
    {
        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "get_link_url_max" };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                var url = doc.RootElement.GetProperty("url").GetString();
                if (!string.IsNullOrEmpty(url))
                    await Launcher.OpenAsync(url);
                MaxConfirmSection.IsVisible = true;
            }
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
    }

    /// <summary>
    /// A rejected code here also leaves the switch on and the section open.
    /// </summary>
    private async void OnConfirmMaxClicked(object sender, EventArgs e)
    {
        var code = MaxCodeEntry.Text?.Trim() ?? "";
        if (code.Length != 6) { ShowToast("Введите 6-значный код", true); return; }

        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var req = new { api_key = ApiKey, token, action = "confirm_max", code };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var resp = await client.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);

            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                ShowToast("MAX 2FA включена!");
                MaxConfirmSection.IsVisible = false;
                MaxCodeEntry.Text = "";
            }
            else
            {
                var msg = doc.RootElement.GetProperty("message").GetString();
                ShowToast(msg ?? "Неверный код", true);
            }
        }
        catch (Exception ex) { ShowToast(ex.Message, true); }
    }

    /// <summary>
    /// Returns to the root page, then calls RestartAnimation on it when it is a MainPage inside a
    /// NavigationPage.
    /// </summary>
    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Navigation.PopToRootAsync();

        // The lifted comparison is false when Application.Current is null, so the lookup below
        // runs only when at least one window exists.
        if (Application.Current?.Windows.Count > 0)
        {
            // Either cast yields null when a page has another type, and the ?. calls then skip
            // RestartAnimation.
            var rootPage = Application.Current.Windows[0].Page as NavigationPage;
            var mainPage = rootPage?.CurrentPage as MainPage;
            mainPage?.RestartAnimation();
        }
    }
}

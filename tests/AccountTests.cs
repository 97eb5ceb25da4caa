/*
 * Drives the app through AppHost's text commands (tap, type, toggle, file) and checks the screen
 * text that each Run returns. Accounts and server-side state come from the TestBackend helpers:
 * Account creates a user up front, and Post calls the backend API directly, either to arrange
 * state or to confirm what the app changed. Each test starts its own signed-out host through
 * HostTests.Start and hands it the test's _printed list. The two-factor test runs two hosts one
 * after the other, so the second has to log in from scratch.
 */
using CyberShield.Host;
using MauiApp2;
using Microsoft.Maui.Controls;
using OtpNet;
using Xunit;
using static TestBackend;

/// <summary>Jobs 2-7 through the app as the host joins it, against the backend replacement.</summary>
public class AccountTests
{
    private const string Password = "Str0ng!Passw0rd";
    /// <summary>
    /// xUnit makes a new instance for each Fact, so each test gets its own list of the lines its
    /// host prints.
    /// </summary>
    private readonly List<string> _printed = new();

    private AppHost Start() => HostTests.Start(signedIn: false, _printed);

    [Fact]
    public void RegisterFollowsThePasswordThenLogsInAndLogInWorksAgain()
    {
        using var host = Start();
        var name = NewName();
        host.Run("tap BtnRegister");
        host.Run("type RegUsernameEntry " + name);
        // This password has no special character, so its rule shows the cross mark. The full
        // Password is 15 characters and contains '!', so both the length rule and the
        // special-character rule then show the tick.
        Assert.Contains("✖ Спецсимвол (!@#$)", host.Run("type RegPasswordEntry Str0ngPassw0rd"));
        var screen = host.Run("type RegPasswordEntry " + Password);
        Assert.Contains("✔ Длина от 12 символов", screen);
        Assert.Contains("✔ Спецсимвол (!@#$)", screen);
        host.Run("tap RegisterBtn");
        Until(host, _printed, "Аккаунт создан! Входим...");
        Until(host, _printed, $"Label UsernameLabel \"{name}\"");

        // No element is named "Выйти", so FindTarget falls back to matching the visible text.
        host.Run("tap Выйти");
        Until(host, _printed, "BtnLogin");
        LogIn(host, _printed, name, Password, $"Label UsernameLabel \"{name}\"");
        Assert.IsType<ProfilePage>(host.CurrentPage);
    }

    [Fact]
    public void AWrongPasswordOrAnEmptyFieldShowsTheError()
    {
        var (name, _) = Account(Password);
        using var host = Start();
        var screen = LogIn(host, _printed, name, "Wr0ng!Password", "Неверный логин или пароль");
        Assert.IsType<LoginPage>(host.CurrentPage);
        // With no third word, the type command sets the Text to "", so the next login tries an
        // empty password.
        host.Run("type PasswordEntry");
        Assert.Contains("Введите логин и пароль", host.Run("tap LoginBtn"));
    }

    [Fact]
    public void GoogleTwoFactorConfirmedInSettingsIsAskedAtLogIn()
    {
        var (name, token) = Account(Password);
        Totp totp;
        // The first host is disposed before the second one starts, and the second starts signed
        // out, so two-factor has to be asked for at login.
        using (var host = Start())
        {
            LogIn(host, _printed, name, Password);
            host.Run("tap ⚙️ Настройки профиля");
            host.Run("tap TabSecurityBtn");
            host.Run("toggle GoogleSwitch");
            Until(host, _printed, "QrSection");
            var qr = host.Ui.Invoke(() => ((UriImageSource)host.CurrentPage.FindByName<Image>("QrImage").Source).Uri.ToString());
            // Reads the secret from the QR image's Uri: the Uri is unescaped, the part after
            // "secret=" is taken up to the next '&', and that is Base32-decoded to seed the Totp
            // used for both hosts' codes.
            totp = new Totp(Base32Encoding.ToBytes(Uri.UnescapeDataString(qr).Split("secret=")[1].Split('&')[0]));
            host.Run("type GoogleCodeEntry " + totp.ComputeTotp());
            host.Run("tap Подтвердить и включить");
            Until(host, _printed, "Google 2FA включена!");
        }
        using (var host = Start())
        {
            Assert.Contains("Метод: Google Authenticator", LogIn(host, _printed, name, Password, "TwoFABlock"));
            host.Run("type TwoFACodeEntry 000000");
            host.Run("tap Verify2FABtn");
            Assert.Contains("TwoFABlock", Until(host, _printed, "Неверный код"));
            host.Run("type TwoFACodeEntry " + totp.ComputeTotp());
            host.Run("tap Verify2FABtn");
            Until(host, _printed, $"Label UsernameLabel \"{name}\"");

            // With e-mail 2FA confirmed too, settings show both on and set neither up again;
            // turning e-mail off turns it off on the server.
            var email = name + "@mail.example";
            Post("api_app_settings.php", new { token, action = "change_email", new_email = email });
            Post("api_app_settings.php", new { token, action = "check_email" });
            // The confirmation code comes from TestBackend's Code helper rather than through the
            // app.
            Post("api_app_settings.php", new { token, action = "confirm_email", code = Code("email", email) });
            host.Run("tap ⚙️ Настройки профиля");
            host.Run("tap TabSecurityBtn");
            Until(host, _printed, "Switch EmailSwitch on");
            var screen = host.Run("show");
            Assert.Contains("Switch GoogleSwitch on", screen);
            Assert.DoesNotContain("QrSection", screen);
            Assert.DoesNotContain("EmailConfirmSection", screen);
            // Run returns only after Settle sees no outstanding HTTP request, so the app's
            // switch-off request has finished before get_2fa_status is queried.
            host.Run("toggle EmailSwitch");
            var status = Post("api_app_settings.php", new { token, action = "get_2fa_status" }).GetProperty("2fa");
            Assert.False(status.GetProperty("email").GetBoolean());
            Assert.True(status.GetProperty("google").GetBoolean());
        }
    }

    [Fact]
    public void ForgotPasswordAnswersForAKnownAndAnUnknownEmail()
    {
        var (name, token) = Account(Password);
        var email = name + "@mail.example";
        Post("api_app_settings.php", new { token, action = "change_email", new_email = email });
        using var host = Start();
        host.Run("tap BtnLogin");
        host.Run("tap Забыли пароль?");
        host.Run("type RecoveryEmailEntry " + email);
        host.Run("tap SendRecoveryBtn");
        Until(host, _printed, "Ссылка для сброса отправлена на почту!");
        // The recovery mail is checked in TestBackend's Printed, not in this host's _printed list.
        Assert.Contains($"[email → {email}] ссылка для сброса пароля аккаунта {name}", Printed);
        host.Run("tap Забыли пароль?");
        host.Run("type RecoveryEmailEntry nobody@mail.example");
        host.Run("tap SendRecoveryBtn");
        Until(host, _printed, "Аккаунт с такой почтой не найден");
    }

    [Fact]
    public void ProfileShowsTheAccountUploadsTheAvatarOpensTheLinkAndLogsOut()
    {
        var (name, _) = Account(Password);
        using var host = Start();
        var screen = LogIn(host, _printed, name, Password, "Пока нет достижений");
        Assert.Contains("Label ScoreLabel \"0\"", screen);
        Assert.Contains("👤 Пользователь", screen);
        var avatar = Path.GetTempFileName();
        File.WriteAllBytes(avatar, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        host.Run("file " + avatar);
        host.Run("tap AvatarBorder");
        Until(host, _printed, "Аватарка обновлена!");
        // WaitFor polls on the UI thread, for up to 10 seconds by default, until the border's
        // content has been replaced by an Image.
        Assert.True(host.WaitFor(() => host.CurrentPage.FindByName<Border>("AvatarBorder").Content is Image));

        host.Run("tap LinkTgBtn");
        // PrintingLauncher prints "open: " followed by the URI instead of opening it, so the link
        // appears among the printed lines.
        Until(host, _printed, "open: " + Server.Url + "link/");
        host.Run("tap Выйти");
        Assert.Contains("BtnLogin", Until(host, _printed, "[MainPage]"));
    }

    [Fact]
    public void ChangingThePasswordSignsOut()
    {
        var (name, _) = Account(Password);
        using var host = Start();
        LogIn(host, _printed, name, Password);
        host.Run("tap ⚙️ Настройки профиля");
        host.Run("tap TabSecurityBtn");
        host.Run("type OldPasswordEntry " + Password);
        host.Run("type NewPasswordEntry N3w!Passw0rd42");
        host.Run("tap Сменить пароль");
        Until(host, _printed, "Пароль изменен! Войдите заново.");
        Assert.Contains("BtnLogin", Until(host, _printed, "[MainPage]"));
        // The new password is confirmed by logging in through the API directly, without the app.
        Assert.Equal("success", Post("api_app_login.php", new { username = name, password = "N3w!Passw0rd42" }).GetProperty("status").GetString());
    }
}

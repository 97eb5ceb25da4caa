/*
 * Starts the app in the headless host and checks the splash-to-MainPage start both signed out and
 * signed in, a won Wordle game, and how back behaves on several pages. Start is also the shared
 * entry for the other test classes: it wires printed lines into a list, stores the token and waits
 * for MainPage. Tests in the assembly run one at a time, so only one host is running at once.
 */
using System.Reflection;
using CyberShield.Host;
using MauiApp2;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Jobs 1, 11 and 13, driving the app through the headless host as the start command does.</summary>
public class HostTests
{
    /// <summary>Starts the app, optionally signed in with a stored auth_token, and waits for MainPage.</summary>
    internal static AppHost Start(bool signedIn, List<string>? printed = null, string token = "token")
    {
        // When a list is given, each line the host prints is appended to it; otherwise the line is
        // dropped.
        var host = AppHost.Start(m => printed?.Add(m));
        // The token is stored on the UI thread before MainPage is awaited, so the signed-in start
        // reaches a MainPage that shows the cards.
        if (signedIn) host.Ui.Invoke(() => SecureStorage.SetAsync("auth_token", token).Wait());
        Assert.True(host.WaitFor(() => host.CurrentPage is MainPage));
        host.Run("wait 1");
        return host;
    }

    [Fact]
    public void StartShowsTheSplashThenMainPageSignedOutOrSignedIn()
    {
        using (var host = AppHost.Start(_ => { }))
        {
            // Right after start, the splash is still the current page.
            Assert.IsType<SplashScreenPage>(host.CurrentPage);
            Assert.True(host.WaitFor(() => host.CurrentPage is MainPage));
            var screen = host.Run("wait 1");
            Assert.Contains("Button BtnLogin \"Войти\"", screen);
            Assert.Contains("Button BtnRegister \"Регистрация\"", screen);
            Assert.DoesNotContain("CardsContainer", screen);
        }
        // The first host is disposed before this one starts.
        using (var host = Start(signedIn: true))
        {
            var screen = host.Run("show");
            Assert.Contains("CardsContainer", screen);
            Assert.Contains("Border CardTerminal (tap)", screen);
            Assert.DoesNotContain("BtnLogin", screen);
        }
    }

    [Fact]
    public void AWordleGameIsWonThroughTheGamesPage()
    {
        using var host = Start(signedIn: true);
        host.Run("tap CardGames");
        host.Run("tap Cipherle (Wordle)");
        var page = Assert.IsType<WordlePage>(host.CurrentPage);
        // Fixing the secret by reflection makes the guesses below deterministic.
        host.Ui.Invoke(() => typeof(WordlePage).GetField("_secret", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, "ВЗЛОМ"));
        host.Run("type GuessEntry ВИРУС");
        // A wrong guess costs one of the six tries.
        Assert.Contains("Попыток: 5", host.Run("tap CheckBtn"));
        host.Run("type GuessEntry ВЗЛОМ");
        Assert.Contains("🎉 Победа! Слово: ВЗЛОМ", host.Run("tap CheckBtn"));
    }

    [Fact]
    public void BackIsHandledByTheListedPagesAndDefaultElsewhere()
    {
        using var host = Start(signedIn: true);
        host.Run("tap CardTerminal");
        Assert.True(host.WaitFor(() => host.CurrentPage is TerminalPage));
        Assert.StartsWith("[MainPage]", host.Run("back"));
        host.Run("tap CardGames");
        Assert.True(host.WaitFor(() => host.CurrentPage is GamesPage));
        Assert.StartsWith("[MainPage]", host.Run("back"));
        // Backs from the listed pages only pop to MainPage, and the activity keeps running.
        Assert.False(host.Activity.IsFinishing);
        // MainPage is not listed: the default back has nothing to pop and finishes the activity.
        host.Run("back");
        Assert.True(host.Activity.IsFinishing);
    }

    [Fact]
    public void BackOnLoginPageTakesTheDefaultBack()
    {
        using var host = Start(signedIn: false);
        host.Run("tap BtnLogin");
        Assert.IsType<LoginPage>(host.CurrentPage);
        Assert.StartsWith("[MainPage]", host.Run("back"));
        Assert.False(host.Activity.IsFinishing);
    }
}

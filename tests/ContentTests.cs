using System.Reflection;
using CyberShield.Host;
using MauiApp2;
using Microsoft.Maui.Controls;
using Xunit;
using static TestBackend;

/// <summary>Jobs 8, 9, 10 and 12 through the app as the host joins it, against the backend replacement.</summary>
public class ContentTests
{
    private readonly List<string> _printed = new();

    [Fact]
    public void TerminalFindsADangerousUrlAndASafeFile()
    {
        using var host = HostTests.Start(signedIn: true, _printed);
        host.Run("tap CardTerminal");
        host.Run("type UrlEntry https://login.secure-bank-login.example/account");
        host.Run("tap CheckUrlBtn");
        Assert.Contains("подделка страницы входа банка", Until(host, _printed, "ОПАСНО"));

        host.Run("tap TabFileBorder");
        host.Run("file " + Path.GetTempFileName());
        host.Run("tap PickFileBtn");
        host.Run("tap CheckFileBtn");
        Assert.Contains("Пустой файл", Until(host, _printed, "БЕЗОПАСНО"));
    }

    [Fact]
    public void MapPicksACountryAndLoadsItsTranslatedNewsPerWindow()
    {
        using var host = HostTests.Start(signedIn: true, _printed);
        host.Run("tap CardLearn");
        Until(host, _printed, "[MapPage]");
        var map = host.CurrentPage.FindByName<WebView>("MapWebView");
        Assert.True(host.WaitFor(() => map.Source is HtmlWebViewSource html && html.Html.Contains("cybershield://country/RU")));

        host.Run("navigate MapWebView cybershield://country/RU");
        var screen = Until(host, _printed, "банк фишинг атака задела клиентов");
        Assert.Contains("🎣", screen);
        Assert.DoesNotContain("хакеры", screen);
        host.Run("tap Btn3Days");
        Assert.Contains("банк фишинг", Until(host, _printed, "хакеры утечка"));
        host.Run("tap банк фишинг атака задела клиентов");
        Assert.Contains("open: https://news.example/ru/1", _printed);

        host.Run("tap Btn1Day");
        host.Run("navigate MapWebView cybershield://country/DE");
        Until(host, _printed, "Новостей за этот период не найдено.");
    }

    [Fact]
    public void AQuizOfFiveQuestionsAddsItsPointsToTheProfile()
    {
        var (_, token) = Account("Str0ng!Passw0rd");
        using var host = HostTests.Start(signedIn: true, _printed, token);
        host.Run("tap CardGames");
        host.Run("tap QuizCard");
        host.Run("pick TopicPicker 1");
        host.Run("tap Начать квиз");
        var correct = typeof(QuizPage).GetField("_correctIndex", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (var question = 1; question <= 5; question++)
        {
            Until(host, _printed, $"Вопрос {question}/5");
            Assert.True(host.WaitFor(() => host.CurrentPage.FindByName<Button>("Opt1Btn").IsEnabled));
            var right = (int)host.Ui.Invoke(() => correct.GetValue(host.CurrentPage))!;
            // The first answer is right, the others wrong.
            var tapped = question == 1 ? right : (right + 1) % 3;
            Assert.Contains("Баллы: 10", host.Run($"tap Opt{tapped + 1}Btn"));
        }
        Until(host, _printed, "Ваш результат: 10 баллов");
        Assert.True(host.WaitFor(() => host.CurrentPage is GamesPage, 10));
        host.Run("back");
        host.Run("tap AvatarContainer");
        var profile = Until(host, _printed, "Label ScoreLabel \"10\"");
        Assert.Contains("Label GamesLabel \"1\"", profile);
    }

    [Fact]
    public void TheAssistantNamesRiskyPatternsAndRefusesAnEmptyMessage()
    {
        using var host = HostTests.Start(signedIn: true, _printed);
        host.Run("tap CardAI");
        host.Run("type MessageEditor query = \"SELECT * FROM users WHERE name = '\" + name");
        host.Run("tap SendBtn");
        Assert.Contains("SQL-инъекции", Until(host, _printed, "Найдены риски"));
        host.Run("type MessageEditor");
        Assert.Contains("Введите код или сообщение", host.Run("tap SendBtn"));
    }
}

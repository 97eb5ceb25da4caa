/*
 * Drives the signed-in app through the headless host's text commands and checks the terminal, map
 * news, quiz and assistant screens against the loopback backend. Each step sends a command with
 * host.Run, which returns the screen text. Until polls both that screen and the _printed lines
 * until the expected text appears. Private QuizPage fields are read and set by reflection to steer
 * answers and to make one question load fail, and the map is driven by raising WebView navigation
 * events for the custom country scheme.
 */
using System.Reflection;
using CyberShield.Host;
using MauiApp2;
using Microsoft.Maui.Controls;
using Xunit;
using static TestBackend;

/// <summary>Jobs 8, 9, 10 and 12 through the app as the host joins it, against the backend replacement.</summary>
public class ContentTests
{
    /// <summary>
    /// Collects what the host prints, such as opened URLs; xUnit makes a new instance for each
    /// test, so each test starts with an empty list.
    /// </summary>
    private readonly List<string> _printed = new();

    [Fact]
    public void TerminalFindsADangerousUrlAndASafeFile()
    {
        using var host = HostTests.Start(signedIn: true, _printed);
        host.Run("tap CardTerminal");
        host.Run("type UrlEntry https://login.secure-bank-login.example/account");
        host.Run("tap CheckUrlBtn");
        // Until returns the screen, so the reason text must be on screen and not only in a printed
        // line.
        Assert.Contains("подделка страницы входа банка", Until(host, _printed, "ОПАСНО"));

        host.Run("tap TabFileBorder");
        // GetTempFileName creates a zero-byte file, which is the file the check below is expected
        // to call empty.
        host.Run("file " + Path.GetTempFileName());
        host.Run("tap PickFileBtn");
        host.Run("tap CheckFileBtn");
        Assert.Contains("Пустой файл", Until(host, _printed, "БЕЗОПАСНО"));

        // 10 characters of all four classes: about 10^8.73 s at 10^11 guesses a second, 17 years.
        host.Run("tap TabPassBorder");
        Assert.Contains("Взлом: 17.1 лет", host.Run("type PassEntry Abcdefgh1!"));
    }

    [Fact]
    public void MapPicksACountryAndLoadsItsTranslatedNewsPerWindow()
    {
        using var host = HostTests.Start(signedIn: true, _printed);
        host.Run("tap CardLearn");
        Until(host, _printed, "[MapPage]");
        var map = host.CurrentPage.FindByName<WebView>("MapWebView");
        // Waits until the map HTML carries the RU link, so the navigation below reaches a loaded
        // map.
        Assert.True(host.WaitFor(() => map.Source is HtmlWebViewSource html && html.Html.Contains("cybershield://country/RU")));

        host.Run("navigate MapWebView cybershield://country/RU");
        var screen = Until(host, _printed, "банк фишинг атака задела клиентов");
        Assert.Contains("🎣", screen);
        Assert.DoesNotContain("хакеры", screen);
        host.Run("tap Btn3Days");
        Assert.Contains("банк фишинг", Until(host, _printed, "хакеры утечка"));
        host.Run("tap банк фишинг атака задела клиентов");
        // Assert.Contains on the list needs a printed line equal to this text, not one that merely
        // holds it.
        Assert.Contains("open: https://news.example/ru/1", _printed);

        host.Run("tap Btn1Day");
        host.Run("navigate MapWebView cybershield://country/DE");
        Until(host, _printed, "Новостей за этот период не найдено.");

        // A second pick while the first still loads: only the latest country's news are listed.
        host.Ui.Invoke(() =>
        {
            // Both events are raised in one UI-thread call, so the US pick arrives while the RU
            // news are still loading.
            foreach (var country in new[] { "RU", "US" })
                ((IWebViewController)map).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, map.Source, "cybershield://country/" + country));
        });
        Until(host, _printed, "DDoS атака на больниц сеть");
        Assert.DoesNotContain("банк фишинг", host.Run("show"));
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
        // Back in the pause after an answer: the closed quiz loads no further question.
        var left = Assert.IsType<QuizPage>(host.CurrentPage);
        Assert.True(host.WaitFor(() => left.FindByName<Button>("Opt1Btn").IsEnabled));
        // The answer and the back run in one UI call, so the back lands inside the pause after the
        // answer.
        host.Ui.Invoke(() => { left.FindByName<Button>("Opt1Btn").SendClicked(); host.Activity.OnBackPressed(); });
        Thread.Sleep(3000);
        Assert.IsType<GamesPage>(host.CurrentPage);
        // The left page still reads question 1, which shows that no second question loaded after
        // the wait.
        Assert.Equal("Вопрос 1/5", host.Ui.Invoke(() => left.FindByName<Label>("ProgressLabel").Text));

        host.Run("tap Начать квиз");
        var quiz = Assert.IsType<QuizPage>(host.CurrentPage);
        var correct = typeof(QuizPage).GetField("_correctIndex", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var topic = typeof(QuizPage).GetField("_topic", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var right = 0;
        for (var question = 1; question <= 5; question++)
        {
            Until(host, _printed, $"Вопрос {question}/5");
            Assert.True(host.WaitFor(() => quiz.FindByName<Button>("Opt1Btn").IsEnabled));
            // The third question fails to load (no questions on its topic); its buttons score
            // nothing, not even the one at the second question's right index.
            if (question == 3) Until(host, _printed, "Нет вопросов по этой теме");
            else right = (int)host.Ui.Invoke(() => correct.GetValue(quiz))!;
            // The topic is set after a question has loaded, so it steers the next load; question
            // 2's unknown topic is what makes question 3 fail.
            host.Ui.Invoke(() => topic.SetValue(quiz, question == 2 ? "Нет такой темы" : "Пароли"));
            // The first answer is right, the others wrong.
            var tapped = question is 1 or 3 ? right : (right + 1) % 3;
            // Trace: if right is 2, a wrong tap is (2 + 1) % 3 = 0, so Opt1Btn; at question 3,
            // right still holds question 2's index, and the score stays 10 after every tap.
            Assert.Contains("Баллы: 10", host.Run($"tap Opt{tapped + 1}Btn"));
        }
        Until(host, _printed, "Ваш результат: 10 баллов");
        Assert.True(host.WaitFor(() => host.CurrentPage is GamesPage, 10));
        host.Run("back");
        host.Run("tap AvatarContainer");
        var profile = Until(host, _printed, "Label ScoreLabel \"10\"");
        // Only one game is counted, so the quiz left by back at the start adds no game.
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
        // The command without text leaves the editor empty before the send.
        host.Run("type MessageEditor");
        Assert.Contains("Введите код или сообщение", host.Run("tap SendBtn"));
    }
}

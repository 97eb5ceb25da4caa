/*
 * Runs a five-question quiz on one topic. Each question is fetched as JSON from a quiz endpoint,
 * and its three options are shuffled onto three buttons while a 15-second dispatcher timer counts
 * down. LoadNextQuestion, OnOptionClicked and SkipQuestion form a loop that advances
 * _currentQuestion until it reaches _totalQuestions, and then ShowResults posts the score for a
 * signed-in user and pops the page. The loading code, the timer tick and the click handler share
 * _isAnswered and _correctIndex, and _isClosed lets pending async work stop once the page has left
 * the navigation stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace MauiApp2
{
    public partial class QuizPage : ContentPage
    {
        /// <summary>
        /// Both endpoints are resolved once, when the type is first used, and every QuizPage
        /// instance shares them.
        /// </summary>
        private static readonly string ApiUrl = BackendUrl.For("https://quiz-service.example/api_quiz.php");
        private static readonly string ScoreApiUrl = BackendUrl.For("https://quiz-service.example/api_app_add_score.php");

        private string _topic;
        /// <summary>
        /// Grows by 10 per correct answer, so five questions give at most 50.
        /// </summary>
        private int _score = 0;
        /// <summary>
        /// Zero-based index of the question being shown; the quiz ends when it reaches
        /// _totalQuestions.
        /// </summary>
        private int _currentQuestion = 0;
        private int _totalQuestions = 5;
        /// <summary>
        /// Makes a question count only once: the first click or timeout sets it, and both
        /// OnOptionClicked and the timer tick check it.
        /// </summary>
        private bool _isAnswered = false;
        /// <summary>
        /// Button position (0 to 2) of the correct answer after shuffling. It stays -1 while no
        /// question is loaded, so the click handler has no button to highlight green.
        /// </summary>
        private int _correctIndex = -1;
        // Страница закрыта: квиз дальше не идёт
        private bool _isClosed = false;

        // Таймер
        private int _timeLeft = 15;
        /// <summary>
        /// Replaced for every question; StartTimer stops the previous one first.
        /// </summary>
        private Microsoft.Maui.Dispatching.IDispatcherTimer _timer;

        public QuizPage(string topic)
        {
            InitializeComponent();
            _topic = topic;
            // Not awaited: the constructor returns while the first question is fetched in the
            // background.
            LoadNextQuestion();
        }

        /// <summary>
        /// Because this is async void, exceptions are caught inside. Each path either shows a
        /// question and starts the timer or shows an error text, and most error paths re-enable
        /// buttons so a click can move on.
        /// </summary>
        private async void LoadNextQuestion()
        {
            if (_isClosed) return;
            if (_currentQuestion >= _totalQuestions)
            {
                await ShowResults();
                return;
            }

            // Reset per question so the next click is scored against the new answer rather than
            // the previous one.
            _isAnswered = false;
            _correctIndex = -1;
            ProgressLabel.Text = $"Вопрос {_currentQuestion + 1}/{_totalQuestions}";
            QuestionLabel.Text = "Генерация вопроса...";

            // Блокируем кнопки
            Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = false;

            // Сброс цветов
            Opt1Btn.BackgroundColor = Color.FromArgb("#1e293b");
            Opt2Btn.BackgroundColor = Color.FromArgb("#1e293b");
            Opt3Btn.BackgroundColor = Color.FromArgb("#1e293b");
            Opt1Btn.TextColor = Opt2Btn.TextColor = Opt3Btn.TextColor = Colors.White;

            try
            {
                // A new client per request with its own 30-second limit; a timeout surfaces as the
                // TaskCanceledException caught below.
                using var client = new HttpClient();
                // Если нейросеть думает дольше 30 секунд, обрываем запрос
                client.Timeout = TimeSpan.FromSeconds(30);

                // The topic is escaped so spaces or symbols in it cannot break the query string.
                var response = await client.GetStringAsync($"{ApiUrl}?topic={Uri.EscapeDataString(_topic)}");
                // The page may have closed while the request was in flight; after that nothing on
                // it is touched.
                if (_isClosed) return;

                if (string.IsNullOrWhiteSpace(response))
                {
                    QuestionLabel.Text = "Сервер вернул пустой ответ. Попробуй ещё раз.";
                    Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                    // Пропуск только первой кнопкой: OnOptionClicked этот вопрос не считает
                    _isAnswered = true;
                    // SkipQuestion removes itself when used, so this subscription does not pile up
                    // across questions.
                    Opt1Btn.IsEnabled = true;
                    Opt1Btn.Clicked += SkipQuestion;
                    return;
                }

                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(response);
                }
                catch
                {
                    // Сервер вернул не JSON (например, текст ошибки PHP)
                    QuestionLabel.Text = "Некорректный ответ сервера. Попробуй позже.";
                    Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                    // With _isAnswered false and _correctIndex still -1, a click on any button
                    // takes the wrong-answer path of OnOptionClicked. That path marks the button
                    // red, adds no points and advances after two seconds.
                    Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
                    return;
                }

                // Disposes the parsed document once the values have been read out of it.
                using (doc)
                {
                    // The payload is used only when status is the string "success"; any other or
                    // missing status goes to the branch that shows the server's message.
                    if (doc.RootElement.TryGetProperty("status", out var statusEl) &&
                        statusEl.GetString() == "success")
                    {
                        if (!doc.RootElement.TryGetProperty("data", out var dataEl))
                        {
                            QuestionLabel.Text = "Нейросеть не вернула вопрос. Попробуй ещё раз.";
                            Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                            Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
                            return;
                        }

                        string question = dataEl.TryGetProperty("question", out var qEl) ? qEl.GetString() : null;
                        if (string.IsNullOrWhiteSpace(question))
                        {
                            QuestionLabel.Text = "Нейросеть вернула пустой вопрос. Попробуй ещё раз.";
                            Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                            Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
                            return;
                        }

                        // At least three options are required; items after the third are ignored.
                        if (!dataEl.TryGetProperty("options", out var optionsEl) ||
                            optionsEl.ValueKind != JsonValueKind.Array ||
                            optionsEl.GetArrayLength() < 3)
                        {
                            QuestionLabel.Text = "Нейросеть вернула неполные варианты ответа. Попробуй ещё раз.";
                            Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                            Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
                            return;
                        }

                        QuestionLabel.Text = question;

                        // A JSON null falls back to a numbered placeholder, while a non-string
                        // value makes GetString throw and ends in the general catch.
                        List<string> options = new List<string>
                        {
                            optionsEl[0].GetString() ?? "Вариант 1",
                            optionsEl[1].GetString() ?? "Вариант 2",
                            optionsEl[2].GetString() ?? "Вариант 3"
                        };
                        // Without correct_index the first option counts as correct. A value
                        // outside 0 to 2 makes the lookup below throw, which also ends in the
                        // general catch.
                        int correctIdx = dataEl.TryGetProperty("correct_index", out var ciEl) ? ciEl.GetInt32() : 0;

                        string correctText = options[correctIdx];

                        // Перемешиваем
                        var rnd = new Random();
                        // Ordering by a random key per item gives a fresh shuffle for each
                        // question.
                        options = options.OrderBy(x => rnd.Next()).ToList();

                        Opt1Btn.Text = options[0];
                        Opt2Btn.Text = options[1];
                        Opt3Btn.Text = options[2];

                        // The correct answer is found again by its text. For example, options A,
                        // B, C with correct_index 1 give correctText B, and a shuffle to B, A, C
                        // yields 0, meaning Opt1Btn. If two options share the same text, IndexOf
                        // returns the first.
                        _correctIndex = options.IndexOf(correctText);

                        Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;

                        // The countdown starts only once the buttons are live.
                        StartTimer();
                    }
                    else
                    {
                        // A missing or blank message is replaced by a generic one, so the label
                        // never shows just the prefix.
                        var msg = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
                        if (string.IsNullOrWhiteSpace(msg))
                        {
                            msg = "Нейросеть не смогла сгенерировать вопрос (сервер не вернул описание).";
                        }
                        QuestionLabel.Text = "Ошибка: " + msg;
                        Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                        Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so this branch
                // covers the 30-second limit set above.
                QuestionLabel.Text = "Сервер не ответил за 30 секунд. Проверь интернет и попробуй снова.";
                Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                var errText = string.IsNullOrWhiteSpace(ex.Message) ? "неизвестная ошибка" : ex.Message;
                QuestionLabel.Text = "Ошибка сети: " + errText;
                Opt1Btn.Text = Opt2Btn.Text = Opt3Btn.Text = "—";
                Opt1Btn.IsEnabled = Opt2Btn.IsEnabled = Opt3Btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reached only after an empty response; it advances without changing the score.
        /// </summary>
        private void SkipQuestion(object sender, EventArgs e)
        {
            // Unsubscribed first so that a later click on Opt1Btn is not also treated as a skip.
            Opt1Btn.Clicked -= SkipQuestion;
            _currentQuestion++;
            LoadNextQuestion();
        }

        private void StartTimer()
        {
            _timeLeft = 15;
            TimerLabel.Text = _timeLeft.ToString();
            TimerBorder.Stroke = Color.FromArgb("#3b82f6");

            // Stopping the old timer keeps two countdowns from ticking at once.
            _timer?.Stop();
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (s, e) =>
            {
                // Once the question is answered, a tick that was already queued does nothing.
                if (_isAnswered) return;

                _timeLeft--;
                TimerLabel.Text = _timeLeft.ToString();

                // The border turns red for the last five seconds, from 5 down to 0.
                if (_timeLeft <= 5)
                {
                    TimerBorder.Stroke = Color.FromArgb("#ef4444"); // Красный
                }

                // At zero the answer is forced with a null sender, which the click handler scores
                // as wrong while still showing the correct button.
                if (_timeLeft <= 0)
                {
                    _timer?.Stop();
                    // Время вышло — автоматически засчитываем неправильный ответ (пустой)
                    OnOptionClicked(null, EventArgs.Empty);
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Handles both real clicks and the timeout; sender is cast to Button and may be null.
        /// </summary>
        private async void OnOptionClicked(object sender, EventArgs e)
        {
            // The first call per question wins, and later clicks or a late timer call are ignored.
            if (_isAnswered) return;

            _isAnswered = true;
            _timer?.Stop(); // Останавливаем таймер, если ответили до 0

            var btn = sender as Button;
            // The clicked button is compared with the shuffled position of the correct answer;
            // when _correctIndex is -1, no case matches.
            if ((btn == Opt1Btn && _correctIndex == 0) ||
                (btn == Opt2Btn && _correctIndex == 1) ||
                (btn == Opt3Btn && _correctIndex == 2))
            {
                _score += 10;
                ScoreLabel.Text = $"Баллы: {_score}";
                btn.BackgroundColor = Color.FromArgb("#10b981"); // Зеленый
            }
            else
            {
                // Если кликнули НЕПРАВИЛЬНО, подсвечиваем нажатую в красный
                if (btn != null) btn.BackgroundColor = Color.FromArgb("#ef4444"); // Красный

                // И ВСЕГДА подсвечиваем правильный ответ зеленым, чтобы было видно, где правда (если вопрос загружен)
                if (_correctIndex >= 0) (_correctIndex == 0 ? Opt1Btn : _correctIndex == 1 ? Opt2Btn : Opt3Btn).BackgroundColor = Color.FromArgb("#10b981");
            }

            // The colours stay visible for two seconds before the next question loads.
            await Task.Delay(2000);
            _currentQuestion++;
            LoadNextQuestion();
        }

        /// <summary>
        /// Awaited by LoadNextQuestion once the last question has been counted.
        /// </summary>
        private async Task ShowResults()
        {
            QuestionLabel.Text = "🎉 Квиз завершен!";

            // Скрываем варианты ответов И ТАЙМЕР
            OptionsLayout.IsVisible = false;
            TimerBorder.IsVisible = false;

            ProgressLabel.Text = $"Ваш результат: {_score} баллов";

            // Отправляем счет
            string token = await SecureStorage.GetAsync("auth_token");
            bool isLoggedIn = !string.IsNullOrEmpty(token);

            // A signed-in user with zero points gets neither a post nor the sign-in hint.
            if (isLoggedIn && _score > 0)
            {
                try
                {
                    using var client = new HttpClient();
                    var content = new StringContent(
                        JsonSerializer.Serialize(new { token = token, points = _score }),
                        Encoding.UTF8, "application/json"
                    );
                    // The response is not inspected and any exception is swallowed, so a failed
                    // save still lets the results screen finish.
                    await client.PostAsync(ScoreApiUrl, content);
                }
                catch { }
            }
            else if (!isLoggedIn)
            {
                QuestionLabel.Text += "\n(Войдите, чтобы сохранить баллы)";
            }

            // The result stays on screen for three seconds; if the user left meanwhile, _isClosed
            // prevents a second pop.
            await Task.Delay(3000);
            if (!_isClosed) await Navigation.PopAsync();
        }

        private async void OnBackClicked(object sender, EventArgs e)
        {
            // Stops the countdown at once; OnDisappearing stops it again and sets _isClosed.
            _timer?.Stop();
            await Navigation.PopAsync();
        }

        // Кнопка «Выйти» или системная «Назад»: страница ушла со стека, квиз останавливается
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // LoadNextQuestion and ShowResults check this after their awaits, so no further
            // request or navigation happens once the page is gone.
            _isClosed = true;
            _timer?.Stop();
        }
    }
}

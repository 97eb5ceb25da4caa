using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif

namespace MauiApp2;

public partial class MapPage : ContentPage
{
    /// <summary>
    /// LoadNews adds country and time as query parameters to this URL; TranslateApiUrl instead
    /// receives a JSON POST with every title in one request.
    /// </summary>
    private static readonly string NewsApiUrl = BackendUrl.For("https://news-feed.example/api_news.php");
    private static readonly string TranslateApiUrl = BackendUrl.For("https://news-feed.example/translate_news.php");
    /// <summary>
    /// Stays empty until a country is picked; OnTimeFilterClicked checks for empty to avoid loading
    /// news with no country.
    /// </summary>
    private string _currentCountry = "";
    /// <summary>
    /// Holds "1d", "3d" or "7d" and is sent as the time parameter. It starts as "1d" to match
    /// Btn1Day, which the markup highlights.
    /// </summary>
    private string _currentTimeFilter = "1d";
    /// <summary>
    /// Counts LoadNews calls; a call that a newer one has overtaken drops its reply, so cards of
    /// another country or period never join the list.
    /// </summary>
    private int _newsRequest = 0;
#if WINDOWS
    /// <summary>Set once the web messages are subscribed, so a later navigation adds no second handler.</summary>
    private bool _webMessagesHooked = false;
#endif

    public MapPage()
    {
        InitializeComponent();
        LoadMap();
    }

    /// <summary>
    /// The constructor does not await this method, so the page can appear before the map loads;
    /// exceptions are caught here and shown in an alert.
    /// </summary>
    private async void LoadMap()
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("map.html");
            using var reader = new StreamReader(stream);
            var htmlContent = await reader.ReadToEndAsync();

            MapWebView.Source = new HtmlWebViewSource { Html = htmlContent };
            
            // The native WebView2 and its CoreWebView2 are reached inside the Navigated handler
            // rather than right after Source is set.
#if WINDOWS
            MapWebView.Navigated += (s, e) =>
            {
                var platformWebView = MapWebView.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
                if (platformWebView != null && !_webMessagesHooked)
                {
                    _webMessagesHooked = true;
                    platformWebView.CoreWebView2.WebMessageReceived += (sender, args) =>
                    {
                        // Moves to the main thread because LoadNews changes controls.
                        string countryCode = args.TryGetWebMessageAsString();
                        MainThread.BeginInvokeOnMainThread(() => OnCountryClicked(countryCode));
                    };
                }
            };
#endif
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", $"Не удалось загрузить карту: {ex.Message}", "ОК");
        }
    }

    private void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
    {
        if (e.Url.StartsWith("cybershield://country/"))
        {
            e.Cancel = true;
            string countryCode = e.Url.Replace("cybershield://country/", "");
            OnCountryClicked(countryCode);
        }
    }

    private async void OnCountryClicked(string countryCode)
    {
        _currentCountry = countryCode;
        await LoadNews(countryCode, _currentTimeFilter);
    }

    /// <summary>
    /// Works out the filter from which Border was tapped; any Border other than Btn3Days or
    /// Btn7Days means "1d".
    /// </summary>
    private async void OnTimeFilterClicked(object sender, TappedEventArgs e)
    {
        if (sender is Border btn)
        {
            string newTimeFilter = "1d";
            if (btn == Btn3Days) newTimeFilter = "3d";
            else if (btn == Btn7Days) newTimeFilter = "7d";

            // Returns early only when the same filter is tapped again and the list already has
            // children. Error labels count as children too, so tapping the same filter after an
            // error also does nothing.
            if (newTimeFilter == _currentTimeFilter && NewsList.Children.Count > 0)
            {
                return;
            }

            _currentTimeFilter = newTimeFilter;
            // Resets all three buttons first and then highlights the tapped one, so only one looks
            // selected.
            ResetTimeButtons();
            btn.BackgroundColor = Color.FromArgb("#3b82f6");
            if (btn.Content is Label lbl) lbl.TextColor = Colors.White;

            // Without a country the filter is still stored, and the next country pick uses it.
            if (!string.IsNullOrEmpty(_currentCountry))
            {
                await LoadNews(_currentCountry, _currentTimeFilter);
            }
        }
    }

    private void ResetTimeButtons()
    {
        foreach (var btn in new[] { Btn1Day, Btn3Days, Btn7Days })
        {
            btn.BackgroundColor = Color.FromArgb("#1e293b");
            if (btn.Content is Label lbl) lbl.TextColor = Color.FromArgb("#9ca3af");
        }
    }

    /// <summary>
    /// Clears the list and starts the spinner before the request. The finally block stops the
    /// spinner on every exit of the latest call, including the early returns.
    /// </summary>
    private async Task LoadNews(string countryCode, string timeFilter)
    {
        int request = ++_newsRequest;
        NewsTitle.Text = "Новости: " + countryCode.ToUpper();
        NewsList.Children.Clear();
        LoadingSpinner.IsVisible = true;
        LoadingSpinner.IsRunning = true;

        try
        {
            // A timeout after 20 seconds arrives as the TaskCanceledException caught below.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(20);
            
            string url = NewsApiUrl + "?country=" + countryCode + "&time=" + timeFilter;
            var jsonString = await httpClient.GetStringAsync(url);
            if (request != _newsRequest) return;
            
            // JsonDocument.Parse would throw on an empty body, so that case gets its own message
            // first.
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                AddErrorLabel("Сервер вернул пустой ответ.");
                return;
            }

            using var jsonResponse = JsonDocument.Parse(jsonString);

            // Only a status of "success" goes on. Any other value, or no status at all, shows the
            // server's message field or a fallback.
            if (jsonResponse.RootElement.TryGetProperty("status", out var statusEl) && statusEl.GetString() == "success")
            {
                if (jsonResponse.RootElement.TryGetProperty("articles", out var articles) && articles.ValueKind == JsonValueKind.Array)
                {
                    if (articles.GetArrayLength() == 0)
                    {
                        AddErrorLabel("Новостей за этот период не найдено.");
                        return;
                    }

                    var titles = new List<string>();
                    var urls = new List<string>();

                    foreach (var art in articles.EnumerateArray())
                    {
                        // A missing title or url becomes an empty string, so both lists stay the
                        // same length and index i pairs a title with its url.
                        var title = art.TryGetProperty("title", out var tEl) ? tEl.GetString() : "";
                        var articleUrl = art.TryGetProperty("url", out var uEl) ? uEl.GetString() : "";
                        titles.Add(title ?? "");
                        urls.Add(articleUrl ?? "");
                    }

                    var translated = await TranslateTitles(titles);
                    if (request != _newsRequest) return;

                    for (int i = 0; i < titles.Count; i++)
                    {
                        // If fewer translations come back, the original title fills the gap; with
                        // 5 titles and 3 translations, cards 4 and 5 show the original text. Extra
                        // translations are ignored.
                        string title = (i < translated.Count) ? translated[i] : titles[i];
                        NewsList.Children.Add(CreateNewsCard(title, urls[i]));
                    }
                }
                else
                {
                    AddErrorLabel("Новостей не найдено (неверный формат ответа).");
                }
            }
            else
            {
                var msg = jsonResponse.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
                AddErrorLabel($"Ошибка сервера: {msg ?? "неизвестно"}");
            }
        }
        catch (TaskCanceledException)
        {
            if (request == _newsRequest) AddErrorLabel("Сервер не ответил за 20 секунд. Проверьте интернет.");
        }
        catch (Exception ex)
        {
            if (request == _newsRequest) AddErrorLabel("Ошибка загрузки: " + (string.IsNullOrWhiteSpace(ex.Message) ? "неизвестная ошибка" : ex.Message));
        }
        finally
        {
            if (request == _newsRequest)
            {
                LoadingSpinner.IsVisible = false;
                LoadingSpinner.IsRunning = false;
            }
        }
    }

    /// <summary>
    /// Posts {"texts":[...]} and returns the "translations" array. A network error, a body that
    /// isn't valid JSON, or a status other than success all return the input list unchanged.
    /// </summary>
    private async Task<List<string>> TranslateTitles(List<string> titles)
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(20);
            var requestBody = new { texts = titles };
            var jsonContent = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(TranslateApiUrl, jsonContent);
            var result = await response.Content.ReadAsStringAsync();
            
            using var doc = JsonDocument.Parse(result);
            // The HTTP status code is not checked; only the body's own status field decides
            // success.
            if (doc.RootElement.TryGetProperty("status", out var stEl) && stEl.GetString() == "success")
            {
                if (doc.RootElement.TryGetProperty("translations", out var trans) && trans.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (var t in trans.EnumerateArray()) list.Add(t.GetString() ?? "");
                    return list;
                }
            }

        }
        catch
        {
        }
        return titles;
    }

    /// <summary>
    /// CreateNewsCard gets the translated title, so the emoji is matched against that text. Tapping
    /// the card opens the url through Launcher; an empty url makes the tap do nothing.
    /// </summary>
    private Border CreateNewsCard(string title, string url)
    {
        string emoji = GetEmojiForTitle(title);
        var card = new Border
        {
            Stroke = Color.FromArgb("#1f2937"),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#161b22"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Padding = 15,
            Margin = new Thickness(0, 0, 0, 0)
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 15
        };

        var iconBorder = new Border
        {
            Stroke = Color.FromArgb("#3b82f6"),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#1e293b"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            WidthRequest = 50,
            HeightRequest = 50,
            Content = new Label { Text = emoji, FontSize = 24, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
        };

        var textLabel = new Label
        {
            Text = title,
            TextColor = Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };

        grid.Add(iconBorder, 0, 0);
        grid.Add(textLabel, 1, 0);
        card.Content = grid;

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (s, e) =>
        {
            if (!string.IsNullOrEmpty(url))
            {
                await Launcher.OpenAsync(url);
            }
        };
        card.GestureRecognizers.Add(tap);

        return card;
    }

    /// <summary>
    /// Checks rules from top to bottom on the lowercased title, and the first match wins. A title
    /// containing both "ddos" and "взлом" gets 🌐, because the DDoS rule runs before the hacking
    /// rule.
    /// </summary>
    private string GetEmojiForTitle(string title)
    {
        string t = title.ToLower();
        if (t.Contains("ddos") || t.Contains("сеть")) return "🌐";
        if (t.Contains("фишинг") || t.Contains("удочка")) return "🎣";
        if (t.Contains("вирус") || t.Contains("malware") || t.Contains("троян")) return "🦠";
        if (t.Contains("утечка") || t.Contains("база данных")) return "💾";
        if (t.Contains("фронт") || t.Contains("война") || t.Contains("армия") || Regex.IsMatch(t, @"\bес\b") || t.Contains("политик")) return "⚔\uFE0F";
        if (t.Contains("деньги") || t.Contains("рубл") || t.Contains("млн") || t.Contains("крипт") || t.Contains("банк")) return "💰";
        if (t.Contains("мошенник") || t.Contains("обман")) return "🎣";
        if (t.Contains("взлом") || t.Contains("хакер") || t.Contains("атака")) return "🚨";
        // The fallback emoji matches the last legend entry in the markup.
        return "🛡\uFE0F";
    }

    /// <summary>
    /// Error messages go into NewsList alongside cards, so the next LoadNews clears them.
    /// </summary>
    private void AddErrorLabel(string text)
    {
        NewsList.Children.Add(new Label
        {
            Text = text,
            TextColor = Color.FromArgb("#ef4444"),
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 20, 0, 0)
        });
    }

    /// <summary>
    /// Goes back to the previous page on the navigation stack.
    /// </summary>
    public void HandleBack() => OnBackTapped(this, null);

    private async void OnBackTapped(object sender, TappedEventArgs e)
    {
        await Navigation.PopAsync();
    }
}

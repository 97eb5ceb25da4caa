/*
 * Loads the signed-in user's profile from the backend each time the page appears, fills the
 * labels, avatar, badge chips and link buttons from the JSON reply, and then fades and slides the
 * card into view. The shared state is the auth token in SecureStorage: every network handler reads
 * it, sends it with the api key, and stops when it is missing, while logout and a non-success
 * profile reply both delete it and return to the root page. Avatar upload posts the picked image
 * as multipart form data and reloads the profile when it succeeds. The two link handlers ask the
 * settings endpoint for a link URL and open it with the system launcher. Load and upload errors
 * appear as a toast that hides itself after about 3.6 seconds.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.Layouts;

namespace MauiApp2;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ProfilePage : ContentPage
{
    private static readonly string ApiUrl = BackendUrl.For("https://app-backend.example/api_app_profile.php");
    private static readonly string UploadUrl = BackendUrl.For("https://app-backend.example/upload_avatar.php");
    private const string ApiKey = "YOUR_API_KEY";
    /// <summary>
    /// Prefix joined to the relative avatar path by plain concatenation, so an avatar value of
    /// avatars/7.png becomes this prefix directly followed by avatars/7.png.
    /// </summary>
    private static readonly string BaseUrl = BackendUrl.For("https://app-backend.example/");

    /// <summary>
    /// Maps achievement ids sent by the backend to display titles; an id missing from this map is
    /// shown as the raw id.
    /// </summary>
    private readonly Dictionary<string, string> AchievementNames = new()
    {
        {"phishing", "🎣 Охотник на фишинг"},
        {"passwords", "🔑 Мастер паролей"},
        {"social", "🧠 Психолог"},
        {"network", "🌐 Сетевой страж"},
        {"malware", "🛡️ Антивирус"},
        {"mobile", "📱 Мобильный агент"},
        {"gaming", "🎮 Кибер-геймер"},
        {"data", "💾 Хранитель данных"}
    };

    public ProfilePage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Resetting the start state before the load makes the entrance animation replay on every
        // appearance, including a return from settings. Because the load is awaited first, the
        // card stays invisible while the request runs.
        ProfileCard.Opacity = 0;
        ProfileCard.TranslationY = 30;
        await LoadProfileAsync();
        await Task.WhenAll(
            ProfileCard.FadeTo(1, 500, Easing.CubicOut),
            ProfileCard.TranslateTo(0, 0, 500, Easing.CubicOut)
        );
    }

    /// <summary>
    /// Fire-and-forget, since callers do not await it. Overlapping calls share one border, so an
    /// earlier call's fade-out also hides a message shown by a later call.
    /// </summary>
    private async void ShowToast(string message, bool isError = false)
    {
        ToastLabel.Text = message;
        ToastNotification.BackgroundColor = isError ? Color.FromArgb("#ef4444") : Color.FromArgb("#10b981");
        ToastNotification.IsVisible = true;
        // The toast starts transparent and 20 units up, then slides down into place as it fades
        // in.
        ToastNotification.Opacity = 0;
        ToastNotification.TranslationY = -20;
        
        await Task.WhenAll(
            ToastNotification.FadeTo(1, 300),
            ToastNotification.TranslateTo(0, 0, 300)
        );
        
        await Task.Delay(3000);
        
        await Task.WhenAll(
            ToastNotification.FadeTo(0, 300),
            ToastNotification.TranslateTo(0, -20, 300)
        );
        ToastNotification.IsVisible = false;
    }

    private async Task LoadProfileAsync()
    {
        try
        {
            // No stored token means nobody is signed in, so the page pops itself instead of
            // loading.
            var token = await SecureStorage.GetAsync("auth_token");
            if (string.IsNullOrEmpty(token))
            {
                await Navigation.PopAsync();
                return;
            }

            using var client = new HttpClient();
            var content = new StringContent(
                JsonSerializer.Serialize(new { api_key = ApiKey, token = token }),
                System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync(ApiUrl, content);
            var result = await response.Content.ReadAsStringAsync();

            // A reply that is not JSON, or that lacks any property read below with GetProperty,
            // throws. The catch at the end turns that into an error toast.
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;

            // Any other status is treated as an invalid session: the stored credentials are
            // removed and navigation returns to the root page.
            if (root.GetProperty("status").GetString() == "success")
            {
                var profile = root.GetProperty("profile");
                
                UsernameLabel.Text = profile.GetProperty("username").GetString();
                // GetInt32 needs a JSON number, so a value sent as a string such as "5" throws and
                // ends in the error toast.
                ScoreLabel.Text = profile.GetProperty("score").GetInt32().ToString();
                GamesLabel.Text = profile.GetProperty("games_played").GetInt32().ToString();
                
                var role = profile.GetProperty("role").GetString();
                // An unknown role, or a null one, falls through to the ordinary-user label.
                RoleLabel.Text = role switch
                {
                    "owner" => "👑 Владелец",
                    "admin" => "🛡️ Админ",
                    "moderator" => "⚖️ Модератор",
                    _ => "👤 Пользователь"
                };

                // Аватарка
                var avatar = profile.TryGetProperty("avatar", out var avatarProp) ? avatarProp.GetString() : null;
                if (!string.IsNullOrEmpty(avatar))
                {
                    // Replacing the border's content swaps the letter label for the remote image.
                    AvatarBorder.Content = new Image
                    {
                        Source = BaseUrl + avatar,
                        Aspect = Aspect.AspectFill
                    };
                }
                else
                {
                    var username = profile.GetProperty("username").GetString();
                    // Uses the first character of the name, uppercased, so alice shows as A.
                    AvatarLetter.Text = !string.IsNullOrEmpty(username) 
                        ? username.Substring(0, 1).ToUpper() 
                        : "?";
                }

                // Достижения
                AchievementsLayout.Children.Clear();
                // The layout is cleared first so reloads, after an upload or a new appearance, do
                // not duplicate chips. GetArrayLength throws if achievements is not an array.
                var achievements = profile.GetProperty("achievements");
                
                if (achievements.GetArrayLength() == 0)
                {
                    AchievementsLayout.Children.Add(new Label
                    {
                        Text = "Пока нет достижений",
                        TextColor = Colors.Gray
                    });
                }
                else
                {
                    foreach (var ach in achievements.EnumerateArray())
                    {
                        // A null entry becomes an empty id, which is absent from the map and so
                        // yields a chip with no text.
                        var achId = ach.GetString() ?? "";
                        // For example, phishing maps to its title, while an unknown id such as
                        // crypto is shown as crypto.
                        var achName = AchievementNames.ContainsKey(achId) ? AchievementNames[achId] : achId;
                        
                        // The right and bottom margins of 8 space the chips apart as the
                        // FlexLayout wraps them.
                        var border = new Border
                        {
                            BackgroundColor = Color.FromArgb("#0f172a"),
                            Stroke = Color.FromArgb("#3b82f6"),
                            StrokeShape = new RoundRectangle { CornerRadius = 10 },
                            Padding = new Thickness(12, 6),
                            Margin = new Thickness(0, 0, 8, 8),
                            Content = new Label
                            {
                                Text = achName,
                                TextColor = Colors.White,
                                FontSize = 12
                            }
                        };
                        AchievementsLayout.Children.Add(border);
                    }
                }

                // Проверка связанных аккаунтов
                bool tgLinked = profile.TryGetProperty("tg_linked", out var tg) && tg.GetBoolean();
                // A missing flag counts as unlinked, and a non-boolean value makes GetBoolean
                // throw. The section is hidden only when both accounts are linked, and each button
                // shows only while its own account is unlinked.
                bool maxLinked = profile.TryGetProperty("max_linked", out var max) && max.GetBoolean();
                
                // Показываем секцию привязки только если чего-то не привязано
                LinkSection.IsVisible = !tgLinked || !maxLinked;
                
                // Показываем только те кнопки, которые не привязаны
                LinkTgBtn.IsVisible = !tgLinked;
                LinkMaxBtn.IsVisible = !maxLinked;
            }
            else
            {
                SecureStorage.Remove("auth_token");
                SecureStorage.Remove("username");
                await Navigation.PopToRootAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure during the load, whether network, parsing or navigation, is shown in
            // red.
            ShowToast($"Ошибка: {ex.Message}", true);
        }
    }

    private async void OnAvatarTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // PickAsync returns null when the user cancels, and then nothing is sent.
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Выберите аватарку",
                FileTypes = FilePickerFileType.Images
            });

            if (result != null)
            {
                var token = await SecureStorage.GetAsync("auth_token");
                if (string.IsNullOrEmpty(token)) return;

                using var client = new HttpClient();
                using var formData = new MultipartFormDataContent();

                // Disposing formData at the end of the method also disposes the added contents,
                // including this file stream. The field names avatar, token and api_key are the
                // keys the upload endpoint receives.
                var stream = await result.OpenReadAsync();
                var fileContent = new StreamContent(stream);
                formData.Add(fileContent, "avatar", result.FileName);
                formData.Add(new StringContent(token), "token");
                formData.Add(new StringContent(ApiKey), "api_key");

                var response = await client.PostAsync(UploadUrl, formData);
                var resultJson = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(resultJson);
                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    ShowToast("Аватарка обновлена!");
                    // The toast is not awaited, so it runs while the profile reloads and shows the
                    // new avatar.
                    await LoadProfileAsync();
                }
                else
                {
                    // An error reply without a message property throws here and shows the
                    // exception text instead.
                    var message = doc.RootElement.GetProperty("message").GetString();
                    ShowToast(message ?? "Ошибка", true);
                }
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    /// <summary>
    /// A failed request is shown as a toast, like the other handlers' errors.
    /// </summary>
    private async void OnLinkTgClicked(object? sender, EventArgs e)
    {
        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var content = new StringContent(
                JsonSerializer.Serialize(new { api_key = ApiKey, token = token, action = "get_link_url_telegram" }),
                System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync(BackendUrl.For("https://app-backend.example/api_app_settings.php"), content);
            var result = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(result);
            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                var url = doc.RootElement.GetProperty("url").GetString();
                if (!string.IsNullOrEmpty(url))
                {
                    // Opens the returned URL outside the app. The link buttons change only after a
                    // later profile load, such as the reload on the next appearance.
                    await Launcher.OpenAsync(url);
                }
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    /// <summary>
    /// Same request as the Telegram handler except for the action value, and failures are likewise
    /// shown as a toast.
    /// </summary>
    private async void OnLinkMaxClicked(object? sender, EventArgs e)
    {
        var token = await SecureStorage.GetAsync("auth_token");
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            using var client = new HttpClient();
            var content = new StringContent(
                JsonSerializer.Serialize(new { api_key = ApiKey, token = token, action = "get_link_url_max" }),
                System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync(BackendUrl.For("https://app-backend.example/api_app_settings.php"), content);
            var result = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(result);
            if (doc.RootElement.GetProperty("status").GetString() == "success")
            {
                var url = doc.RootElement.GetProperty("url").GetString();
                if (!string.IsNullOrEmpty(url))
                {
                    await Launcher.OpenAsync(url);
                }
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    private async void OnSettingsClicked(object sender, EventArgs e)
    {
        // PushAsync completes once the settings page has been pushed, not when it closes, so this
        // page becomes visible again right after navigation. Coming back later triggers
        // OnAppearing, which reloads the profile.
        this.IsVisible = false;
        await Navigation.PushAsync(new SettingsPage());
        this.IsVisible = true;
    }

    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        // Clears the same two keys as the invalid-session path before returning to the root page.
        SecureStorage.Remove("auth_token");
        SecureStorage.Remove("username");
        await Navigation.PopToRootAsync();
    }
}

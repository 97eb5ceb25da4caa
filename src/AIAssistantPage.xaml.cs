/*
 * Runs the AI assistant chat: the typed code or message is posted as JSON with the api key and
 * the stored auth token, and the message list shows what was sent and each reply, or the server's
 * message when the status is not "success". Network and parse errors show in the list as well.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace MauiApp2;

public partial class AIAssistantPage : ContentPage
{
    /// <summary>
    /// BackendUrl.For keeps this address unless CYBERSHIELD_BACKEND is set, and then swaps only the
    /// scheme, host and port. Being static readonly, it is worked out once, so a later change to
    /// the variable is not seen.
    /// </summary>
    private static readonly string ApiUrl = BackendUrl.For("https://app-backend.example/api_ai.php");
    private const string ApiKey = "YOUR_API_KEY";

    public AIAssistantPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The send button stays disabled until the finally block, so a second press cannot start
    /// another request while one is pending.
    /// </summary>
    private async void OnSendClicked(object sender, EventArgs e)
    {
        // A null editor text becomes empty, so text that is only whitespace is rejected like an
        // empty one. What gets sent and shown is the trimmed text.
        string message = MessageEditor.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(message))
        {
            ErrorLabel.Text = "Введите код или сообщение";
            ErrorLabel.IsVisible = true;
            return;
        }

        ErrorLabel.IsVisible = false;
        // The user's bubble is added before the request, so it stays in the list even when the
        // request fails.
        AddMessage(message, true);
        MessageEditor.Text = "";
        SendBtn.IsEnabled = false;
        LoadingSpinner.IsVisible = true;
        LoadingSpinner.IsRunning = true;

        try
        {
            // If no token is stored this is null, and it is serialized as a JSON null.
            var token = await SecureStorage.GetAsync("auth_token");
            using var client = new HttpClient();
            var data = new { api_key = ApiKey, token = token, message = message };
            var content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(ApiUrl, content);
            var body = await response.Content.ReadAsStringAsync();

            // The HTTP status is not checked. A body that is not JSON, or one without "status",
            // throws and lands in the catch below.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.GetProperty("status").GetString() == "success")
                AddMessage(root.GetProperty("reply").GetString() ?? "", false);
            else
                AddMessage(root.TryGetProperty("message", out var m) ? m.GetString() ?? "Ошибка" : "Ошибка", false);
        }
        catch (Exception ex)
        {
            // Network, parse and missing-property errors all show up as a reply bubble, not in
            // ErrorLabel.
            AddMessage("Ошибка соединения: " + ex.Message, false);
        }
        finally
        {
            SendBtn.IsEnabled = true;
            LoadingSpinner.IsVisible = false;
            LoadingSpinner.IsRunning = false;
        }
    }

    /// <summary>
    /// isMine puts the bubble at the end in blue; replies go at the start in dark colors. Bubbles
    /// are only appended.
    /// </summary>
    private void AddMessage(string text, bool isMine)
    {
        MessagesLayout.Children.Add(new Border
        {
            BackgroundColor = isMine ? Color.FromArgb("#1E3A8A") : Color.FromArgb("#111827"),
            Stroke = isMine ? Color.FromArgb("#3B82F6") : Color.FromArgb("#1F2937"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = 12,
            HorizontalOptions = isMine ? LayoutOptions.End : LayoutOptions.Start,
            Content = new Label { Text = text, TextColor = Colors.White, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap }
        });
    }

    /// <summary>
    /// Lets outside code trigger the same pop as the page's back button.
    /// </summary>
    public void HandleBack() => OnBackClicked(this, EventArgs.Empty);

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}

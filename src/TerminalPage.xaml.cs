/*
 * Runs the scanner page. Tapping a tab shows one of three input sections. The link and file checks
 * send a query to one HTTP endpoint and show its JSON verdict in a result card, and the password
 * tab scores typed text and can generate a new password. The file check relies on the picker
 * running first: OnPickFileClicked stores the chosen file in _selectedFile and enables the check
 * button, and OnCheckFileClicked hashes that file and sends only the hash. ShowResult and
 * ShowToast are the shared display helpers, and every caught failure from either check ends up as
 * an error card through ShowResult.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MauiApp2;

public partial class TerminalPage : ContentPage
{
    /// <summary>
    /// Both checks call this endpoint with a "type" query parameter ("url" or "hash") and a "value"
    /// parameter.
    /// </summary>
    private static readonly string ApiUrl = BackendUrl.For("https://scanner-api.example/api_check.php");
    /// <summary>
    /// Stays null until the picker returns a file; cancelling the picker later keeps the previous
    /// file.
    /// </summary>
    private FileResult _selectedFile;
    /// <summary>
    /// Tracks which eye icon is shown; PassEntry.IsPassword is kept as its inverse.
    /// </summary>
    private bool _isPasswordVisible = false;

    public TerminalPage()
    {
        InitializeComponent();
        
        // These colors repeat the BackgroundColor values set in the markup, so the pointer-exit
        // handler restores each button to its markup color.
        AttachHover(CheckUrlBtn, Color.FromArgb("#3b82f6"));
        AttachHover(PickFileBtn, Color.FromArgb("#8b5cf6"));
        AttachHover(CheckFileBtn, Color.FromArgb("#3b82f6"));
        AttachHover(GeneratePassBtn, Color.FromArgb("#10b981"));
    }

    /// <summary>
    /// Lightens the button by 0.2 luminosity while the pointer is over it. The button goes back to
    /// the captured original color, not to whatever color it had before the pointer entered.
    /// </summary>
    private void AttachHover(Button btn, Color original)
    {
        var pointerOver = new PointerGestureRecognizer();
        pointerOver.PointerEntered += (s, e) => btn.BackgroundColor = original.WithLuminosity(original.GetLuminosity() + 0.2f);
        pointerOver.PointerExited += (s, e) => btn.BackgroundColor = original;
        btn.GestureRecognizers.Add(pointerOver);
    }

    /// <summary>
    /// Each tab handler shows one section, hides the result card and highlights its own tab. The
    /// link tab's icon and label are white in the markup and are never changed, so only the other
    /// two tabs' icons and labels are reset here.
    /// </summary>
    private void OnTabUrlClicked(object sender, TappedEventArgs e)
    {
        UrlSection.IsVisible = true; FileSection.IsVisible = false; PassSection.IsVisible = false;
        ResultCard.IsVisible = false;
        TabUrlBorder.BackgroundColor = Color.FromArgb("#3b82f6"); TabFileBorder.BackgroundColor = Colors.Transparent; TabPassBorder.BackgroundColor = Colors.Transparent;
        TabFileIcon.Stroke = Color.FromArgb("#6b7280"); TabPassIcon.Stroke = Color.FromArgb("#6b7280");
        TabFileLabel.TextColor = Color.FromArgb("#6b7280"); TabPassLabel.TextColor = Color.FromArgb("#6b7280");
    }

    private void OnTabFileClicked(object sender, TappedEventArgs e)
    {
        UrlSection.IsVisible = false; FileSection.IsVisible = true; PassSection.IsVisible = false;
        ResultCard.IsVisible = false;
        TabUrlBorder.BackgroundColor = Colors.Transparent; TabFileBorder.BackgroundColor = Color.FromArgb("#3b82f6"); TabPassBorder.BackgroundColor = Colors.Transparent;
        TabFileIcon.Stroke = Colors.White; TabPassIcon.Stroke = Color.FromArgb("#6b7280");
        TabFileLabel.TextColor = Colors.White; TabPassLabel.TextColor = Color.FromArgb("#6b7280");
    }

    private void OnTabPassClicked(object sender, TappedEventArgs e)
    {
        UrlSection.IsVisible = false; FileSection.IsVisible = false; PassSection.IsVisible = true;
        ResultCard.IsVisible = false;
        TabUrlBorder.BackgroundColor = Colors.Transparent; TabFileBorder.BackgroundColor = Colors.Transparent; TabPassBorder.BackgroundColor = Color.FromArgb("#3b82f6");
        TabFileIcon.Stroke = Color.FromArgb("#6b7280"); TabPassIcon.Stroke = Colors.White;
        TabFileLabel.TextColor = Color.FromArgb("#6b7280"); TabPassLabel.TextColor = Colors.White;
    }

    private async void OnCheckUrlClicked(object sender, EventArgs e)
    {
        // Trimming first means input made only of spaces counts as empty and shows the toast
        // instead of sending a request.
        string url = UrlEntry.Text?.Trim();
        if (string.IsNullOrEmpty(url)) { ShowToast("Введите ссылку", true); return; }

        LoadingSpinner.IsVisible = true; LoadingSpinner.IsRunning = true; ResultCard.IsVisible = false;
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            // The link is escaped so that characters such as "&" or "?" inside it stay inside the
            // value parameter. GetStringAsync throws on a non-success HTTP status, and that
            // exception is caught below.
            var response = await client.GetStringAsync($"{ApiUrl}?type=url&value={Uri.EscapeDataString(url)}");
            using var doc = JsonDocument.Parse(response);
            // The JSON must carry "status" and "message", plus "verdict" on success. GetProperty
            // throws KeyNotFoundException if a property is missing, and that also ends in the
            // error card.
            if (doc.RootElement.GetProperty("status").GetString() == "success")
                ShowResult(doc.RootElement.GetProperty("verdict").GetString(), doc.RootElement.GetProperty("message").GetString());
            else ShowResult("error", doc.RootElement.GetProperty("message").GetString());
        } catch (Exception ex) { ShowResult("error", ex.Message); }
        finally { LoadingSpinner.IsVisible = false; LoadingSpinner.IsRunning = false; }
    }

    private async void OnPickFileClicked(object sender, EventArgs e)
    {
        try
        {
            var options = new PickOptions { PickerTitle = "Выберите файл для проверки" };
            var result = await FilePicker.Default.PickAsync(options);
            // A null result means the user cancelled, so the earlier selection and button state
            // stay as they were.
            if (result != null)
            {
                _selectedFile = result;
                FileNameLabel.Text = result.FileName;
                CheckFileBtn.IsEnabled = true;
                ResultCard.IsVisible = false;
            }
        }
        catch (Exception)
        {
            ShowToast("Ошибка выбора файла. Запустите приложение от имени обычного пользователя (не администратора).", true);
        }
    }

    private async void OnCheckFileClicked(object sender, EventArgs e)
    {
        // This guard repeats the markup rule that CheckFileBtn stays disabled until a file is
        // picked.
        if (_selectedFile == null) { ShowToast("Файл не выбран", true); return; }
        LoadingSpinner.IsVisible = true; LoadingSpinner.IsRunning = true; ResultCard.IsVisible = false;
        try
        {
            // BitConverter gives "AB-CD-..."; removing the dashes and lowering the case leaves 64
            // lowercase hex characters. Because the value is only hex, it needs no escaping in the
            // query.
            string hash;
            using (var sha256 = SHA256.Create())
            using (var stream = await _selectedFile.OpenReadAsync())
                hash = BitConverter.ToString(await sha256.ComputeHashAsync(stream)).Replace("-", "").ToLowerInvariant();

            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            var response = await client.GetStringAsync($"{ApiUrl}?type=hash&value={hash}");
            using var doc = JsonDocument.Parse(response);
            if (doc.RootElement.GetProperty("status").GetString() == "success")
                ShowResult(doc.RootElement.GetProperty("verdict").GetString(), doc.RootElement.GetProperty("message").GetString());
            else ShowResult("error", doc.RootElement.GetProperty("message").GetString());
        }
        catch (Exception ex) { ShowResult("error", ex.Message); }
        finally { LoadingSpinner.IsVisible = false; LoadingSpinner.IsRunning = false; }
    }

    /// <summary>
    /// Flips the visibility flag, then swaps the icons and fades the newly shown icon in from 0
    /// over 150 ms. Its stroke color is set only after the fade finishes.
    /// </summary>
    private async void OnTogglePasswordClicked(object sender, TappedEventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;
        PassEntry.IsPassword = !_isPasswordVisible;
        
        if (_isPasswordVisible)
        {
            EyeOpenIcon.IsVisible = true; EyeClosedIcon.IsVisible = false;
            EyeOpenIcon.Opacity = 0; await EyeOpenIcon.FadeTo(1, 150);
            EyeOpenIcon.Stroke = Color.FromArgb("#3b82f6");
        }
        else
        {
            EyeClosedIcon.IsVisible = true; EyeOpenIcon.IsVisible = false;
            EyeClosedIcon.Opacity = 0; await EyeClosedIcon.FadeTo(1, 150);
            EyeClosedIcon.Stroke = Color.FromArgb("#6b7280");
        }
    }

    /// <summary>
    /// Estimates brute-force time from the character classes present and the length. The result
    /// sets the strength bar's width and color and a readable time label.
    /// </summary>
    private void OnPassChanged(object sender, TextChangedEventArgs e)
    {
        string pass = e.NewTextValue ?? "";
        if (pass.Length == 0)
        {
            StrengthBar.WidthRequest = 0;
            StrengthLabel.Text = "Ожидание ввода...";
            StrengthLabel.TextColor = Color.FromArgb("#6b7280");
            return;
        }

        // The pool grows by the size of each class that appears. Any character outside ASCII
        // letters and digits, including Cyrillic, counts toward the 32-symbol class.
        int pool = 0;
        if (Regex.IsMatch(pass, "[a-z]")) pool += 26;
        if (Regex.IsMatch(pass, "[A-Z]")) pool += 26;
        if (Regex.IsMatch(pass, "[0-9]")) pool += 10;
        if (Regex.IsMatch(pass, "[^a-zA-Z0-9]")) pool += 32;
        if (pool == 0) pool = 1;

        // Entropy in bits is log2(pool) × length. For example, "abc123" gives a pool of 36 and
        // 5.17 × 6 ≈ 31 bits.
        decimal entropy = (decimal)(Math.Log(pool, 2) * pass.Length);
        // Anything above about 91 bits already falls in the last bracket, so the 256-bit cap does
        // not change the label.
        if (entropy > 256) entropy = 256;
        
        decimal hashRate = 100000000000m; // 10^11 H/s
        // Multiplying by log10(2) turns bits into log10 of the number of guesses, and subtracting
        // 11 divides by the hash rate. "abc123" gives 31 × 0.301 − 11 ≈ −1.67, which lands in the
        // "мгновенно" bracket.
        double log10Seconds = (double)(entropy * 0.301029995663981m) - Math.Log10((double)hashRate);
        
        string timeStr;
        Color forceColor;
        double width;
        
        // The thresholds are log10 of 60, 3600 and 86400 seconds, and about log10 of one year in
        // seconds, then steps of 3 for thousands and millions of years. Each bracket subtracts its
        // lower bound to print the count in that unit. For example, 12 characters using all four
        // classes give 78.65 bits, so log10Seconds ≈ 12.68 and the label reads 150.8 тыс. лет.
        if (log10Seconds < 0) { timeStr = "мгновенно"; forceColor = Color.FromArgb("#ef4444"); width = 50; }
        else if (log10Seconds < 1.778) { timeStr = $"{Math.Pow(10, log10Seconds):F1} сек."; forceColor = Color.FromArgb("#ef4444"); width = 100; }
        else if (log10Seconds < 3.556) { timeStr = $"{Math.Pow(10, log10Seconds - 1.778):F1} мин."; forceColor = Color.FromArgb("#f59e0b"); width = 150; }
        else if (log10Seconds < 4.939) { timeStr = $"{Math.Pow(10, log10Seconds - 3.556):F1} ч."; forceColor = Color.FromArgb("#f59e0b"); width = 200; }
        else if (log10Seconds < 7.499) { timeStr = $"{Math.Pow(10, log10Seconds - 4.939):F1} дн."; forceColor = Color.FromArgb("#3b82f6"); width = 250; }
        else if (log10Seconds < 10.499) { timeStr = $"{Math.Pow(10, log10Seconds - 7.499):F1} лет"; forceColor = Color.FromArgb("#10b981"); width = 300; }
        else if (log10Seconds < 13.499) { timeStr = $"{Math.Pow(10, log10Seconds - 10.499):F1} тыс. лет"; forceColor = Color.FromArgb("#10b981"); width = 350; }
        else if (log10Seconds < 16.499) { timeStr = $"{Math.Pow(10, log10Seconds - 13.499):F1} млн лет"; forceColor = Color.FromArgb("#8b5cf6"); width = 400; }
        else { timeStr = "миллиарды лет (не взломать)"; forceColor = Color.FromArgb("#8b5cf6"); width = 450; }

        StrengthBar.WidthRequest = width;
        StrengthBar.Color = forceColor;
        StrengthLabel.Text = "Взлом: " + timeStr;
        StrengthLabel.TextColor = forceColor;
    }

    /// <summary>
    /// Builds 20 characters drawn uniformly from the 70-character set with the cryptographic RNG.
    /// Setting Text raises TextChanged, so the strength meter updates at once.
    /// </summary>
    private void OnGeneratePasswordClicked(object sender, EventArgs e)
    {
        var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 20; i++) sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        PassEntry.Text = sb.ToString();
        _isPasswordVisible = true;
        PassEntry.IsPassword = false;
        EyeOpenIcon.IsVisible = true; EyeClosedIcon.IsVisible = false;
        ShowToast("Пароль сгенерирован!", false);
    }

    /// <summary>
    /// "danger", "safe" and "unknown" get their own title and color; any other verdict, including
    /// "error", shows "Ошибка". The card starts at opacity 0 and fades in over 300 ms.
    /// </summary>
    private async void ShowResult(string verdict, string message)
    {
        ResultCard.IsVisible = true;
        ResultText.Text = message ?? "Неизвестная ошибка";
        ResultCard.Opacity = 0;
        if (verdict == "danger") { ResultTitle.Text = "ОПАСНО"; ResultTitle.TextColor = Color.FromArgb("#ef4444"); ResultCard.Stroke = Color.FromArgb("#ef4444"); }
        else if (verdict == "safe") { ResultTitle.Text = "БЕЗОПАСНО"; ResultTitle.TextColor = Color.FromArgb("#10b981"); ResultCard.Stroke = Color.FromArgb("#10b981"); }
        else if (verdict == "unknown") { ResultTitle.Text = "НЕИЗВЕСТНО"; ResultTitle.TextColor = Color.FromArgb("#f59e0b"); ResultCard.Stroke = Color.FromArgb("#f59e0b"); }
        else { ResultTitle.Text = "Ошибка"; ResultTitle.TextColor = Color.FromArgb("#ef4444"); ResultCard.Stroke = Color.FromArgb("#ef4444"); }
        await ResultCard.FadeTo(1, 300);
    }

    /// <summary>
    /// Fades the toast in over 200 ms, holds it for 2.5 s, fades it out and then hides it.
    /// </summary>
    private async void ShowToast(string msg, bool isError)
    {
        ToastLabel.Text = msg;
        ToastNotification.BackgroundColor = isError ? Color.FromArgb("#ef4444") : Color.FromArgb("#10b981");
        ToastNotification.IsVisible = true; ToastNotification.Opacity = 0;
        await ToastNotification.FadeTo(1, 200);
        await Task.Delay(2500);
        await ToastNotification.FadeTo(0, 200);
        ToastNotification.IsVisible = false;
    }

    /// <summary>
    /// Removes this page from the navigation stack and returns to the previous page.
    /// </summary>
    public void HandleBack() => OnBackClicked(this, EventArgs.Empty);

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}

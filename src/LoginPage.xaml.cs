/*
 * Runs a sign-in card whose four panels (login, registration, two-factor, recovery) are swapped by
 * toggling their visibility, and posts JSON to a backend for each action. A login answer of
 * "success" saves the token and username to SecureStorage and pushes the profile page. An answer
 * of "2fa_required" stores the username, the current method and the method list in fields, which
 * the verify handler sends back and replaces on each further round until success. A successful
 * registration copies its credentials into the login fields and reuses the login handler. Errors
 * show inline through ErrorLabel or as a timed toast.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MauiApp2
{
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Both the credential post and the verify_2fa post go to this endpoint; the second is told
        /// apart by its action field.
        /// </summary>
        private static readonly string ApiUrl = BackendUrl.For("https://portal.example/api_app_login.php");
        /// <summary>
        /// Sent as api_key in every request body on this page.
        /// </summary>
        private const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Starts false to match PasswordEntry's IsPassword="True" and EyeClosedIcon being visible
        /// in the markup.
        /// </summary>
        private bool isPasswordVisible = false;
        /// <summary>
        /// Kept from the login that answered 2fa_required, because the 2FA panel has no username
        /// field and the verify request needs one.
        /// </summary>
        private string pendingUsername = "";
        /// <summary>
        /// Method the server named for the code being typed; sent back on verify and shown by
        /// Show2FAScreen.
        /// </summary>
        private string currentMethod = "";
        /// <summary>
        /// Method list from the last 2fa_required answer; cleared and refilled on each such answer,
        /// echoed on verify, and its count is shown on the 2FA panel.
        /// </summary>
        private List<string> remainingMethods = new List<string>();

        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Public entry point for opening the page straight on registration; it makes the same
        /// visibility changes as OnRegisterClicked.
        /// </summary>
        public void ShowRegisterForm()
        {
            LoginBlock.IsVisible = false;
            TwoFABlock.IsVisible = false;
            RecoveryBlock.IsVisible = false;
            RegisterBlock.IsVisible = true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Reset before each appearance, including after navigating back, so the 500 ms fade
            // and 30-unit slide-up replay every time.
            LoginCard.Opacity = 0;
            LoginCard.TranslationY = 30;

            await Task.WhenAll(
                LoginCard.FadeTo(1, 500, Easing.CubicOut),
                LoginCard.TranslateTo(0, 0, 500, Easing.CubicOut)
            );
        }

        /// <summary>
        /// Callers never await this, so the toast runs on its own: 300 ms fade-in, a 3 s hold, then
        /// 300 ms fade-out. Red is used for errors and green otherwise.
        /// </summary>
        private async void ShowToast(string message, bool isError = false)
        {
            ToastLabel.Text = message;
            ToastNotification.BackgroundColor = isError ? Color.FromArgb("#ef4444") : Color.FromArgb("#10b981");
            ToastNotification.IsVisible = true;
            // Starting transparent and 20 units above its place lets the fade and slide end at the
            // border's resting position.
            ToastNotification.Opacity = 0;
            ToastNotification.TranslationY = -20;

            await Task.WhenAll(
                ToastNotification.FadeTo(1, 300),
                ToastNotification.TranslateTo(0, 0, 300)
            );

            // Показываем 3 секунды, затем скрываем
            await Task.Delay(3000);
            await Task.WhenAll(
                ToastNotification.FadeTo(0, 300),
                ToastNotification.TranslateTo(0, -20, 300)
            );
            // Collapsed once fully faded so the border takes no space at the top of the grid.
            ToastNotification.IsVisible = false;
        }

        private async void OnTogglePasswordClicked(object sender, TappedEventArgs e)
        {
            // Two 50 ms scale steps give a press pulse before the state flips.
            await EyeTapArea.ScaleTo(0.85, 50, Easing.CubicOut);
            await EyeTapArea.ScaleTo(1.0, 50, Easing.CubicIn);

            isPasswordVisible = !isPasswordVisible;
            // IsPassword is the inverse of the visible flag: visible true means plain text.
            PasswordEntry.IsPassword = !isPasswordVisible;

            // The newly shown icon fades in from 0 over 150 ms and only then gets its color: blue
            // for an open eye, gray for a closed one.
            if (isPasswordVisible)
            {
                EyeOpenIcon.IsVisible = true;
                EyeClosedIcon.IsVisible = false;
                EyeOpenIcon.Opacity = 0;
                await EyeOpenIcon.FadeTo(1, 150);
                EyeOpenIcon.Stroke = Color.FromArgb("#3b82f6");
            }
            else
            {
                EyeClosedIcon.IsVisible = true;
                EyeOpenIcon.IsVisible = false;
                EyeClosedIcon.Opacity = 0;
                await EyeClosedIcon.FadeTo(1, 150);
                EyeClosedIcon.Stroke = Color.FromArgb("#6b7280");
            }
        }

        private async void OnLoginClicked(object sender, EventArgs e)
        {
            // Only the username is trimmed; the password is sent exactly as typed.
            string username = UsernameEntry.Text?.Trim();
            string password = PasswordEntry.Text;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ShowError("Введите логин и пароль");
                return;
            }

            // Locks the button and shows the spinner; the finally block undoes both whatever the
            // outcome.
            LoginBtn.IsEnabled = false;
            LoadingSpinner.IsVisible = true;
            LoadingSpinner.IsRunning = true;
            ErrorLabel.IsVisible = false;

            try
            {
                using var client = new HttpClient();
                var data = new { username = username, password = password, api_key = ApiKey };
                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(ApiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // A body that is not JSON makes Parse throw, and a missing "status" makes
                // GetProperty throw; both reach the catch below. The HTTP status code is never
                // checked, so an error body is still parsed.
                using var doc = JsonDocument.Parse(responseString);
                var root = doc.RootElement;
                var status = root.GetProperty("status").GetString();

                if (status == "success")
                {
                    await CompleteLoginAsync(doc);
                }
                else if (status == "2fa_required")
                {
                    pendingUsername = username;
                    // Falls back to "google" when the answer names no current method.
                    currentMethod = root.TryGetProperty("current_method", out var method) ? method.GetString() : "google";
                    remainingMethods.Clear();
                    // Without "methods" the list stays empty and the label shows no count; null
                    // entries are stored as empty strings.
                    if (root.TryGetProperty("methods", out var methods))
                    {
                        foreach (var m in methods.EnumerateArray())
                            remainingMethods.Add(m.GetString() ?? "");
                    }
                    Show2FAScreen();
                }
                else
                {
                    // Any other status shows the server's message, or the default text when it is
                    // missing or null.
                    var msg = root.TryGetProperty("message", out var m) ? m.GetString() : "Ошибка входа";
                    ShowError(msg ?? "Ошибка входа");
                }
            }
            catch (Exception ex)
            {
                // Catches network failures, parse errors, missing properties, and storage or
                // navigation failures from CompleteLoginAsync, all shown with the exception
                // message.
                ShowError("Ошибка соединения: " + ex.Message);
            }
            finally
            {
                LoginBtn.IsEnabled = true;
                LoadingSpinner.IsVisible = false;
                LoadingSpinner.IsRunning = false;
            }
        }

        private async void OnVerify2FAClicked(object sender, EventArgs e)
        {
            // The entry's MaxLength is 6, so a length under 6 means an incomplete code. Digits are
            // not checked here; the numeric keyboard is only an input hint.
            string code = TwoFACodeEntry.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(code) || code.Length < 6)
            {
                ShowError("Введите 6-значный код");
                return;
            }

            Verify2FABtn.IsEnabled = false;
            LoadingSpinner.IsVisible = true;
            LoadingSpinner.IsRunning = true;
            ErrorLabel.IsVisible = false;

            try
            {
                using var client = new HttpClient();
                // Echoes the state stored from the previous answer; remainingMethods is serialized
                // as a JSON array.
                var data = new
                {
                    action = "verify_2fa",
                    username = pendingUsername,
                    code = code,
                    method = currentMethod,
                    remaining_methods = remainingMethods,
                    api_key = ApiKey
                };
                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(ApiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(responseString);
                var root = doc.RootElement;
                var status = root.GetProperty("status").GetString();

                if (status == "success")
                {
                    await CompleteLoginAsync(doc);
                }
                else if (status == "2fa_required")
                {
                    // Переключаемся на следующий метод
                    currentMethod = root.TryGetProperty("current_method", out var method) ? method.GetString() : "unknown";
                    // A further round: with no "current_method" the method becomes "unknown",
                    // which Show2FAScreen prints as is because that id is not in its switch.
                    remainingMethods.Clear();
                    if (root.TryGetProperty("methods", out var methods))
                    {
                        foreach (var m in methods.EnumerateArray())
                            remainingMethods.Add(m.GetString() ?? "");
                    }
                    // Сбрасываем поле ввода
                    TwoFACodeEntry.Text = "";
                    // Rebuilds the method label for the new method and count.
                    Show2FAScreen();
                }
                else
                {
                    // A rejected code leaves the method state unchanged, so the user can retry
                    // against the same method.
                    var msg = root.TryGetProperty("message", out var m) ? m.GetString() : "Неверный код";
                    ShowError(msg ?? "Неверный код");
                }
            }
            catch (Exception ex)
            {
                ShowError("Ошибка соединения: " + ex.Message);
            }
            finally
            {
                Verify2FABtn.IsEnabled = true;
                LoadingSpinner.IsVisible = false;
                LoadingSpinner.IsRunning = false;
            }
        }

        private void Show2FAScreen()
        {
            LoginBlock.IsVisible = false;
            RecoveryBlock.IsVisible = false;
            RegisterBlock.IsVisible = false;
            TwoFABlock.IsVisible = true;

            // Known ids map to display names, and any other id is shown raw. Example: "telegram"
            // with two methods left shows "Метод: Telegram (Осталось методов: 2)". With none left,
            // a trailing space remains after the name.
            string methodName = currentMethod switch
            {
                "google" => "Google Authenticator",
                "telegram" => "Telegram",
                "email" => "Email",
                "max" => "MAX",
                _ => currentMethod ?? "Неизвестно"
            };

            string remainingText = remainingMethods.Count > 0 ? $"(Осталось методов: {remainingMethods.Count})" : "";
            TwoFAMethodLabel.Text = $"Метод: {methodName} {remainingText}";
        }

        private async Task CompleteLoginAsync(JsonDocument doc)
        {
            // Needs a "user" object holding "token" and "username". A missing property throws to
            // the calling handler's catch.
            var user = doc.RootElement.GetProperty("user");
            string token = user.GetProperty("token").GetString();
            string userName = user.GetProperty("username").GetString();

            // A null or empty token or username writes nothing, shows an inline error, and keeps
            // the page open.
            if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(userName))
            {
                // Both writes are awaited, so navigation starts only after both values are stored.
                await SecureStorage.SetAsync("auth_token", token);
                await SecureStorage.SetAsync("username", userName);

                await Navigation.PushAsync(new ProfilePage());
            }
            else
            {
                ShowError("Сервер вернул неполные данные.");
            }
        }

        private void OnForgotPasswordClicked(object sender, EventArgs e)
        {
            LoginBlock.IsVisible = false;
            TwoFABlock.IsVisible = false;
            RegisterBlock.IsVisible = false;
            RecoveryBlock.IsVisible = true;
        }

        private async void OnSendRecoveryClicked(object sender, EventArgs e)
        {
            // The only check is that the trimmed email is not empty; its format is left to the
            // server.
            string email = RecoveryEmailEntry.Text?.Trim();

            if (string.IsNullOrEmpty(email))
            {
                ShowError("Введите email");
                return;
            }

            SendRecoveryBtn.IsEnabled = false;
            LoadingSpinner.IsVisible = true;
            LoadingSpinner.IsRunning = true;
            ErrorLabel.IsVisible = false;

            try
            {
                using var client = new HttpClient();
                var data = new { email = email, api_key = ApiKey };
                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Recovery uses its own endpoint, with a body holding only the email and the key.
                var response = await client.PostAsync(BackendUrl.For("https://portal.example/api_app_forgot.php"), content);
                var responseString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseString);

                var status = doc.RootElement.GetProperty("status").GetString();

                if (status == "success")
                {
                    // The toast is not awaited, so the switch back to the login panel happens at
                    // once while the toast plays.
                    ShowToast("Ссылка для сброса отправлена на почту!");
                    RecoveryBlock.IsVisible = false;
                    LoginBlock.IsVisible = true;
                    RecoveryEmailEntry.Text = "";
                }
                else
                {
                    // The failure branch requires "message"; if it is missing, GetProperty throws
                    // and the catch shows its text.
                    var msg = doc.RootElement.GetProperty("message").GetString();
                    ShowError(msg ?? "Ошибка");
                }
            }
            catch (Exception ex)
            {
                ShowError("Ошибка: " + ex.Message);
            }
            finally
            {
                SendRecoveryBtn.IsEnabled = true;
                LoadingSpinner.IsVisible = false;
                LoadingSpinner.IsRunning = false;
            }
        }

        private void OnBackToLoginClicked(object sender, EventArgs e)
        {
            RecoveryBlock.IsVisible = false;
            LoginBlock.IsVisible = true;
        }

        /// <summary>
        /// The Регистрация button sits outside the panels and stays visible in every state, so this
        /// handler can be reached from the 2FA or recovery panel and hides those too.
        /// </summary>
        private void OnRegisterClicked(object sender, EventArgs e)
        {
            LoginBlock.IsVisible = false;
            TwoFABlock.IsVisible = false;
            RecoveryBlock.IsVisible = false;
            RegisterBlock.IsVisible = true;
        }

        private void OnBackToLoginFromRegisterClicked(object sender, EventArgs e)
        {
            RegisterBlock.IsVisible = false;
            LoginBlock.IsVisible = true;
        }

        private void OnRegPasswordChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke re-scores the password against four checks. Example: "Password2024"
            // has 12 characters, an uppercase letter and digits but no symbol, giving a score of
            // 3: amber, width 200, "Средний".
            string pass = e.NewTextValue ?? "";

            bool hasLen = pass.Length >= 12;
            bool hasUpper = Regex.IsMatch(pass, @"[A-Z]");
            bool hasNum = Regex.IsMatch(pass, @"[0-9]");
            // Any character that is not an ASCII letter or digit counts as a symbol, including
            // spaces and Cyrillic letters; uppercase is tested for A-Z only.
            bool hasSym = Regex.IsMatch(pass, @"[^A-Za-z0-9]");

            UpdateReq(ReqLen, hasLen);
            UpdateReq(ReqUpper, hasUpper);
            UpdateReq(ReqNum, hasNum);
            UpdateReq(ReqSym, hasSym);

            int score = (hasLen ? 1 : 0) + (hasUpper ? 1 : 0) + (hasNum ? 1 : 0) + (hasSym ? 1 : 0);

            // Checked before the score, so an empty box shows the neutral prompt instead of
            // "Слабый". The bar keeps its last color, but a width of 0 hides it.
            if (pass.Length == 0)
            {
                StrengthBar.WidthRequest = 0;
                StrengthLabel.Text = "Введите пароль";
                StrengthLabel.TextColor = Color.FromArgb("#6b7280");
            }
            else if (score <= 2)
            {
                StrengthBar.WidthRequest = 100;
                StrengthBar.Color = Color.FromArgb("#ef4444");
                StrengthLabel.Text = "Слабый";
                StrengthLabel.TextColor = Color.FromArgb("#ef4444");
            }
            else if (score == 3)
            {
                StrengthBar.WidthRequest = 200;
                StrengthBar.Color = Color.FromArgb("#f59e0b");
                StrengthLabel.Text = "Средний";
                StrengthLabel.TextColor = Color.FromArgb("#f59e0b");
            }
            else
            {
                StrengthBar.WidthRequest = 300;
                StrengthBar.Color = Color.FromArgb("#10b981");
                StrengthLabel.Text = "Надежный";
                StrengthLabel.TextColor = Color.FromArgb("#10b981");
            }
        }

        private void UpdateReq(Label label, bool isMet)
        {
            // Each requirement label starts with a one-character mark and a space; Substring(2)
            // strips that prefix before adding the new mark, so repeated calls never stack marks.
            label.Text = (isMet ? "✔ " : "✖ ") + label.Text.Substring(2);
            label.TextColor = isMet ? Color.FromArgb("#10b981") : Color.FromArgb("#6b7280");
        }

        private async void OnRegisterSubmitClicked(object sender, EventArgs e)
        {
            string username = RegUsernameEntry.Text?.Trim();
            string password = RegPasswordEntry.Text;

            // Only non-empty fields are required. The strength checks drive the hints alone and do
            // not block submission.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                // Registration reports errors by toast, not by ErrorLabel.
                ShowToast("Заполните все поля", true);
                return;
            }

            RegisterBtn.IsEnabled = false;
            LoadingSpinner.IsVisible = true;
            LoadingSpinner.IsRunning = true;
            ErrorLabel.IsVisible = false;

            try
            {
                using var client = new HttpClient();
                var data = new { username = username, password = password, api_key = ApiKey };
                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(BackendUrl.For("https://portal.example/api_app_register.php"), content);
                var responseString = await response.Content.ReadAsStringAsync();

                using var doc = JsonDocument.Parse(responseString);

                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    ShowToast("Аккаунт создан! Входим...");
                    // The one-second pause lets the success toast show before the login request
                    // starts.
                    await Task.Delay(1000);

                    // OnLoginClicked reads its input from the login fields, so the new credentials
                    // are copied there first.
                    UsernameEntry.Text = username;
                    PasswordEntry.Text = password;

                    // OnLoginClicked is async void, so this call returns at its first await, and
                    // the finally below runs while the login request continues; the spinner stays
                    // until the login's own finally.
                    OnLoginClicked(sender, e);
                }
                else
                {
                    var msg = doc.RootElement.GetProperty("message").GetString();
                    ShowToast(msg ?? "Ошибка регистрации", true);
                }
            }
            catch (Exception ex)
            {
                ShowToast("Ошибка: " + ex.Message, true);
            }
            finally
            {
                RegisterBtn.IsEnabled = true;
                // LoginBtn is disabled while a login request is running.
                if (LoginBtn.IsEnabled)
                {
                    LoadingSpinner.IsVisible = false;
                    LoadingSpinner.IsRunning = false;
                }
            }
        }

        private void ShowError(string message)
        {
            // A null message shows the default text; the label stays visible until a request
            // handler hides it at the start of its next request.
            ErrorLabel.Text = message ?? "Ошибка";
            ErrorLabel.IsVisible = true;
        }

        private async void OnBackClicked(object sender, EventArgs e)
        {
            // Removes this page from the navigation stack, returning to the page below it.
            await Navigation.PopAsync();
        }
    }
}

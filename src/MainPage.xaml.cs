/*
 * Runs the home screen: a particle field drifts, then gathers into a rounded square with the
 * LOGO_TEXT letters cut out, followed by staggered entry animations. Both the constructor and
 * OnAppearing refill one shared particles list, which ParticleDrawable reads by reference while a
 * 16 ms dispatcher timer calls UpdateParticles and redraws. Particle positions are fractions of
 * the canvas size, and logo targets found in pixels from a SkiaSharp bitmap are divided back into
 * that range. A stored auth_token decides between the cards with the avatar lookup and the login
 * buttons.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MauiApp2
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The timer callback returns this value, so setting it false in OnDisappearing stops the
        /// ticks.
        /// </summary>
        private bool isAnimating = false;
        /// <summary>
        /// False while particles drift, and true once FLY_TIME_MS has passed and targets are
        /// assigned. ParticleDrawable reads it through a delegate to pick colors.
        /// </summary>
        private bool isCollecting = false;
        /// <summary>
        /// True while a StartPulse loop runs, so a later appearance starts no second loop.
        /// </summary>
        private bool isPulsing = false;
        private DateTime startTime;
        private List<Particle> particles = new();
        private Random rand = new();
        /// <summary>
        /// Particles drift for FLY_TIME_MS, then take COLLECT_TIME_MS to reach the logo.
        /// DOT_SPACING is the pixel step when sampling the logo bitmap, so a 320 px logo gives an
        /// 80 by 80 sample grid.
        /// </summary>
        private const int PARTICLE_COUNT = 3000;
        private const int DOT_SPACING = 4;
        private const int FLY_TIME_MS = 2000;
        private const int COLLECT_TIME_MS = 2500;
        private const string LOGO_TEXT = "CS";

        /// <summary>
        /// The profile endpoint receives a JSON body with api_key and token, and avatar paths from
        /// its reply are appended to BaseUrl.
        /// </summary>
        private static readonly string ApiUrl = BackendUrl.For("https://app.example/api_app_profile.php");
        private const string ApiKey = "YOUR_API_KEY";
        private static readonly string BaseUrl = BackendUrl.For("https://app.example/");

        /// <summary>
        /// Публичный метод для перезапуска анимации частиц.
        /// </summary>
        public void RestartAnimation()
        {
            // Re-runs the whole appearing sequence, including the token check, avatar request and
            // entry animations, not only the particles.
            OnAppearing();
        }

        public MainPage()
        {
            InitializeComponent();
            // The list created here is only cleared and refilled later, so the drawable keeps
            // seeing current particles. The lambda reads isCollecting live.
            startTime = DateTime.Now;
            InitializeParticles();
            ParticleCanvas.Drawable = new ParticleDrawable(particles, () => isCollecting);
        }

        /// <summary>
        /// Every appearance, including a return from a pushed page, resets the particles and
        /// animated elements to their hidden, offset start values and replays the intro.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await CheckForUpdatesAsync();

            isAnimating = false;
            isCollecting = false;
            startTime = DateTime.Now;
            InitializeParticles();

            // Сброс анимации всех элементов
            TitleLabel.Opacity = 0;
            TitleLabel.TranslationX = -30;
            SubtitleLabel.Opacity = 0;
            SubtitleLabel.TranslationX = -30;
            GlowBg.Opacity = 0;
            StatsGrid.Opacity = 0;
            StatusDot.Opacity = 0;
            AvatarContainer.IsVisible = false;

            await Task.Delay(100);

            if (!isAnimating)
            {
                isAnimating = true;
                startTime = DateTime.Now;
                isCollecting = false;
                // Ticks about every 16 ms, roughly 60 times a second, on the UI dispatcher.
                // Exceptions in a tick are swallowed so that one bad frame does not end the timer.
                this.Dispatcher.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    try
                    {
                        UpdateParticles();
                        ParticleCanvas.Invalidate();
                    }
                    catch (Exception)
                    {
                        // Ignore animation update errors
                    }
                    return isAnimating;
                });
            }

            // A non-empty auth_token is the only sign-in test here, and its value is not validated
            // before the layout is chosen.
            string authToken = await SecureStorage.GetAsync("auth_token");
            
            if (!string.IsNullOrEmpty(authToken))
            {
                CardsContainer.IsVisible = true;
                AuthButtonsGrid.IsVisible = false;
                // The avatar request is awaited before any intro animation starts, so a slow
                // profile reply delays the title fade-in.
                await LoadAvatarAsync();
                
                // Сброс карточек для анимации
                CardAI.Opacity = 0; CardAI.TranslationX = -30;
                CardTerminal.Opacity = 0; CardTerminal.TranslationX = 30;
                CardLearn.Opacity = 0; CardLearn.TranslationX = -30;
                CardGames.Opacity = 0; CardGames.TranslationX = 30;
            }
            else
            {
                CardsContainer.IsVisible = false;
                AuthButtonsGrid.IsVisible = true;
                BtnLogin.Opacity = 0;
                BtnRegister.Opacity = 0;
            }

            // Steps run one after another: title with status dot, subtitle, then each card or both
            // buttons, then the stats. Signed in, that is 500 + 500 + 4 × 400 + 400 = 3000 ms.
            await Task.WhenAll(
                TitleLabel.FadeTo(1, 500),
                TitleLabel.TranslateTo(0, 0, 500),
                StatusDot.FadeTo(1, 500)
            );

            await Task.WhenAll(
                SubtitleLabel.FadeTo(1, 500),
                SubtitleLabel.TranslateTo(0, 0, 500)
            );

            if (CardsContainer.IsVisible)
            {
                // Анимация карточек
                await Task.WhenAll(
                    CardAI.FadeTo(1, 400),
                    CardAI.TranslateTo(0, 0, 400)
                );

                await Task.WhenAll(
                    CardTerminal.FadeTo(1, 400),
                    CardTerminal.TranslateTo(0, 0, 400)
                );

                await Task.WhenAll(
                    CardLearn.FadeTo(1, 400),
                    CardLearn.TranslateTo(0, 0, 400)
                );

                await Task.WhenAll(
                    CardGames.FadeTo(1, 400),
                    CardGames.TranslateTo(0, 0, 400)
                );
            }
            
            // Анимация кнопок Вход/Регистрация
            if (AuthButtonsGrid.IsVisible)
            {
                await Task.WhenAll(
                    BtnLogin.FadeTo(1, 400),
                    BtnRegister.FadeTo(1, 400)
                );
            }

            await StatsGrid.FadeTo(1, 400);

            // Not awaited. The pulse loops on its own while the page's IsVisible property stays
            // true.
            StartPulse(StatusDot);

            // The glow runs as a fire-and-forget task: after 4.5 s it fades to 0.15, grows to 1.2
            // scale over 5 s, then settles at 0.05 opacity.
            _ = Task.Run(async () =>
            {
                await Task.Delay(4500);
                await GlowBg.FadeTo(0.15, 1000, Easing.CubicOut);
                await GlowBg.ScaleTo(1.2, 5000, Easing.SinInOut);
                await GlowBg.FadeTo(0.05, 2000);
            });
        }

        private async Task CheckForUpdatesAsync()
        {
            await Task.CompletedTask;
        }

        private async Task LoadAvatarAsync()
        {
            // The container appears first with the "?" placeholder, so something shows even if the
            // request fails.
            MainThread.BeginInvokeOnMainThread(() => AvatarContainer.IsVisible = true);
            string token = await SecureStorage.GetAsync("auth_token");
            // The token is read again here. With none, the placeholder stays.
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                using var client = new HttpClient();
                var data = new { api_key = ApiKey, token = token };
                string jsonString = JsonSerializer.Serialize(data);
                var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(ApiUrl, content);
                string jsonResponse = await response.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(jsonResponse);
                // Parse throws on a non-JSON body, and GetProperty throws when status or profile
                // is missing. Both errors are only logged by the catch, which leaves the
                // placeholder.
                if (doc.RootElement.GetProperty("status").GetString() == "success")
                {
                    var profile = doc.RootElement.GetProperty("profile");
                    string? avatarPath = profile.TryGetProperty("avatar", out var av) ? av.GetString() : null;
                    string? name = profile.TryGetProperty("username", out var n) ? n.GetString() : null;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // A non-empty avatar path wins. Otherwise the first username character,
                        // upper-cased, replaces "?". If both are empty, nothing changes.
                        if (!string.IsNullOrEmpty(avatarPath))
                        {
                            ProfileAvatar.Source = BaseUrl + avatarPath;
                            ProfileAvatar.IsVisible = true;
                            AvatarLetter.IsVisible = false;
                        }
                        else if (!string.IsNullOrEmpty(name))
                        {
                            ProfileAvatar.IsVisible = false;
                            AvatarLetter.Text = name[..1].ToUpper();
                            AvatarLetter.IsVisible = true;
                        }
                    });
                }
            }
            catch (Exception ex) { Debug.WriteLine($"LoadAvatarAsync error: {ex.Message}"); }
        }

        private async void OnAvatarTapped(object? sender, TappedEventArgs e)
        {
            await Navigation.PushAsync(new ProfilePage());
        }

        private async void StartPulse(VisualElement element)
        {
            // Tests the page's IsVisible property, not whether the page is on screen. One cycle
            // lasts about 2.1 s.
            if (isPulsing) return;
            isPulsing = true;
            while (IsVisible)
            {
                await element.FadeTo(0.4, 1000, Easing.SinInOut);
                await element.FadeTo(1, 1000, Easing.SinInOut);
                await Task.Delay(100);
            }
            isPulsing = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops the particle timer at its next tick. The pulse loop and glow task are not
            // stopped here.
            isAnimating = false;
        }

        private void InitializeParticles()
        {
            // Cleared rather than replaced, so the drawable's reference stays valid.
            particles.Clear();
            for (int i = 0; i < PARTICLE_COUNT; i++)
            {
                // Positions are uniform in 0..1. StartX/StartY are a separate random point, and
                // collection interpolates from it. Velocities lie within ±0.00025 per tick and
                // radii within 0.5–1.7 px, and TargetX -1 marks a particle with no target.
                particles.Add(new Particle
                {
                    StartX = rand.NextSingle(),
                    StartY = rand.NextSingle(),
                    X = rand.NextSingle(),
                    Y = rand.NextSingle(),
                    VX = (rand.NextSingle() - 0.5f) * 0.0005f,
                    VY = (rand.NextSingle() - 0.5f) * 0.0005f,
                    Radius = rand.NextSingle() * 1.2f + 0.5f,
                    TargetX = -1,
                    TargetY = -1
                });
            }
        }

        private void UpdateParticles()
        {
            double elapsed = (DateTime.Now - startTime).TotalMilliseconds;

            // The first tick past FLY_TIME_MS switches phase and assigns targets exactly once.
            if (!isCollecting && elapsed > FLY_TIME_MS)
            {
                isCollecting = true;
                AssignTargets();
            }

            float progress = 0;
            if (isCollecting)
            {
                // Clamped to 1, then eased. Example: at 3250 ms, (3250 − 2000) / 2500 = 0.5, which
                // eases to 1 − 0.5³ = 0.875.
                progress = (float)Math.Min((elapsed - FLY_TIME_MS) / COLLECT_TIME_MS, 1.0);
                progress = EaseOutCubic(progress);
            }

            foreach (var p in particles)
            {
                if (!isCollecting)
                {
                    p.X += p.VX; p.Y += p.VY;
                    // The sign flips only after a particle is already outside 0..1, so it can
                    // overshoot an edge by one step.
                    if (p.X < 0 || p.X > 1) p.VX *= -1;
                    if (p.Y < 0 || p.Y > 1) p.VY *= -1;
                }
                else if (p.TargetX != -1)
                {
                    // Starts at StartX/StartY, not at the drifted position, and reaches the target
                    // when progress is 1.
                    p.X = p.StartX + (p.TargetX - p.StartX) * progress;
                    p.Y = p.StartY + (p.TargetY - p.StartY) * progress;
                }
                else
                {
                    // Untargeted particles move up to two canvas widths or heights from their
                    // start, on the side of their current position, which carries them off the
                    // visible canvas.
                    p.X = p.StartX + (p.X > 0.5 ? 2 : -2) * progress;
                    p.Y = p.StartY + (p.Y > 0.5 ? 2 : -2) * progress;
                }
            }
        }

        private void AssignTargets()
        {
            float width = (float)ParticleCanvas.Width;
            float height = (float)ParticleCanvas.Height;
            // With a zero-size canvas no targets are set, and since isCollecting is already true,
            // every particle moves outward for this run.
            if (width <= 0 || height <= 0) return;

            var logoPoints = GetLogoTargets(width, height);
            // Random sort keys shuffle the points, so a random subset forms the logo. Particles
            // beyond the point count keep TargetX -1, and extra points go unused.
            logoPoints = logoPoints.OrderBy(x => rand.Next()).ToList();

            for (int i = 0; i < particles.Count; i++)
            {
                if (i < logoPoints.Count)
                {
                    // Dividing by the canvas size converts pixels into the 0..1 particle space.
                    particles[i].TargetX = logoPoints[i].X / width;
                    particles[i].TargetY = logoPoints[i].Y / height;
                }
            }
        }

        private List<PointF> GetLogoTargets(float screenWidth, float screenHeight)
        {
            var points = new List<PointF>();
            if (screenWidth < 50 || screenHeight < 50) return points;

            // Example on 1200 × 800: 800 × 0.6 = 480 is capped to 320. Because the width exceeds
            // 800, offsetX = 1200 × 0.65 = 780, and offsetY = (800 − 320) / 2 = 240.
            float size = Math.Min(Math.Min(screenWidth, screenHeight) * 0.6f, 320);
            float offsetX = screenWidth > 800 ? screenWidth * 0.65f : (screenWidth - size) / 2;
            float offsetY = (screenHeight - size) / 2;

            using var bitmap = new SkiaSharp.SKBitmap((int)size, (int)size);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);

            canvas.Clear(SkiaSharp.SKColors.Transparent);
            using var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };

            // The black text drawn over this white square fails the sampling test below, so the
            // letters become holes in the square.
            canvas.DrawRoundRect(0, 0, size, size, size * 0.25f, size * 0.25f, paint);

            using var font = new SkiaSharp.SKFont { Size = size * 0.65f, Typeface = SkiaSharp.SKTypeface.FromFamilyName("Arial", SkiaSharp.SKFontStyle.Bold) };
            using var textPaint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };

            canvas.DrawText(LOGO_TEXT, size / 2, size / 2 + size * 0.2f, SkiaSharp.SKTextAlign.Center, font, textPaint);

            var pixels = bitmap.Pixels;
            for (int y = 0; y < size; y += DOT_SPACING)
            {
                for (int x = 0; x < size; x += DOT_SPACING)
                {
                    var color = pixels[y * (int)size + x];
                    // Only opaque white pixels pass, with all four channels above 128. The text
                    // and the transparent corners are skipped.
                    if (color.Red > 128 && color.Green > 128 && color.Blue > 128 && color.Alpha > 128)
                    {
                        points.Add(new PointF(offsetX + x, offsetY + y));
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Fast at first and slowing near 1: EaseOutCubic(0.5) = 0.875.
        /// </summary>
        private float EaseOutCubic(float x) => 1 - (float)Math.Pow(1 - x, 3);

        private async void OnCardPointerEntered(object sender, PointerEventArgs e)
        {
            if (sender is Border card)
            {
                card.Stroke = Color.FromArgb("#3b82f6");
                await Task.Delay(50);
            }
        }

        private async void OnCardPointerExited(object sender, PointerEventArgs e)
        {
            if (sender is Border card)
            {
                card.Stroke = Color.FromArgb("#1f2937");
                await Task.Delay(50);
            }
        }

        private async void OnAITapped(object sender, TappedEventArgs e)
        {
            // Two 50 ms scale steps give a press effect before the push. The knowledge-base card
            // opens MapPage.
            await CardAI.ScaleTo(0.96, 50);
            await CardAI.ScaleTo(1, 50);
            await Navigation.PushAsync(new AIAssistantPage());
        }

        private async void OnTerminalTapped(object sender, TappedEventArgs e)
        {
            await CardTerminal.ScaleTo(0.96, 50);
            await CardTerminal.ScaleTo(1, 50);
            await Navigation.PushAsync(new TerminalPage());
        }

        private async void OnLearnTapped(object sender, TappedEventArgs e)
        {
            await CardLearn.ScaleTo(0.96, 50);
            await CardLearn.ScaleTo(1, 50);
            await Navigation.PushAsync(new MapPage());
        }

        private async void OnGamesTapped(object sender, TappedEventArgs e)
        {
            await CardGames.ScaleTo(0.96, 50);
            await CardGames.ScaleTo(1, 50);
            await Navigation.PushAsync(new GamesPage());
        }

        // Web-логин и регистрация
        private async void OnLoginClicked(object? sender, EventArgs e)
        {
            await Navigation.PushAsync(new LoginPage());
        }

        private async void OnRegisterClicked(object? sender, EventArgs e)
        {
            var loginPage = new LoginPage();
            await Navigation.PushAsync(loginPage);
            // ShowRegisterForm runs 100 ms after the push completes.
            await Task.Delay(100); // ждём загрузку страницы
            loginPage.ShowRegisterForm();
        }

        public class Particle
        {
            /// <summary>
            /// Positions and velocities are fractions of the canvas size. Radius is in pixels.
            /// </summary>
            public float StartX, StartY, X, Y, VX, VY, Radius, TargetX, TargetY;
        }

        public class ParticleDrawable : IDrawable
        {
            private List<Particle> _particles;
            private Func<bool> _isCollecting;

            public ParticleDrawable(List<Particle> particles, Func<bool> isCollecting)
            {
                _particles = particles;
                _isCollecting = isCollecting;
            }

            public void Draw(ICanvas canvas, RectF dirtyRect)
            {
                // Normalized positions are scaled by dirtyRect's size, and an empty rect draws
                // nothing.
                if (dirtyRect.Width <= 0 || dirtyRect.Height <= 0) return;

                canvas.FillColor = Color.FromArgb("#030712");
                canvas.FillRectangle(dirtyRect);

                foreach (var p in _particles)
                {
                    if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.X) || float.IsInfinity(p.Y)) continue;
                    // Targeted particles turn solid blue while collecting. All others use that
                    // blue at alpha 40 of 255.
                    canvas.FillColor = (_isCollecting() && p.TargetX != -1) ? Color.FromArgb("#3b82f6") : Color.FromRgba(59, 130, 246, 40);
                    float x = p.X * dirtyRect.Width, y = p.Y * dirtyRect.Height;
                    canvas.FillCircle(x, y, p.Radius);
                }
            }
        }
    }
}

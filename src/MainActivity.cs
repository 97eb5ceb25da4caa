/*
 * Hosts the app as the Android launcher activity, registers deep links and routes the hardware
 * back button. Back presses go first to the page on top of the root navigation stack: the listed
 * page types handle back themselves, and any other page gets default Android behavior.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MauiApp2
{
    /// <summary>
    /// The listed configuration changes go to the running activity instead of recreating it. Each
    /// intent filter lets a browsable view intent with scheme cybershield and one of the four hosts
    /// open this activity.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "cybershield",
        DataHost = "com.cybersheld.app")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "cybershield",
        DataHost = "profile")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "cybershield",
        DataHost = "auth")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "cybershield",
        DataHost = "git")]
    public class MainActivity : MauiAppCompatActivity
    {
        public override void OnBackPressed()
        {
            // Only the first window is checked. A null anywhere in the chain gives null, so the
            // page-specific handling is skipped and base.OnBackPressed runs.
            var currentPage = Microsoft.Maui.Controls.Application.Current?.Windows?[0]?.Page;
            if (currentPage is NavigationPage navPage)
            {
                var nav = navPage.CurrentPage;

                // Each match passes the press to that page's HandleBack and returns, so the system
                // skips its own back navigation for these pages.
                if (nav is AIAssistantPage aiPage)
                {
                    aiPage.HandleBack();
                    return;
                }
                if (nav is TerminalPage terminalPage) { terminalPage.HandleBack(); return; }
                if (nav is LearningRoadmapPage learnPage) { learnPage.HandleBack(); return; }
                if (nav is GamesPage gamesPage) { gamesPage.HandleBack(); return; }
                if (nav is MapPage mapPage) { mapPage.HandleBack(); return; }
                if (nav is ChatRoomPage chatPage) { chatPage.HandleBack(); return; }
                if (nav is IdeaLabPage ideaPage) { ideaPage.HandleBack(); return; }
            }
            base.OnBackPressed();
        }
    }
}

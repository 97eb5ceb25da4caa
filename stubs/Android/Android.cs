/*
 * STAND-IN, not the Android platform: the few Android and MAUI-Android types that MainActivity
 * names, so that it compiles on plain net10.0 and its back handling runs under stubs/Host. The
 * attributes only carry their values; MauiAppCompatActivity's default back asks the window's page
 * to handle the press and, when nothing handles it, finishes the activity (recorded in IsFinishing).
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }
}

namespace Android.Content
{
    public static class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[]? Categories { get; set; }
        public string? DataScheme { get; set; }
        public string? DataHost { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }
}

namespace Microsoft.Maui
{
    public class MauiAppCompatActivity
    {
        /// <summary>True once a back press reached the activity and nothing in the app handled it.</summary>
        public bool IsFinishing { get; private set; }

        public virtual void OnBackPressed()
        {
            var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page == null || !page.SendBackButtonPressed())
                IsFinishing = true;
        }
    }
}

/*
 * Placeholder for a page that only MainActivity names so far: an empty ContentPage whose back
 * press returns to the page below it.
 */
using Microsoft.Maui.Controls;

namespace MauiApp2;

public class IdeaLabPage : ContentPage
{
    public async void HandleBack() => await Navigation.PopAsync();
}

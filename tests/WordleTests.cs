/*
 * Builds WordlePage directly, without the host, and fixes its private secret by reflection.
 * Guesses are played by setting the entry and clicking CheckBtn, and then the colours of the last
 * board row are read back.
 */
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiApp2;
using Xunit;

public class WordleTests
{
    static readonly Color Green = Color.FromArgb("#10B981"), Yellow = Color.FromArgb("#F59E0B"), Gray = Color.FromArgb("#374151");

    static void SetSecret(WordlePage page, string word) =>
        typeof(WordlePage).GetField("_secret", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, word);

    static T Find<T>(Page page, string name) where T : Element => (T)page.FindByName(name);

    /// <summary>
    /// Returns the background colours of the newest row's tiles, or none when the guess added no
    /// row.
    /// </summary>
    static Color[] Guess(WordlePage page, string word)
    {
        Find<Entry>(page, "GuessEntry").Text = word;
        Find<Button>(page, "CheckBtn").SendClicked();
        var rows = Find<VerticalStackLayout>(page, "BoardLayout").Children;
        return rows.Count == 0 ? Array.Empty<Color>()
            : ((HorizontalStackLayout)rows[^1]).Children.Cast<Border>().Select(b => b.BackgroundColor).ToArray();
    }

    [Fact]
    public void RepeatedLettersAreYellowOnlyAsOftenAsTheWordStillHoldsThem()
    {
        var page = new WordlePage();
        SetSecret(page, "ВЗЛОМ");
        // Trace: the secret holds one О, so only the first О is yellow; В and Л sit elsewhere in
        // the secret, and the second В finds none left.
        Assert.Equal(new[] { Yellow, Gray, Yellow, Gray, Yellow }, Guess(page, "ООВВЛ"));
        // The К at 0 is yellow for the К at 3 of АТАКА, and the second К is gray because none is
        // left.
        SetSecret(page, "АТАКА");
        // Greens take their letters first: the А at 3 is yellow only because the А at 0 is left.
        Assert.Equal(new[] { Yellow, Gray, Green, Yellow, Green }, Guess(page, "ККААА"));
    }

    [Fact]
    public void AGuessNotFiveLettersLongShowsAMessageAndCostsNoTry()
    {
        var page = new WordlePage();
        // No row is added, so Guess returns no colours.
        Assert.Empty(Guess(page, "ВИР"));
        Assert.Equal("Нужно слово из 5 букв", Find<Label>(page, "MessageLabel").Text);
        Assert.True(Find<Label>(page, "MessageLabel").IsVisible);
        Assert.Equal("Попыток: 6", Find<Label>(page, "TriesLabel").Text);
    }
}

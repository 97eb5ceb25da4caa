/*
 * Runs Cipherle, a Wordle on information-security words: a secret 5-letter word is drawn from
 * Words, and each of the 6 tries adds a row of letter cells to the board, green for a letter in
 * its place, yellow for a letter that stands elsewhere in the word and gray otherwise. A guess
 * that is not 5 letters long only shows a message and costs no try.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MauiApp2;

public partial class WordlePage : ContentPage
{
    private static readonly string[] Words = { "ВИРУС", "ТРОЯН", "ХАКЕР", "АТАКА", "ВЗЛОМ", "ЧЕРВЬ", "ТОКЕН", "ЛОГИН" };
    private const int MaxTries = 6;

    private readonly Random _rand = new();
    private string _secret = "";
    private int _triesUsed = 0;
    private bool _isOver = false;

    public WordlePage()
    {
        InitializeComponent();
        StartNewGame();
    }

    private void StartNewGame()
    {
        _secret = Words[_rand.Next(Words.Length)];
        _triesUsed = 0;
        _isOver = false;
        BoardLayout.Children.Clear();
        MessageLabel.IsVisible = false;
        GuessEntry.Text = "";
        CheckBtn.IsEnabled = true;
        TriesLabel.Text = $"Попыток: {MaxTries}";
    }

    private void OnCheckClicked(object sender, EventArgs e)
    {
        if (_isOver) return;

        string guess = GuessEntry.Text?.Trim().ToUpperInvariant() ?? "";
        if (guess.Length != 5)
        {
            ShowMessage("Нужно слово из 5 букв", "#F59E0B");
            return;
        }

        var colors = Score(guess);
        var row = new HorizontalStackLayout { Spacing = 6 };
        for (int i = 0; i < 5; i++)
        {
            row.Children.Add(new Border
            {
                BackgroundColor = colors[i],
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                WidthRequest = 48,
                HeightRequest = 48,
                Content = new Label { Text = guess[i].ToString(), TextColor = Colors.White, FontSize = 22, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
            });
        }
        BoardLayout.Children.Add(row);

        _triesUsed++;
        TriesLabel.Text = $"Попыток: {MaxTries - _triesUsed}";
        GuessEntry.Text = "";

        if (guess == _secret)
            EndGame($"🎉 Победа! Слово: {_secret}", "#10B981");
        else if (_triesUsed >= MaxTries)
            EndGame($"Попытки закончились. Слово: {_secret}", "#EF4444");
        else
            MessageLabel.IsVisible = false;
    }

    /// <summary>
    /// Greens are marked first and take their letters out of the count, so a repeated letter in
    /// the guess is yellow only as many times as the word still holds it elsewhere.
    /// </summary>
    private Color[] Score(string guess)
    {
        var colors = new Color[5];
        var left = new Dictionary<char, int>();
        for (int i = 0; i < 5; i++)
        {
            if (guess[i] == _secret[i]) colors[i] = Color.FromArgb("#10B981");
            else left[_secret[i]] = left.GetValueOrDefault(_secret[i]) + 1;
        }
        for (int i = 0; i < 5; i++)
        {
            if (colors[i] != null) continue;
            if (left.GetValueOrDefault(guess[i]) > 0)
            {
                colors[i] = Color.FromArgb("#F59E0B");
                left[guess[i]]--;
            }
            else colors[i] = Color.FromArgb("#374151");
        }
        return colors;
    }

    private void EndGame(string message, string color)
    {
        _isOver = true;
        CheckBtn.IsEnabled = false;
        ShowMessage(message, color);
    }

    private void ShowMessage(string message, string color)
    {
        MessageLabel.Text = message;
        MessageLabel.TextColor = Color.FromArgb(color);
        MessageLabel.IsVisible = true;
    }

    private void OnNewGameClicked(object sender, EventArgs e) => StartNewGame();

    public void HandleBack() => OnBackClicked(this, EventArgs.Empty);

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}

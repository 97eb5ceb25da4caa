/*
 * Code-behind for the games menu: the constructor fills the topic picker, tapping the quiz card
 * plays a short press animation and then reveals the hidden topic panel, and the start button
 * opens a quiz page for the picked topic.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Graphics;

namespace MauiApp2;

public partial class GamesPage : ContentPage
{
    public GamesPage()
    {
        InitializeComponent();

        // Заполняем список тем (Picker)
        TopicPicker.ItemsSource = new List<string> { "Фишинг", "Пароли", "Сетевые атаки", "Вирусы", "Социальная инженерия" };
        // Set after ItemsSource so index 0 refers to the filled list, the first topic.
        TopicPicker.SelectedIndex = 0; // Выбираем первый пункт по умолчанию
    }

    // --- Логика Блиц-Квиза ---
    private async void OnQuizCardTapped(object? sender, TappedEventArgs e)
    {
        // Сначала анимируем нажатие всей карты (сжатие и возврат)
        await QuizCard.ScaleTo(0.98, 50);
        // Each scale step is awaited, so the panel appears only after the card is back at full
        // size.
        await QuizCard.ScaleTo(1.0, 50);

        // Затем показываем панель выбора темы и кнопку "Начать"
        TopicPanel.IsVisible = true;
    }

    // Логика запуска самого квиза по кнопке
    private async void OnStartQuizClicked(object sender, EventArgs e)
    {
        // If nothing is selected, SelectedItem is null and the first topic is used instead.
        string selectedTopic = TopicPicker.SelectedItem?.ToString() ?? "Фишинг";
        await Navigation.PushAsync(new QuizPage(selectedTopic));
    }

    // --- Логика Wordle (Cipherle) ---
    private async void OnWordleTapped(object sender, TappedEventArgs e)
    {
        await Navigation.PushAsync(new WordlePage());
    }

    // --- Кнопка Назад ---
    public void HandleBack() => OnBackClicked(this, EventArgs.Empty);

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}

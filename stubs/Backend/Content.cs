/*
 * STAND-IN for the app's scanner, news, translation, quiz and AI servers: threat lists, articles,
 * the glossary and the questions come from data.json beside the program. Translation and the AI
 * service can't be had: titles are translated word by word from the glossary, and the AI reply
 * names the risky patterns that simple rules find in the message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyberShield.Backend;

public sealed partial class BackendServer
{
    private static readonly JsonSerializerOptions DataOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>What the AI stand-in looks for, each with the reason it gives.</summary>
    private static readonly (Regex Pattern, string Reason)[] Risks =
    {
        (new(@"\b(eval|exec)\s*\(", RegexOptions.IgnoreCase), "eval/exec: строка выполняется как код, через неё можно внедрить чужой код"),
        (new(@"\b(select|insert|update|delete)\b[^;\n]*[""']\s*\+", RegexOptions.IgnoreCase), "SQL собирается сложением строк: риск SQL-инъекции, передавайте значения параметрами"),
        (new(@"(password|passwd|pwd|пароль)\w*\s*[=:]\s*[""'][^""']+[""']", RegexOptions.IgnoreCase), "пароль записан в коде: храните секреты вне кода"),
        (new(@"\b(curl|wget)\b[^|\n]*\|\s*(sudo\s+)?(ba|z)?sh\b", RegexOptions.IgnoreCase), "скачанный скрипт сразу идёт в shell: код из сети выполняется без проверки"),
        (new(@"http://", RegexOptions.IgnoreCase), "ссылка по http://: данные идут без шифрования, используйте https://")
    };

    private sealed record Entry(string Value, string Note);
    private sealed record Article(string Title, string Url, int AgeHours);
    private sealed record QuizQuestion(string Question, string[] Options, int CorrectIndex);
    private sealed record Data(
        Dictionary<string, Entry[]> Threats,
        Dictionary<string, Article[]> News,
        Dictionary<string, string> Glossary,
        Dictionary<string, QuizQuestion[]> Quiz);

    private Data _data = null!;

    private void MapContent()
    {
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), DataOptions)!;
        _data = data with
        {
            News = new(data.News, StringComparer.OrdinalIgnoreCase),
            Glossary = new(data.Glossary, StringComparer.OrdinalIgnoreCase)
        };
        _app.MapGet("/api_check.php", (string? type, string? value) => Results.Json(Check(type, value)));
        _app.MapGet("/api_news.php", (string? country, string? time) => Results.Json(News(country, time)));
        Post("/translate_news.php", Translate);
        _app.MapGet("/api_quiz.php", (string? topic) => Results.Json(Quiz(topic), DataOptions));
        Post("/api_ai.php", Analyse);
    }

    /// <summary>Looks the URL's host (or a parent domain) or the SHA-256 hash up in the threat lists.</summary>
    private object Check(string? type, string? value)
    {
        var key = (value ?? "").Trim().ToLowerInvariant();
        if (type == "hash")
        {
            if (!Regex.IsMatch(key, "^[0-9a-f]{64}$")) return Fail("Некорректный хэш");
        }
        else if (type == "url")
        {
            if (!Uri.TryCreate(key.Contains("://") ? key : "http://" + key, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
                return Fail("Некорректная ссылка");
            key = uri.Host;
        }
        else return Fail("Неизвестный тип проверки");

        foreach (var (verdict, entries) in _data.Threats)
            foreach (var entry in entries)
                if (key == entry.Value || key.EndsWith("." + entry.Value))
                    return new { status = "success", verdict, message = entry.Note };
        return new { status = "success", verdict = "unknown", message = "Нет в базах угроз. Будьте осторожны." };
    }

    private object News(string? country, string? time)
    {
        var hours = time switch { "1d" => 24, "3d" => 72, "7d" => 168, _ => 0 };
        if (hours == 0) return Fail("Неизвестный период");
        var articles = _data.News.TryGetValue(country ?? "", out var list) ? list : Array.Empty<Article>();
        return new
        {
            status = "success",
            articles = articles.Where(a => a.AgeHours <= hours).Select(a => new { title = a.Title, url = a.Url })
        };
    }

    private object Translate(JsonElement body)
    {
        if (!body.TryGetProperty("texts", out var texts) || texts.ValueKind != JsonValueKind.Array) return Fail("Нет текстов");
        return new
        {
            status = "success",
            translations = texts.EnumerateArray()
                .Select(t => Regex.Replace(t.GetString() ?? "", @"[\p{L}\p{N}-]+", w => _data.Glossary.GetValueOrDefault(w.Value, w.Value)))
                .ToArray()
        };
    }

    private object Quiz(string? topic) =>
        _data.Quiz.TryGetValue(topic ?? "", out var questions) && questions.Length > 0
            ? new { status = "success", data = questions[Random.Shared.Next(questions.Length)] }
            : Fail("Нет вопросов по этой теме");

    private object Analyse(JsonElement body)
    {
        var message = Str(body, "message");
        if (message.Trim().Length == 0) return Fail("Пустое сообщение");
        var found = Risks.Where(r => r.Pattern.IsMatch(message)).Select(r => "• " + r.Reason).ToList();
        return new
        {
            status = "success",
            reply = found.Count == 0 ? "Опасных шаблонов не найдено." : "Найдены риски:\n" + string.Join("\n", found)
        };
    }
}

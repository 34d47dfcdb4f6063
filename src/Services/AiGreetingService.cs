/*
 * Returns a short daily greeting, cached per calendar day in device preferences and otherwise
 * requested from the Gemini generateContent API. A call checks the cache, resolves an API key,
 * posts a single prompt, and takes the text of the first part of the first candidate in the reply.
 * Every failure returns a fixed fallback line instead of throwing. Fallbacks are not cached, so
 * the next call tries the API again.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace ElbeDor.Services;

public class AiGreetingService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration? _config;
    
    public AiGreetingService(IHttpClientFactory httpClientFactory, IConfiguration? config = null)
    {
        _httpClient = httpClientFactory.CreateClient();
        _config = config;
    }

    /// <summary>
    /// forceRefresh skips only the cache read; a successful reply still overwrites the cached pair.
    /// </summary>
    public async Task<string> GetDailyWishAsync(bool forceRefresh = false)
    {
        // The cache key is the local date string, so the cached greeting expires at local
        // midnight.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var cachedDate = Preferences.Default.Get("ai_greeting_cached_date", string.Empty);
        var cachedWish = Preferences.Default.Get("ai_greeting_cached_wish", string.Empty);

        if (!forceRefresh && cachedDate == today && !string.IsNullOrWhiteSpace(cachedWish))
        {
            return cachedWish;
        }

        // A key saved in preferences wins; the configuration value is only the default used when
        // none is stored.
        var apiKey = Preferences.Default.Get("Gemini_ApiKey", _config?["Gemini:ApiKey"] ?? string.Empty);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return "Гарного робочого дня та легких звітів! ☕";
        }

        try
        {
            var prompt = "Напиши одне коротке, надихаюче або дотепне щоденне побажання для українського бухгалтера. Українською мовою. 1-2 речення, додай 1-2 емодзі. Без вступних слів, тільки текст побажання.";

            // Serializes to the request body shape the API expects, with output capped at 70
            // tokens and a thinking budget of zero.
            var requestBody = new
            {
                contents = new[]
                {
                    new
                    {
                        parts = new[]
                        {
                            new { text = prompt }
                        }
                    }
                },
                generationConfig = new
                {
                    maxOutputTokens = 70,
                    temperature = 0.8,
                    thinkingConfig = new { thinkingBudget = 0 }
                }
            };

            var url = $"https://generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash:generateContent?key={apiKey}";
            var response = await _httpClient.PostAsJsonAsync(url, requestBody);

            if (!response.IsSuccessStatusCode)
            {
                return "Баланс завжди зійдеться! Успішного дня! 📊";
            }

            // If a property is missing or is not an array, GetArrayLength throws, and the catch
            // below handles it.
            var result = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (result.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
            {
                var firstCandidate = candidates[0];
                if (firstCandidate.TryGetProperty("content", out var content) &&
                    content.TryGetProperty("parts", out var parts) &&
                    parts.GetArrayLength() > 0)
                {
                    var textProp = parts[0].TryGetProperty("text", out var t);
                    if (textProp)
                    {
                        // Trims whitespace, then leading and trailing quotes or guillemets, so
                        // «Text» becomes Text.
                        var text = t.GetString()?.Trim().Trim('"', '«', '»') ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // The date and text are written only when there is usable text, so the
                            // two cached values stay paired.
                            Preferences.Default.Set("ai_greeting_cached_date", today);
                            Preferences.Default.Set("ai_greeting_cached_wish", text);
                            return text;
                        }
                    }
                }
            }

            return "Успішного звітного періоду та безпомилкових проводок! 💼";
        }
        catch
        {
            return "Бажаємо спокійного дня та ідеального балансу! 📈";
        }
    }
}

// Stand-in for the Gemini API (v1beta/models/{model}:generateContent?key=...): no language model can be had here, so
// it checks the key against Gemini:ApiKey and answers, in Gemini's reply shape, with a short Ukrainian wish for the
// day picked from a few by the date.
namespace Servers;

public static class Gemini
{
    private static readonly string[] Wishes =
    {
        "Нехай сьогодні всі баланси сходяться з першого разу, а звіти подаються без черги! 📊✨",
        "Бажаємо спокійного дня без податкових сюрпризів і з кавою, що не холоне! ☕🙂",
        "Хай цифри слухаються, дедлайни не лякають, а кожна проводка стає на своє місце! ✅📒",
        "Нехай робочий день буде легким, а закриття місяця — швидким і без помилок! 🚀📈",
        "Бажаємо точних розрахунків, вдячних клієнтів і часу на приємний перепочинок! 🌿💼",
    };

    public static void MapGemini(this WebApplication app)
    {
        app.MapPost("/v1beta/models/{model}:generateContent", (string model, string? key, IConfiguration config) =>
        {
            if (string.IsNullOrEmpty(key) || key != config["Gemini:ApiKey"])
                return Results.Json(new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT" } }, statusCode: 400);
            var text = Wishes[DateTime.Today.DayOfYear % Wishes.Length];
            return Results.Json(new
            {
                candidates = new[] { new { content = new { parts = new[] { new { text } }, role = "model" }, finishReason = "STOP" } },
                modelVersion = model
            });
        });
    }
}

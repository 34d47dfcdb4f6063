// Stand-in for the banks' APIs: Monobank personal API (personal/client-info, personal/statement/{account}/{from}/{to},
// X-Token header) and PrivatBank Autoclient (api/proxy/transactions, id and token headers). Clients, accounts and
// transactions come from the JSON file named by Banks:DataFile, read on every request:
// { "monobank":   [ { "token", "clientId", "name", "accounts": [ { "id", "iban", ..., "statement": [ <Monobank item> ] } ] } ],
//   "privatbank": [ { "id", "token", "accounts": [ { "acc": "<IBAN>", "transactions": [ <PrivatBank item> ] } ] } ] }
// The stand-in checks the token and filters by account and date range; PrivatBank's answer comes in pages.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Servers;

public static class BankApis
{
    private static readonly string[] PrivatDateFormats = { "dd-MM-yyyy", "dd.MM.yyyy", "yyyy-MM-dd" };

    private static JsonArray Clients(IConfiguration config, string bank) =>
        config["Banks:DataFile"] is { Length: > 0 } file && File.Exists(file)
            ? JsonNode.Parse(File.ReadAllText(file))?[bank]?.AsArray() ?? new JsonArray()
            : new JsonArray();

    private static JsonNode? Find(JsonArray items, string key, string? value) =>
        value == null ? null : items.FirstOrDefault(i => (string?)i?[key] == value);

    public static void MapBankApis(this WebApplication app)
    {
        app.MapGet("/personal/client-info", (HttpContext ctx, IConfiguration config) =>
        {
            if (Find(Clients(config, "monobank"), "token", ctx.Request.Headers["X-Token"].FirstOrDefault()) is not { } client)
                return Results.Json(new { errorDescription = "Unknown 'X-Token'" }, statusCode: 403);
            var info = client.DeepClone().AsObject();
            info.Remove("token");
            foreach (var account in info["accounts"]?.AsArray() ?? new JsonArray()) account!.AsObject().Remove("statement");
            return Results.Json(info);
        });

        // Unlike Monobank, this stub accepts any date range, returns every matching item and has
        // no limit on how often it is called. The real statement endpoint rejects ranges longer
        // than 31 days and one hour, returns at most 500 items per call and allows one request per
        // 60 seconds.
        app.MapGet("/personal/statement/{account}/{from:long}/{to:long}", (string account, long from, long to, HttpContext ctx, IConfiguration config) =>
        {
            if (Find(Clients(config, "monobank"), "token", ctx.Request.Headers["X-Token"].FirstOrDefault()) is not { } client)
                return Results.Json(new { errorDescription = "Unknown 'X-Token'" }, statusCode: 403);
            var accounts = client["accounts"]?.AsArray() ?? new JsonArray();
            // Account "0" is the client's default (first) account.
            var acc = account == "0" ? accounts.FirstOrDefault() : Find(accounts, "id", account);
            if (acc == null) return Results.Json(new { errorDescription = "Account not found" }, statusCode: 400);
            var items = (acc["statement"]?.AsArray() ?? new JsonArray())
                .Where(i => (long)i!["time"]! >= from && (long)i["time"]! <= to)
                .OrderByDescending(i => (long)i!["time"]!)
                .Select(i => i!.DeepClone());
            return Results.Json(new JsonArray(items.ToArray()));
        });

        app.MapGet("/api/proxy/transactions", (string? acc, string? startDate, string? endDate, string? followId, HttpContext ctx, IConfiguration config) =>
        {
            var client = Find(Clients(config, "privatbank"), "id", ctx.Request.Headers["id"].FirstOrDefault());
            if (client == null || (string?)client["token"] != ctx.Request.Headers["token"].FirstOrDefault())
                return Results.Json(new { status = "ERROR", message = "Invalid client id or token" }, statusCode: 401);
            if (!DateTime.TryParseExact(startDate, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                return Results.Json(new { status = "ERROR", message = "startDate is required (dd-MM-yyyy)" }, statusCode: 400);
            var end = DateTime.TryParseExact(endDate, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e) ? e : DateTime.Today;
            if (Find(client["accounts"]?.AsArray() ?? new JsonArray(), "acc", acc) is not { } account)
                return Results.Json(new { status = "ERROR", message = "Account not found" }, statusCode: 400);
            var items = (account["transactions"]?.AsArray() ?? new JsonArray()).Where(t =>
                DateTime.TryParseExact((string?)t!["DATE_TIME_DAT_OD_TIM_P"], PrivatDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                && d >= start && d <= end).Select(t => t!.DeepClone()).ToList();
            // Pages of Banks:PrivatPageSize items; next_page_id is the position the next page (followId) starts at.
            var size = config.GetValue("Banks:PrivatPageSize", 20);
            var from = int.TryParse(followId, out var f) ? f : 0;
            var more = from + size < items.Count;
            return Results.Json(new JsonObject
            {
                ["status"] = "SUCCESS", ["type"] = "transactions", ["exist_next_page"] = more, ["next_page_id"] = more ? (from + size).ToString() : "",
                ["transactions"] = new JsonArray(items.Skip(from).Take(size).ToArray())
            });
        });
    }
}

/*
 * Reads accounts and statement rows from the Monobank personal API and maps them into the app's
 * external DTOs. Both public calls build a template request and hand it to SendWithRetryAsync.
 * That method copies the method and URI into a fresh request carrying the trimmed token in the
 * X-Token header, and the caller disposes the template afterwards. A 429 response becomes an
 * InvalidOperationException before the caller sees it. Amounts arrive in minor units and are
 * divided by 100, times arrive as Unix seconds and become UTC, and the private classes at the end
 * only describe the JSON fields read.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Services.BankSync;

public class MonobankSyncProvider : IBankSyncProvider
{
    /// <summary>
    /// One client is taken from the factory when the provider is built and reused for every
    /// request.
    /// </summary>
    private readonly HttpClient _httpClient;
    private const string BaseUrl = "https://api.monobank.ua/personal/";

    public string ProviderName => "Monobank";

    public MonobankSyncProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClient = httpClientFactory.CreateClient();
    }

    /// <summary>
    /// Sends exactly one request and copies only the method and URI from the template, not its
    /// headers or content. The copied request is disposed in finally, and the response is handed
    /// back to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(HttpRequestMessage requestTemplate, string apiToken, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(requestTemplate.Method, requestTemplate.RequestUri);
        try
        {
            request.Headers.Add("X-Token", apiToken.Trim());
            var response = await _httpClient.SendAsync(request, cancellationToken);

            // Turning rate limiting into an exception here gives both callers the same message.
            // Other status codes are returned for the caller to check.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new InvalidOperationException("Monobank API: Перевищено ліміт (1 запит на хвилину). Зачекайте хвилину та спробуйте ще раз.");
            }

            return response;
        }
        finally
        {
            request.Dispose();
        }
    }

    public async Task<List<ExternalAccountDto>> GetAccountsAsync(string apiToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiToken))
            throw new ArgumentException("Вкажіть токен Monobank API.");

        var reqTemplate = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}client-info");
        try
        {
            var resp = await SendWithRetryAsync(reqTemplate, apiToken, cancellationToken);

            // 401 and 403 are checked before EnsureSuccessStatusCode, so a bad token produces this
            // specific message instead of the generic HTTP error.
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidOperationException("Monobank API: Недійсний або заблокований токен.");

            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(cancellationToken);
            var clientInfo = JsonSerializer.Deserialize<MonoClientInfoResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            var list = new List<ExternalAccountDto>();
            // A missing or null accounts array gives an empty list, not an error.
            if (clientInfo?.Accounts != null)
            {
                foreach (var acc in clientInfo.Accounts)
                {
                    // Codes other than the three mapped ones appear as a label followed by the raw
                    // number.
                    var currencyText = acc.CurrencyCode switch
                    {
                        840 => "USD",
                        978 => "EUR",
                        980 => "UAH",
                        _ => $"Код {acc.CurrencyCode}"
                    };

                    // Unknown types are shown as the raw type string, or as a default card label
                    // when the type is null.
                    var typeText = acc.Type switch
                    {
                        "black" => "Чорна картка",
                        "white" => "Біла картка",
                        "fop" => "Рахунок ФОП",
                        "platinum" => "Platinum",
                        "iron" => "Iron",
                        _ => acc.Type ?? "Картка"
                    };

                    // Balance is in minor units, so 123456 becomes 1234.56. A null IBAN leaves
                    // Iban empty and makes the description end right after the dash, and a null id
                    // becomes "0".
                    list.Add(new ExternalAccountDto
                    {
                        Id = acc.Id ?? "0",
                        Iban = acc.Iban ?? string.Empty,
                        Currency = currencyText,
                        Balance = acc.Balance / 100m,
                        Description = $"{typeText} ({currencyText}) - {acc.Iban}"
                    });
                }
            }

            return list;
        }
        finally
        {
            reqTemplate.Dispose();
        }
    }

    public async Task<List<ExternalTransactionDto>> GetTransactionsAsync(
        string apiToken,
        string accountId,
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiToken))
            throw new ArgumentException("Вкажіть токен Monobank API.");
        // Spans longer than 31 days are cut to the 30 days ending at to; a 45-day request keeps
        // only its last 30 days. Shorter spans pass through unchanged.
        if ((to - from).TotalDays > 31)
            from = to.AddDays(-30);

        // Both ends are treated as UTC calendar days, so the query runs from 00:00:00 on the from
        // day to 23:59:59 on the to day, expressed in Unix seconds.
        var unixFrom = new DateTimeOffset(from.Date, TimeSpan.Zero).ToUnixTimeSeconds();
        var unixTo = new DateTimeOffset(to.Date.AddDays(1).AddSeconds(-1), TimeSpan.Zero).ToUnixTimeSeconds();
        // A blank account id is sent as "0". Otherwise the id is trimmed before it goes into the
        // path.
        var idToUse = string.IsNullOrWhiteSpace(accountId) ? "0" : accountId.Trim();

        var url = $"{BaseUrl}statement/{idToUse}/{unixFrom}/{unixTo}";
        var reqTemplate = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            var resp = await SendWithRetryAsync(reqTemplate, apiToken, cancellationToken);
            // Unlike GetAccountsAsync there is no special 401 or 403 message here, so those
            // statuses surface through EnsureSuccessStatusCode.
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync(cancellationToken);
            var items = JsonSerializer.Deserialize<List<MonoStatementItem>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A JSON null body is treated as an empty statement.
            items ??= new List<MonoStatementItem>();
            var list = new List<ExternalTransactionDto>();
            foreach (var item in items)
            {
                // The sign of the minor-unit amount decides the direction, and the stored Amount
                // is never negative. For example, -5000 becomes Expense 50.00, and zero counts as
                // Income.
                var amountAbs = Math.Abs(item.Amount) / 100m;
                var direction = item.Amount >= 0 ? TransactionDirection.Income : TransactionDirection.Expense;
                var time = DateTimeOffset.FromUnixTimeSeconds(item.Time).UtcDateTime;

                // A missing id gets a new random GUID on every fetch, so such rows can only be
                // found as duplicates by the date, amount and text checks in the sync service.
                // Description falls back to the comment and then to a fixed label, and the
                // counterparty name falls back to a label chosen by the amount's sign.
                list.Add(new ExternalTransactionDto
                {
                    Id = item.Id ?? Guid.NewGuid().ToString(),
                    Time = time,
                    Direction = direction,
                    Amount = amountAbs,
                    Description = item.Description ?? item.Comment ?? "Банківська операція",
                    CounterpartyIban = item.CounterIban ?? string.Empty,
                    CounterpartyTaxId = item.CounterEdrpou ?? string.Empty,
                    CounterpartyName = item.CounterName ?? (item.Amount >= 0 ? "Вхідний платіж" : "Вихідний платіж")
                });
            }

            return list;
        }
        finally
        {
            reqTemplate.Dispose();
        }
    }

    // DTO for Monobank json response parsing
    private class MonoClientInfoResponse
    {
        [JsonPropertyName("clientId")] public string? ClientId { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("accounts")] public List<MonoAccountItem>? Accounts { get; set; }
    }

    private class MonoAccountItem
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("sendId")] public string? SendId { get; set; }
        [JsonPropertyName("currencyCode")] public int CurrencyCode { get; set; }
        [JsonPropertyName("cashbackType")] public string? CashbackType { get; set; }
        /// <summary>
        /// Minor units, divided by 100 when mapped.
        /// </summary>
        [JsonPropertyName("balance")] public long Balance { get; set; }
        [JsonPropertyName("creditLimit")] public long CreditLimit { get; set; }
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("iban")] public string? Iban { get; set; }
    }

    private class MonoStatementItem
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        /// <summary>
        /// Unix seconds, converted to a UTC DateTime when mapped.
        /// </summary>
        [JsonPropertyName("time")] public long Time { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("comment")] public string? Comment { get; set; }
        [JsonPropertyName("mcc")] public int Mcc { get; set; }
        [JsonPropertyName("originalMcc")] public int OriginalMcc { get; set; }
        /// <summary>
        /// Signed minor units. The sign sets the direction and the magnitude becomes the amount.
        /// </summary>
        [JsonPropertyName("amount")] public long Amount { get; set; }
        [JsonPropertyName("operationAmount")] public long OperationAmount { get; set; }
        [JsonPropertyName("currencyCode")] public int CurrencyCode { get; set; }
        [JsonPropertyName("commissionRate")] public long CommissionRate { get; set; }
        [JsonPropertyName("cashbackAmount")] public long CashbackAmount { get; set; }
        [JsonPropertyName("balance")] public long Balance { get; set; }
        [JsonPropertyName("hold")] public bool Hold { get; set; }
        /// <summary>
        /// Copied untrimmed; the sync service trims it before counterparty and rule matching.
        /// </summary>
        [JsonPropertyName("counterEdrpou")] public string? CounterEdrpou { get; set; }
        [JsonPropertyName("counterIban")] public string? CounterIban { get; set; }
        [JsonPropertyName("counterName")] public string? CounterName { get; set; }
    }
}

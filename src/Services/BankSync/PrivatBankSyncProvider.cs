/*
 * Reads account transactions from the bank's HTTP API and maps them into ExternalTransactionDto.
 * Both public methods first split the credential string via ParseCredentials, which throws on a
 * bad format before any request is sent. GetAccountsAsync sends nothing and returns one
 * placeholder account. GetTransactionsAsync requests the period page by page with the client id
 * and token as headers, and converts each item's amount, direction, date and counterparty fields.
 * Dates go through ParsePrivatDate, which falls back to the current UTC time when no layout fits.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ElbeDor.Domain.Enums;
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Services.BankSync
{
    public class PrivatBankSyncProvider : IBankSyncProvider
    {
        private readonly HttpClient _httpClient;
        private const string BaseUrl = "https://acp.privatbank.ua/api";

        public string ProviderName => "PrivatBank";

        public PrivatBankSyncProvider(IHttpClientFactory httpClientFactory)
        {
            // One client from the factory is kept for the provider's lifetime and used for every
            // page request.
            _httpClient = httpClientFactory.CreateClient();
        }

        /// <summary>
        /// Splits on every colon and keeps the first two parts, trimmed; any text after a second
        /// colon is dropped.
        /// </summary>
        private static (string ClientId, string Token) ParseCredentials(string apiCredentials)
        {
            if (string.IsNullOrWhiteSpace(apiCredentials) || !apiCredentials.Contains(':'))
            {
                throw new ArgumentException("Для ПриватБанку введіть дані у форматі ID_CLIENT:TOKEN");
            }
            
            var parts = apiCredentials.Split(':');
            return (parts[0].Trim(), parts[1].Trim());
        }

        public async Task<List<ExternalAccountDto>> GetAccountsAsync(string apiCredentials, CancellationToken cancellationToken = default)
        {
            // Called only to check the credential format: the parsed parts are discarded, and a
            // malformed string throws ArgumentException.
            ParseCredentials(apiCredentials);

            // PrivatBank Autoclient API не має прямого списку рахунків. 
            // Повертаємо заглушку, щоб користувач ввів IBAN у формі параметрів.
            return await Task.FromResult(new List<ExternalAccountDto>
            {
                new ExternalAccountDto
                {
                    // The placeholder has a fixed Id and zero Balance, and its Iban field carries
                    // an instruction text rather than an account number.
                    Id = "privat_auto",
                    Iban = "Введіть IBAN вручну у формі",
                    Currency = "UAH",
                    Balance = 0m,
                    Description = "Рахунок ПриватБанк (Автоклієнт)"
                }
            });
        }

        public async Task<List<ExternalTransactionDto>> GetTransactionsAsync(
            string apiCredentials, 
            string accountId, 
            DateTime from, 
            DateTime to, 
            CancellationToken cancellationToken = default)
        {
            var credentials = ParseCredentials(apiCredentials);
            
            // Dates are sent as day-month-year with dashes and no time part, so the range covers
            // whole days.
            var startDate = from.ToString("dd-MM-yyyy");
            var endDate = to.ToString("dd-MM-yyyy");
            // The trimmed value goes into the query string as is; a blank accountId sends an empty
            // acc parameter.
            var acc = string.IsNullOrWhiteSpace(accountId) ? string.Empty : accountId.Trim();

            var list = new List<ExternalTransactionDto>();
            // The statement comes in pages: while the bank reports a next page, it is asked for
            // by its id (followId).
            string? followId = null;
            do
            {
                // The first request has no followId parameter; later ones add the escaped page id.
                var requestUrl = $"{BaseUrl}/proxy/transactions?acc={acc}&startDate={startDate}&endDate={endDate}"
                    + (followId != null ? "&followId=" + Uri.EscapeDataString(followId) : string.Empty);

                using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                // The id and token headers are added to every page request.
                request.Headers.Add("id", credentials.ClientId);
                request.Headers.Add("token", credentials.Token);

                var response = await _httpClient.SendAsync(request, cancellationToken);

                // A failed status ends the whole fetch: pages already read are lost with the
                // exception, whose message carries the status and response body.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new InvalidOperationException($"PrivatBank API помилка: {response.StatusCode} - {errorBody}");
                }

                var jsonStr = await response.Content.ReadAsStringAsync(cancellationToken);
            
                var result = JsonSerializer.Deserialize<PrivatTransactionsResponse>(
                    jsonStr, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                // A null result or missing item list adds nothing, and the paging check below then
                // ends the loop.
                if (result?.Transactions != null)
                {
                    foreach (var t in result.Transactions)
                    {
                        var rawAmount = t.Sum;
                        var absAmount = Math.Abs(rawAmount);
                        // Income when SUM_TYPE is "C" or the sum is not negative, so only a
                        // negative sum of another type is expense. The stored amount is the
                        // absolute value.
                        var dir = (t.SumType == "C" || rawAmount >= 0) 
                            ? TransactionDirection.Income 
                            : TransactionDirection.Expense;

                        list.Add(new ExternalTransactionDto
                        {
                            Id = t.Id ?? Guid.NewGuid().ToString(),
                            Time = ParsePrivatDate(t.Date, t.Time),
                            Direction = dir,
                            Amount = absAmount,
                            Description = t.Osnd ?? "Банківська операція",
                            CounterpartyIban = t.OkkpoAccount ?? string.Empty,
                            CounterpartyTaxId = t.Okkpo ?? string.Empty,
                            CounterpartyName = t.Namer ?? (dir == TransactionDirection.Income ? "Вхідний платіж" : "Вихідний платіж")
                        });
                    }
                }

                // Paging continues only when the flag is true and a non-empty page id came back;
                // otherwise followId becomes null and the loop ends.
                followId = result?.ExistNextPage == true && !string.IsNullOrEmpty(result.NextPageId) ? result.NextPageId : null;
            }
            while (followId != null);

            return list;
        }

        /// <summary>
        /// Tries date plus time in four layouts, then the date field alone in seven, all with the
        /// invariant culture; the second list also covers a date field that already holds a time.
        /// Matches are marked Utc without conversion. When nothing matches, or the date field is
        /// empty, the current UTC time is returned.
        /// </summary>
        private static DateTime ParsePrivatDate(string? dateStr, string? timeStr)
        {
            try
            {
                if (!string.IsNullOrEmpty(dateStr) && !string.IsNullOrEmpty(timeStr))
                {
                    var combined = dateStr + " " + timeStr;
                    var formats = new[] { "dd-MM-yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd.MM.yyyy HH:mm" };
                    if (DateTime.TryParseExact(combined, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                    {
                        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    }
                }
                
                if (!string.IsNullOrEmpty(dateStr))
                {
                    var formats = new[] { "dd-MM-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "dd-MM-yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd.MM.yyyy HH:mm" };
                    if (DateTime.TryParseExact(dateStr, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                    {
                        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    }
                }
            }
            catch {}
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Keys are bound by the JsonPropertyName attributes, with case-insensitive matching from
        /// the serializer options.
        /// </summary>
        private class PrivatTransactionsResponse
        {
            [JsonPropertyName("exist_next_page")]
            public bool ExistNextPage { get; set; }

            [JsonPropertyName("next_page_id")]
            public string? NextPageId { get; set; }

            [JsonPropertyName("Transactions")]
            public List<PrivatTransactionItem>? Transactions { get; set; }
        }

        /// <summary>
        /// GetTransactionsAsync maps OSND to Description, NAMER to CounterpartyName, OKPO to
        /// CounterpartyTaxId and BO_IKFO to CounterpartyIban.
        /// </summary>
        private class PrivatTransactionItem
        {
            [JsonPropertyName("ID")]
            public string? Id { get; set; }

            [JsonPropertyName("DATE_TIME_DAT_OD_TIM_P")]
            public string? Date { get; set; }

            [JsonPropertyName("TIM_P")]
            public string? Time { get; set; }

            [JsonPropertyName("OSND")]
            public string? Osnd { get; set; }

            [JsonPropertyName("SUM")]
            public decimal Sum { get; set; }

            [JsonPropertyName("SUM_E")]
            public decimal SumE { get; set; }

            [JsonPropertyName("SUM_TYPE")]
            public string? SumType { get; set; }

            [JsonPropertyName("NAMER")]
            public string? Namer { get; set; }

            [JsonPropertyName("OKPO")]
            public string? Okkpo { get; set; }

            [JsonPropertyName("BO_IKFO")]
            public string? OkkpoAccount { get; set; }
        }
    }
}

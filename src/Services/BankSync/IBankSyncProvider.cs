/*
 * Contract for a bank API provider named by ProviderName. It lists the accounts for a token, then
 * fetches one account's transactions between from and to, with optional cancellation.
 */
using ElbeDor.Services.BankSync.Dtos;

namespace ElbeDor.Services.BankSync;

public interface IBankSyncProvider
{
    string ProviderName { get; } // "Monobank" або "PrivatBank"

    Task<List<ExternalAccountDto>> GetAccountsAsync(string apiToken, CancellationToken cancellationToken = default);
    Task<List<ExternalTransactionDto>> GetTransactionsAsync(string apiToken, string accountId, DateTime from, DateTime to, CancellationToken cancellationToken = default);
}

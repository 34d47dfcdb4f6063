using System.ComponentModel.DataAnnotations;

namespace ElbeDor.Services;

/// <summary>
/// Сервіс моніторингу фактичної доступності хмарного API-шлюзу.
/// Виконує асинхронні Health-check запити до шлюзу.
/// </summary>
public class NetworkStatusService : IDisposable
{
    private readonly TenantProvider _tenantProvider;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Starts from the device network state and is refreshed by the health check and connectivity
    /// events.
    /// </summary>
    private bool _canOperateInCloud;

    public bool IsOnline =>
        Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;

    public bool CanOperateInCloud => _canOperateInCloud;

    public event Action<bool>? OnConnectionStatusChanged;

    private readonly CancellationTokenSource _cts = new();

    public NetworkStatusService(TenantProvider tenantProvider, IHttpClientFactory httpClientFactory)
    {
        _tenantProvider = tenantProvider;
        _httpClientFactory = httpClientFactory;

        // The initial value trusts the device state before any gateway check runs.
        _canOperateInCloud = IsOnline;

        Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += HandleConnectivityChanged;
    }

    private void HandleConnectivityChanged(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
    {
        var isDeviceNetworked = e.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
        UpdateStatus(isDeviceNetworked);
    }

    /// <summary>
    /// Виконує асинхронну перевірку доступності хмарного шлюзу.
    /// </summary>
    public async Task<bool> CheckConnectivityAsync(CancellationToken ct = default)
    {
        // Якщо системний стек не бачить мережі — повертаємо результат одразу без зайвих запитів
        var netAccess = Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess;
        bool hasNet = netAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;

        if (!hasNet)
        {
            UpdateStatus(false);
            return false;
        }

        // Перевіряємо ендпоінт /api/sync/health
        if (!string.IsNullOrWhiteSpace(_tenantProvider.ApiBaseUrl))
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Caps the health check at three seconds while still honouring the caller's
                // cancellation.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));

                using var client = _httpClientFactory.CreateClient();
                var url = _tenantProvider.ApiBaseUrl.TrimEnd('/') + "/api/sync/health";

                // Only headers are read, because the status code alone decides the result.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
                if (response.IsSuccessStatusCode)
                {
                    UpdateStatus(true);
                    return true; // Шлюз відповів
                }
            }
            catch
            {
                // Помилки мережі, DNS та таймаути означають, що шлюз недоступний
            }

            // Шлюз не відповів або відповів помилкою — хмара недоступна, хоч мережа пристрою є
            UpdateStatus(false);
            return false;
        }

        // Шлюз не налаштований — покладаємося на стан мережі пристрою
        UpdateStatus(hasNet);
        return hasNet;
    }

    private void UpdateStatus(bool isAvailable)
    {
        // Subscribers are notified only on a real transition, not on every check.
        bool changed = _canOperateInCloud != isAvailable;
        _canOperateInCloud = isAvailable;

        if (changed)
        {
            if (isAvailable)
            {
                // Під час переходу в хмару — очищуємо dead connections
                try { Npgsql.NpgsqlConnection.ClearAllPools(); } catch { }
            }
            OnConnectionStatusChanged?.Invoke(isAvailable);
        }
    }

    public void Dispose()
    {
        Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged -= HandleConnectivityChanged;
        _cts.Cancel();
        _cts.Dispose();
    }
}

/*
 * Coordinates workspace startup and recovery: it loads the company list and background metadata,
 * tracks a WorkspaceState that callers read through State and IsReady, and raises OnStateChanged
 * after each transition. InitializeAsync moves NotInitialized to Initializing and then to Ready or
 * DegradedOffline. ResetAsync returns the state to NotInitialized, after which InitializeAsync has
 * to run again. Network status events drive recovery by refreshing companies or restarting
 * presence when the connection returns. The subscription is made in the constructor and removed
 * only in Dispose.
 */
using ElbeDor.Domain;
using System;
using System.Threading.Tasks;

namespace ElbeDor.Services;

public class WorkspaceOrchestrator : IDisposable
{
    private readonly CompanyService _companyService;
    private readonly CompanyContextService _companyContext;
    private readonly TenantProvider _tenantProvider;
    private readonly PresenceService _presenceService;
    private readonly TaxRateProvider _taxProvider;
    private readonly InflationSyncService _inflationService;
    private readonly BillingService _billing;
    private readonly NetworkStatusService _networkStatus;
    private readonly ToastService _toast;

    public WorkspaceState State { get; private set; } = WorkspaceState.NotInitialized;

    /// <summary>
    /// Degraded offline mode also counts as ready; HasFailedInitialLoad tells the two cases apart.
    /// </summary>
    public bool IsReady => State == WorkspaceState.Ready || State == WorkspaceState.DegradedOffline;

    /// <summary>
    /// Set when the cloud was unreachable at start or company loading threw; on reconnect it
    /// decides whether a full refresh runs.
    /// </summary>
    public bool HasFailedInitialLoad { get; private set; }

    public event Action? OnStateChanged;

    public WorkspaceOrchestrator(
        CompanyService companyService,
        CompanyContextService companyContext,
        TenantProvider tenantProvider,
        PresenceService presenceService,
        TaxRateProvider taxProvider,
        InflationSyncService inflationService,
        BillingService billing,
        NetworkStatusService networkStatus,
        ToastService toast)
    {
        _companyService = companyService;
        _companyContext = companyContext;
        _tenantProvider = tenantProvider;
        _presenceService = presenceService;
        _taxProvider = taxProvider;
        _inflationService = inflationService;
        _billing = billing;
        _networkStatus = networkStatus;
        _toast = toast;

        _networkStatus.OnConnectionStatusChanged += HandleNetworkStatusChanged;
    }

    public async Task InitializeAsync()
    {
        State = WorkspaceState.Initializing;
        NotifyStateChanged();

        // Якщо програма одразу запущена в офлайні (роботи з хмарою немає)
        if (!_networkStatus.CanOperateInCloud)
        {
            // Starting offline skips all loading, so no companies or metadata arrive until a
            // reconnect triggers RefreshWorkspaceAsync.
            HasFailedInitialLoad = true;
            State = WorkspaceState.DegradedOffline;
            NotifyStateChanged();
            return;
        }

        try
        {
            // Companies and metadata load concurrently. Metadata errors are swallowed inside their
            // helper, so only a failure loading companies reaches the catch below and degrades the
            // state.
            await Task.WhenAll(
                LoadCompaniesAsync(),
                InitializeBackgroundMetadataAsync());

            if (_tenantProvider.IsCloudActive)
            {
                // Presence is started without awaiting and only for a cloud tenant, so its outcome
                // does not affect the state set here.
                _ = _presenceService.StartConnectionAsync();
            }

            HasFailedInitialLoad = false;
            State = WorkspaceState.Ready;
        }
        catch (Exception)
        {
            HasFailedInitialLoad = true;
            State = WorkspaceState.DegradedOffline;
        }
        finally
        {
            // Subscribers are notified once more whatever the outcome.
            NotifyStateChanged();
        }
    }

    public async Task ResetAsync()
    {
        // Зупиняємо сигнали обліку присутності
        await _presenceService.StopConnectionAsync();

        // Скидаємо контекст підприємств і параметри білінгу для чистого старту
        _companyContext.Reset();
        _billing.Reset();

        // Скидаємо прапори статусу ініціалізації для повторної перевірки та підняття системи (напр. після login-у)
        HasFailedInitialLoad = false;
        State = WorkspaceState.NotInitialized;
        NotifyStateChanged();
    }

    public async Task RefreshWorkspaceAsync()
    {
        // When offline, the refresh does nothing and raises no notification.
        if (!_networkStatus.CanOperateInCloud)
        {
            return;
        }

        try
        {
            await LoadCompaniesAsync();

            HasFailedInitialLoad = false;
            // A successful refresh sets Ready even from DegradedOffline and clears the failure
            // flag; a throw leaves the flag untouched as well.
            State = WorkspaceState.Ready;

            if (_tenantProvider.IsCloudActive)
            {
                _ = _presenceService.StartConnectionAsync();
            }
        }
        catch (Exception)
        {
            // Стан залишається попереднім
        }
        finally
        {
            NotifyStateChanged();
        }
    }

    private async Task LoadCompaniesAsync()
    {
        var companies = await _companyService.GetCompaniesAsync();
        // A context that already holds companies gets its list refreshed; otherwise it is
        // initialized from scratch, so the first load and later reloads take different paths.
        if (_companyContext.HasCompanies)
        {
            _companyContext.RefreshList(companies);
        }
        else
        {
            _companyContext.Initialize(companies);
        }
    }

    private async Task InitializeBackgroundMetadataAsync()
    {
        try
        {
            // These run in sequence, so a failure in the tax rates also skips inflation and
            // billing.
            await _taxProvider.InitializeAsync();
            await _inflationService.InitializeAsync();
            await _billing.RefreshAsync();
        }
        catch (Exception)
        {
            // Non-critical: background metadata failure does not prevent app from working
        }
    }

    private void HandleNetworkStatusChanged(bool isOnline)
    {
        if (isOnline)
        {
            _toast.ShowSuccess("З'єднання з сервером відновлено", "Мережа");
            // Reconnecting reloads companies only after a failed start or with an empty company
            // list; otherwise only presence is restarted for a cloud tenant. Going offline only
            // shows a warning and leaves State as it was.
            if (HasFailedInitialLoad || !_companyContext.HasCompanies)
            {
                _ = RefreshWorkspaceAsync();
            }
            else if (_tenantProvider.IsCloudActive)
            {
                _ = _presenceService.StartConnectionAsync();
            }
        }
        else
        {
            _toast.ShowWarning("Втрачено зв'язок з хмарою. Робота переведена в автономний режим", "Офлайн");
        }
        NotifyStateChanged();
    }

    private void NotifyStateChanged()
    {
        OnStateChanged?.Invoke();
    }

    public void Dispose()
    {
        // Unsubscribing stops the network service from holding this instance and calling into it
        // after disposal.
        _networkStatus.OnConnectionStatusChanged -= HandleNetworkStatusChanged;
    }
}

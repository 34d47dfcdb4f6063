using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElbeDor.Domain.Enums;

namespace ElbeDor.Services;

/// <summary>
/// Manages subscription state, plans, and payment flow.
/// </summary>
public class BillingService
{
    private readonly ElbeDorApiClient _apiClient;
    private readonly TenantProvider _tenantProvider;
    private readonly ToastService _toast;

    /// <summary>
    /// Currently cached subscription status.
    /// </summary>
    public SubscriptionStatusDto CurrentStatus { get; private set; }

    /// <summary>
    /// List of available subscription plans from cloud.
    /// </summary>
    public List<SubscriptionPlanDto> AvailablePlans { get; private set; } = new();

    /// <summary>
    /// Status indicating whether we are fetching information from the server.
    /// </summary>
    public bool IsLoading { get; private set; }

    /// <summary>
    /// Triggered when data changes to refresh the UI.
    /// </summary>
    public event Action OnSubscriptionChanged;

    public BillingService(ElbeDorApiClient apiClient, TenantProvider tenantProvider, ToastService toast)
    {
        _apiClient = apiClient;
        _tenantProvider = tenantProvider;
        _toast = toast;
    }

    /// <summary>
    /// Indicates that the current tenant is in read-only mode due to expired subscription.
    /// </summary>
    public bool IsReadOnly => CurrentStatus?.IsReadOnly ?? false;

    /// <summary>
    /// Checks whether the user is allowed to add one more main (client) company.
    /// </summary>
    public bool CanAddCompany(int existingCompaniesCount)
    {
        // With no status loaded yet, adding is allowed; IsLimitExceeded likewise reports false,
        // while GetMaxAllowedCompanies reports 1.
        if (CurrentStatus == null) return true;
        if (CurrentStatus.IsLifetime) return true;

        // Strict comparison: with MaxCompanies 3, counts 0 to 2 may add and 3 may not.
        return existingCompaniesCount < CurrentStatus.MaxCompanies;
    }

    /// <summary>
    /// Refreshes subscription status and plans from the cloud.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Without a cloud tenant nothing is fetched and the cached status and plans stay as they
        // are.
        if (!_tenantProvider.HasCloudTenant) return;

        IsLoading = true;
        try
        {
            // Both requests start before either is awaited, so they run concurrently.
            var plansTask = _apiClient.GetSubscriptionPlansAsync();
            var statusTask = _apiClient.GetSubscriptionStatusAsync();

            await Task.WhenAll(plansTask, statusTask);

            // Both tasks have already completed here, so these awaits only unwrap results.
            AvailablePlans = await plansTask;
            CurrentStatus = await statusTask;

            // Only raised on success; any failure is swallowed below, leaving the previous status
            // and plans in place.
            OnSubscriptionChanged?.Invoke();
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Initiates payment via API (creates an invoice).
    /// </summary>
    public async Task<CreateInvoiceResponseDto> InitiatePaymentAsync(string planId, SubscriptionPeriodType periodType)
    {
        try
        {
            // The API takes the period as its underlying integer value, so enum numbering must
            // match the server.
            var periodTypeInt = (int)periodType;
            return await _apiClient.CreateSubscriptionInvoiceAsync(planId, periodTypeInt);
        }
        catch (Exception ex)
        {
            _toast.ShowError("Помилка створення інвойсу: " + ex.Message, "Помилка");
            // Callers get null instead of an exception and must check for it.
            return null;
        }
    }

    /// <summary>
    /// Simulates a test payment success for dev/test purposes.
    /// </summary>
    public async Task<bool> SimulatePaymentAsync(string invoiceId)
    {
        try
        {
            await _apiClient.SimulatePaymentAsync(invoiceId);
            _toast.ShowSuccess("Тестовий платіж успішно підтверджено!", "Успішно");
            // Reloads status so IsReadOnly and limits reflect the confirmed payment; RefreshAsync
            // swallows its own errors, so true is returned even if it fails.
            await RefreshAsync();
            return true;
        }
        catch (Exception ex)
        {
            _toast.ShowError("Помилка емуляції: " + ex.Message, "Помилка");
            return false;
        }
    }

    /// <summary>
    /// Checks if the user has too many active companies for their current tier (e.g. after expiry).
    /// </summary>
    public bool IsLimitExceeded(int activeCompaniesCount)
    {
        // Strictly greater, so a count equal to MaxCompanies is at the limit but not over it,
        // unlike CanAddCompany which blocks at equality.
        if (CurrentStatus == null || CurrentStatus.IsLifetime) return false;
        return activeCompaniesCount > CurrentStatus.MaxCompanies;
    }

    /// <summary>
    /// Gets the count of allowed companies.
    /// </summary>
    public int GetMaxAllowedCompanies() => CurrentStatus?.MaxCompanies ?? 1;

    /// <summary>
    /// Resets all internal subscription states (to be called on logout).
    /// </summary>
    public void Reset()
    {
        CurrentStatus = null;
        // Clears the existing list in place, so any holder of the old reference also sees it
        // empty.
        AvailablePlans.Clear();
        IsLoading = false;
        OnSubscriptionChanged?.Invoke();
    }
}

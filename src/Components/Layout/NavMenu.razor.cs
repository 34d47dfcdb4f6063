/*
 * Sidebar component that shows the current company, lets the user filter and switch companies,
 * opens settings and a Telegram support chat, and confirms logout. It subscribes to tenant-mode
 * and company-change events in OnInitialized and unsubscribes in Dispose. Both handlers re-render
 * through InvokeAsync, so the render runs on the component's dispatcher whatever thread raises the
 * event. The toggle, close and filter methods share the dropdown-open flag and the search query.
 */
using ElbeDor.Components.Common;
using ElbeDor.Domain.Enums;
using ElbeDor.Helpers;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;

namespace ElbeDor.Components.Layout;

public partial class NavMenu : ComponentBase, IDisposable
{
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    [Inject] private TenantProvider TenantProv { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
    [Inject] private UpdateService UpdateService { get; set; } = null!;

    [Parameter] public bool IsCollapsed { get; set; }
    [Parameter] public bool IsDarkMode { get; set; }
    [Parameter] public EventCallback OnToggleSidebar { get; set; }
    [Parameter] public EventCallback OnToggleDarkMode { get; set; }
    [Parameter] public EventCallback OnLogout { get; set; }

    private bool showLogoutModal = false;
    private bool isCompanyDropdownOpen = false;
    private string companySearchQuery = "";

    protected override void OnInitialized()
    {
        TenantProv.OnModeChanged += HandleStateChanged;
        CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
    }

    private void HandleStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Returns the placeholder when no company is chosen or its name is blank. For a Fop company,
    /// the label is shortened from DisplayTitle to the first word plus initials, so "Aaa Bbb Ccc"
    /// becomes "ФОП Aaa B. C.". Other types get their short prefix and the name in guillemets.
    /// </summary>
    private string FormatCompanyName(Domain.Company? comp)
    {
        if (comp == null || string.IsNullOrWhiteSpace(comp.Name)) return "Не обрано";
        if (comp.CompanyType == CompanyType.Fop)
        {
            var parts = comp.DisplayTitle.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3) return $"ФОП {parts[0]} {parts[1][0]}. {parts[2][0]}.";
            if (parts.Length == 2) return $"ФОП {parts[0]} {parts[1][0]}.";
            return $"ФОП {comp.DisplayTitle}";
        }
        return $"{comp.CompanyType.ToShortPrefix()} «{comp.Name}»";
    }

    /// <summary>
    /// Matches Name and DisplayTitle as case-insensitive substrings. TaxId is matched against the
    /// trimmed, lowercased query without lowercasing TaxId itself. An empty or whitespace query
    /// returns the full list.
    /// </summary>
    private IEnumerable<Domain.Company> GetFilteredCompanies()
    {
        var allCompanies = CompanyContext.AvailableCompanies;
        if (string.IsNullOrWhiteSpace(companySearchQuery)) return allCompanies;
        var query = companySearchQuery.Trim().ToLowerInvariant();
        return allCompanies.Where(c =>
            (c.Name != null && c.Name.ToLowerInvariant().Contains(query)) ||
            (c.DisplayTitle != null && c.DisplayTitle.ToLowerInvariant().Contains(query)) ||
            (!string.IsNullOrEmpty(c.TaxId) && c.TaxId.Contains(query))
        );
    }

    /// <summary>
    /// Opening clears any earlier query so the list starts unfiltered.
    /// </summary>
    private void ToggleCompanyDropdown()
    {
        isCompanyDropdownOpen = !isCompanyDropdownOpen;
        if (isCompanyDropdownOpen) companySearchQuery = "";
    }

    private void CloseCompanyDropdown()
    {
        isCompanyDropdownOpen = false;
        companySearchQuery = "";
    }

    private void SelectCompany(int companyId)
    {
        CompanyContext.SetCompany(companyId);
        CloseCompanyDropdown();
    }

    private void GoToSettings()
    {
        NavManager.NavigateTo("/settings");
    }

    private async Task OpenTelegramSupport()
    {
        try
        {
            var botUsername = "RenroRo_Support_bot";
            // The payload uses underscores as separators, so version 1.2.3 becomes 1_2_3. The "N"
            // format writes the id as 32 hex digits without hyphens, giving u_<hex>_v_1_2_3, or
            // u_guest_v_1_2_3 with no id.
            var safeVersion = UpdateService.CurrentVersion.Replace(".", "_");
            var idStr = TenantProv.UserExternalId.HasValue ? TenantProv.UserExternalId.Value.ToString("N") : "guest";
            var referralPayload = $"u_{idStr}_v_{safeVersion}";
            var url = $"https://t.me/{botUsername}?start={referralPayload}";
            await Launcher.Default.OpenAsync(new Uri(url));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The modal is hidden and the user logged out before notifying anyone. A parent that supplies
    /// OnLogout handles what follows; otherwise the component goes to the root route.
    /// </summary>
    private async Task ConfirmLogout()
    {
        showLogoutModal = false;
        Auth.Logout();
        if (OnLogout.HasDelegate) await OnLogout.InvokeAsync();
        else NavManager.NavigateTo("/");
    }

    /// <summary>
    /// Removing both handlers stops the services from holding this disposed component and
    /// re-rendering it.
    /// </summary>
    public void Dispose()
    {
        TenantProv.OnModeChanged -= HandleStateChanged;
        CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged; // ОБОВ'ЯЗКОВО!
    }

    private void HandleGlobalCompanyChanged()
    {
        InvokeAsync(StateHasChanged);
    }
}

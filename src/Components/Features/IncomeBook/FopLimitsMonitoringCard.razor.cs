/*
 * Loads up to six FOP income-limit summaries for the Year parameter and shows them in a dashboard
 * card. It loads once on init and again each time the company context raises its change event.
 * Selecting an entry makes that company current and opens the income book. The event subscription
 * made on init is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using ElbeDor.Services;

namespace ElbeDor.Components.Features.IncomeBook;

public partial class FopLimitsMonitoringCard : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private CompanyContextService CompanyContext { get; set; } = null!;
    [Inject] private TaxService TaxService { get; set; } = null!;
    [Inject] private IncomeBookService IncomeService { get; set; } = null!;

    [Parameter]
    public int Year { get; set; } = DateTime.Today.Year;

    private List<FopLimitDashboardDto> fopLimits = new();
    private bool isLoading = true;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first load lets a company switch made during that load trigger
        // another reload.
        CompanyContext.OnCompanyChanged += HandleCompanyChanged;
        await LoadDataAsync();
    }

    private void HandleCompanyChanged()
    {
        // The event can fire outside the renderer's context, so the reload and re-render are
        // marshalled through InvokeAsync.
        InvokeAsync(async () =>
        {
            await LoadDataAsync();
            StateHasChanged();
        });
    }

    public async Task LoadDataAsync()
    {
        isLoading = true;
        try
        {
            // Рахуємо ліміти доходу ФОП
            var allLimits = await IncomeService.GetFopDashboardSummariesAsync(Year, TaxService);
            // Показуємо до 6 ФОП на дашборді
            fopLimits = allLimits.Take(6).ToList();
        }
        catch
        {
            // Any failure shows an empty card instead of throwing from the render path.
            fopLimits = new List<FopLimitDashboardDto>();
        }
        finally
        {
            isLoading = false;
            // This runs after success or failure, so the loading state always clears.
            StateHasChanged();
        }
    }

    private void SelectCompanyAndOpenBook(int companyId)
    {
        // The company is set before navigating so the income book opens for the chosen company.
        CompanyContext.SetCompany(companyId);
        Navigation.NavigateTo("/income-book", forceLoad: false, replace: false);
    }

    public void Dispose()
    {
        // Without this, later company changes would keep calling into a disposed component.
        CompanyContext.OnCompanyChanged -= HandleCompanyChanged;
    }
}

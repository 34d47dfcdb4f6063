/*
 * Payroll page code-behind that keeps the selected sub-tab and month/year, and snaps back to the
 * dashboard tab whenever the shared company context reports a change; the handler is subscribed on
 * init and removed in Dispose.
 */
using ElbeDor.Domain;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Pages
{
    public partial class PayrollPage : ComponentBase, IDisposable
    {
        [Inject]
        private CompanyContextService CompanyContext { get; set; } = default!;

        private PayrollTab activeSubTab = PayrollTab.Dashboard;
        private int currentMonth = DateTime.Today.Month;
        private int currentYear = DateTime.Today.Year;

        protected override void OnInitialized()
        {
            CompanyContext.OnCompanyChanged += HandleGlobalCompanyChanged;
        }

        private void HandleGlobalCompanyChanged()
        {
            activeSubTab = PayrollTab.Dashboard;
            // The event may be raised outside the renderer's context, so the re-render goes
            // through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        private void GoToDashboard()
        {
            activeSubTab = PayrollTab.Dashboard;
        }

        public void Dispose()
        {
            // The event's delegate references this component, so unsubscribing stops it from being
            // called after disposal.
            CompanyContext.OnCompanyChanged -= HandleGlobalCompanyChanged;
        }
    }
}

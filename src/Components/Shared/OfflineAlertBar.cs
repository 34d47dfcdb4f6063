using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Services;

namespace ElbeDor.Components.Shared;

/// <summary>
/// Bar at the top of the work area, shown while the cloud data host cannot be reached. The
/// retry button runs the same connectivity check as the error screen; a change of state hides
/// the bar.
/// </summary>
public class OfflineAlertBar : ComponentBase, IDisposable
{
    [Inject] private NetworkStatusService NetworkStatus { get; set; } = default!;

    private bool isChecking;

    protected override void OnInitialized() => NetworkStatus.OnConnectionStatusChanged += HandleStatusChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (NetworkStatus.CanOperateInCloud) return;

        // The subscription-alert-bar classes come from MainLayout's style block.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "subscription-alert-bar danger");
        builder.AddMarkupContent(2, "<div class=\"d-flex align-items-center gap-2\"><i class=\"bi bi-wifi-off\"></i> <span>Немає зв'язку з хмарною базою даних. Перевірте підключення до мережі.</span></div>");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "btn-sub-action");
        builder.AddAttribute(6, "disabled", isChecking);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryAsync));
        builder.AddContent(8, isChecking ? "Перевірка зв'язку..." : "Спробувати знову ↻");
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task RetryAsync()
    {
        isChecking = true;
        try
        {
            await NetworkStatus.CheckConnectivityAsync();
        }
        finally
        {
            isChecking = false;
        }
    }

    private void HandleStatusChanged(bool isAvailable) => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => NetworkStatus.OnConnectionStatusChanged -= HandleStatusChanged;
}

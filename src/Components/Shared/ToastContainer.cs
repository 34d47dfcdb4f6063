/*
 * Keeps a local list of toasts fed by ToastService.OnShow and renders them in arrival order inside
 * one toast-stack element. Show adds each toast on the renderer's dispatcher and starts its
 * five-second timer. The timer and the close button both remove the same object from the list, and
 * whichever comes second finds nothing to remove. The subscription made in OnInitialized is
 * dropped in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElbeDor.Services;

namespace ElbeDor.Components.Shared;

/// <summary>
/// Shows the messages raised through ToastService as a stack in the bottom-right corner, above
/// the modals. Each toast closes itself after five seconds or on its × button.
/// </summary>
public class ToastContainer : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = default!;

    /// <summary>
    /// Holds the toasts on screen, oldest first. It is changed only inside InvokeAsync or in a
    /// click handler, both of which run on the dispatcher.
    /// </summary>
    private readonly List<ToastMessage> toasts = new();

    protected override void OnInitialized() => ToastService.OnShow += Show;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-stack");
        foreach (var toast in toasts)
        {
            // Any level not listed here gets the info colour and icon.
            var (color, icon) = toast.Level switch
            {
                ToastLevel.Success => ("var(--success, #81c995)", "bi-check-circle-fill"),
                ToastLevel.Error => ("var(--danger, #f28b82)", "bi-x-octagon-fill"),
                ToastLevel.Warning => ("var(--warning, #fbbc04)", "bi-exclamation-triangle-fill"),
                _ => ("var(--info, #78d9ec)", "bi-info-circle-fill")
            };
            builder.OpenElement(2, "div");
            // Keying each toast by Id lets Blazor drop just the closed toast's element, so the
            // others are not re-rendered into its place when one in the middle goes.
            builder.SetKey(toast.Id);
            builder.AddAttribute(3, "class", "app-toast");
            builder.AddAttribute(4, "style", "border-left-color: " + color + ";");
            builder.OpenElement(5, "i");
            builder.AddAttribute(6, "class", "bi " + icon + " fs-5");
            builder.AddAttribute(7, "style", "color: " + color + ";");
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex-grow-1 min-w-0");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "fw-semibold small text-main");
            builder.AddContent(12, toast.Title);
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "small text-secondary");
            builder.AddContent(15, toast.Message);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "app-modal-close");
            builder.AddAttribute(19, "title", "Закрити");
            // Removing the toast inside the event callback is enough, because the component
            // re-renders after the handler.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => toasts.Remove(toast)));
            builder.AddMarkupContent(21, "<i class=\"bi bi-x-lg\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    // ToastService may raise OnShow from any thread, so the list is changed on the renderer's
    // dispatcher only.
    private void Show(ToastMessage toast)
    {
        _ = InvokeAsync(() =>
        {
            toasts.Add(toast);
            StateHasChanged();
        });
        // The timer is started but not awaited, so Show returns to ToastService at once.
        _ = DismissLaterAsync(toast);
    }

    private async Task DismissLaterAsync(ToastMessage toast)
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        await InvokeAsync(() =>
        {
            // Remove returns false when the × button already closed the toast, and in that case no
            // render is requested.
            if (toasts.Remove(toast)) StateHasChanged();
        });
    }

    public void Dispose() => ToastService.OnShow -= Show;
}

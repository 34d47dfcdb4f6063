/*
 * Shows an update prompt for a Velopack UpdateInfo, with the current and target versions, the
 * release notes, download progress and any error, inside an AppModal. BuildRenderTree passes the
 * body and footer fragments to AppModal, and those fragments read the component's fields on every
 * render. StartUpdateAsync sets isDownloading, which hides the footer buttons, shows the progress
 * panel and makes Close do nothing. Progress values reported by UpdateService are stored and
 * trigger re-renders. A failure clears isDownloading and shows the error, which brings back the
 * buttons and the ability to close.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading.Tasks;
using ElbeDor.Services;

namespace ElbeDor.Components.Common;

public class UpdateModal : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public Velopack.UpdateInfo? UpdateInfo { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private UpdateService UpdateService { get; set; } = default!;

    /// <summary>
    /// True from the start of StartUpdateAsync until it fails; while true, the footer is empty and
    /// Close ignores requests.
    /// </summary>
    private bool isDownloading;
    /// <summary>
    /// Percentage from the UpdateService callback, used both as text and as the bar width; for
    /// example, 42 renders "42%" and "width: 42%;".
    /// </summary>
    private int progress;
    /// <summary>
    /// Set when an update fails, and cleared when an update is started again or the modal closes.
    /// </summary>
    private string? errorMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppModal>(0);
        // Without an UpdateInfo the modal stays closed even when the parent sets IsOpen.
        builder.AddComponentParameter(1, "IsOpen", IsOpen && UpdateInfo is not null);
        builder.AddComponentParameter(2, "Title", "Доступне оновлення NextОблік");
        builder.AddComponentParameter(3, "Icon", "bi-cloud-arrow-down-fill");
        builder.AddComponentParameter(4, "IconColorClass", "text-primary");
        builder.AddComponentParameter(5, "MaxWidth", "550px");
        // Backdrop clicks do not close the modal, so closing always goes through Close, which
        // keeps the download lock.
        builder.AddComponentParameter(6, "CloseOnBackdrop", false);
        // The modal's own close control is also routed through Close, so it is ignored during a
        // download.
        builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderBody);
        // Sequence numbers continue across both fragments, and each number stays fixed to its line
        // so the renderer's diff matches the same frames between renders.
        builder.AddAttribute(61, "FooterContent", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "d-flex flex-column gap-3");

        // Current version -> new version
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex justify-content-between align-items-center p-2.5 px-3 rounded-3 border");
        builder.AddAttribute(13, "style", "background-color: var(--control-bg); border-color: var(--card-border) !important;");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "text-secondary small fw-medium");
        builder.AddMarkupContent(16, "\n    Поточна: ");
        builder.OpenElement(17, "strong");
        builder.AddAttribute(18, "class", "font-monospace text-main");
        // The "v" and the version are separate text nodes, so a CurrentVersion of 1.2.0 reads
        // "v1.2.0".
        builder.AddContent(19, "v");
        builder.AddContent(20, UpdateService.CurrentVersion);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n\n<i class=\"bi bi-arrow-right text-muted opacity-50\"></i>\n\n");

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "badge-custom-pill badge-pill-success");
        builder.AddAttribute(24, "style", "font-size: 0.8rem; padding: 4px 10px !important;");
        builder.AddMarkupContent(25, "<i class=\"bi bi-stars me-1\"></i>Нова: ");
        builder.OpenElement(26, "strong");
        builder.AddAttribute(27, "class", "font-monospace");
        builder.AddContent(28, "v");
        // If TargetFullRelease is null, null content renders nothing and only "v" is shown.
        builder.AddContent(29, UpdateInfo?.TargetFullRelease?.Version);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Release notes
        var notes = UpdateInfo?.TargetFullRelease?.NotesMarkdown;
        // Notes that are null, empty or whitespace-only skip the whole section. Other notes are
        // trimmed and added as text rather than markup, so the Markdown shows as raw text, with
        // line breaks kept by white-space: pre-line.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            builder.OpenElement(30, "div");
            builder.AddMarkupContent(31, "<label class=\"form-label fw-semibold text-main mb-2\">Що нового в цій версії:</label>\n");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "p-3 rounded-3");
            builder.AddAttribute(34, "style", "background-color: var(--app-bg, #121212); border: 1px solid var(--card-border); color: var(--text-secondary); max-height: 220px; overflow-y: auto; white-space: pre-line; line-height: 1.6; font-size: 0.88rem;");
            builder.AddContent(35, notes.Trim());
            builder.CloseElement();
            builder.CloseElement();
        }

        // Download progress
        if (isDownloading)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "p-3 rounded-3 border mt-1");
            builder.AddAttribute(38, "style", "background-color: var(--primary-subtle); border-color: rgba(66, 133, 244, 0.3) !important;");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "d-flex justify-content-between small fw-bold mb-2");
            builder.AddMarkupContent(41, "<span style=\"color: var(--primary-accent, #4285f4);\">Завантаження та встановлення...</span>\n");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "font-monospace");
            builder.AddAttribute(44, "style", "color: var(--primary-accent, #4285f4);");
            builder.AddContent(45, progress);
            builder.AddContent(46, "%");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(47, "\n");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "progress rounded-pill overflow-hidden");
            builder.AddAttribute(50, "style", "height: 8px; background-color: var(--control-bg);");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "progress-bar progress-bar-striped progress-bar-animated bg-primary");
            builder.AddAttribute(53, "role", "progressbar");
            // The same progress value drives the bar width, so 0 gives an empty bar and 100 gives
            // a full one.
            builder.AddAttribute(54, "style", $"width: {progress}%;");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Error
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "p-2.5 px-3 rounded-3 d-flex align-items-center gap-2 mt-1");
            builder.AddAttribute(57, "style", "background-color: var(--danger-subtle); border: 1px solid rgba(234, 67, 53, 0.3); color: var(--danger); font-size: 0.84rem;");
            builder.AddMarkupContent(58, "<i class=\"bi bi-exclamation-octagon-fill flex-shrink-0\"></i>\n");
            builder.OpenElement(59, "span");
            builder.AddContent(60, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "d-flex justify-content-end gap-2 w-100");

        // During a download the footer renders an empty container, so there is no button to
        // postpone or start again.
        if (!isDownloading)
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "btn btn-secondary px-3");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(68, "\n    Нагадати пізніше\n");
            builder.CloseElement();

            builder.AddMarkupContent(69, "\n");

            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "btn btn-primary px-3.5 d-inline-flex align-items-center gap-2 fw-semibold");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartUpdateAsync));
            builder.AddMarkupContent(74, "<i class=\"bi bi-arrow-repeat\"></i>\n");
            builder.AddMarkupContent(75, "<span>Оновити зараз</span>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task StartUpdateAsync()
    {
        // Without update data there is nothing to download, and the state is left untouched.
        if (UpdateInfo is null) return;

        // All state is reset before the first await, so the render that follows the click shows
        // the panel at 0% with no stale error.
        isDownloading = true;
        errorMessage = null;
        progress = 0;

        try
        {
            // Each reported percentage is stored, then a re-render is queued through InvokeAsync
            // so the bar advances while this await is still pending.
            await UpdateService.DownloadAndApplyAsync(UpdateInfo, p =>
            {
                progress = p;
                InvokeAsync(StateHasChanged);
            });
        }
        catch (Exception ex)
        {
            // Clearing the flag restores the footer buttons and lets Close work, so the user can
            // retry or dismiss; the message is a fixed prefix followed by the exception message.
            isDownloading = false;
            errorMessage = $"Помилка оновлення: {ex.Message}";
        }
    }

    private async Task Close()
    {
        // Closing is refused while a download runs. Otherwise the error is cleared so that
        // reopening starts clean, and the parent, which owns IsOpen, is notified.
        if (!isDownloading)
        {
            errorMessage = null;
            await OnClose.InvokeAsync();
        }
    }
}

/*
 * Renders a settings tab that lets the user check for a new application release through
 * UpdateService, then download and apply it, showing progress, errors and release notes.
 * BuildRenderTree builds the markup by hand with RenderTreeBuilder and picks one status view for
 * the central card from the private fields. The two click handlers are the only code that changes
 * those fields. A check clears the previous result and fills updateInfo, and applying needs that
 * result while streaming percentages into downloadProgress. ComponentBase re-renders when a
 * handler first yields and again when it finishes, while progress reports are pushed to the
 * renderer through InvokeAsync.
 */
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElbeDor.Components.Features.Settings;

public class AppUpdatesTab : ComponentBase
{
    /// <summary>
    /// Assigned by dependency injection before the first render; null! only silences the nullable
    /// warning until then.
    /// </summary>
    [Inject] private UpdateService UpdateService { get; set; } = null!;

    /// <summary>
    /// True only while CheckUpdatesAsync awaits the service. It outranks every other state in
    /// BuildRenderTree, so the spinner replaces the card content.
    /// </summary>
    private bool isChecking;
    /// <summary>
    /// Set only after a check completes without throwing and never cleared, so a later failed check
    /// does not hide an earlier up-to-date result.
    /// </summary>
    private bool hasChecked;
    /// <summary>
    /// Stays true after DownloadAndApplyAsync returns normally; only a failure resets it, which
    /// returns the card to the update-available view.
    /// </summary>
    private bool isDownloading;
    /// <summary>
    /// Percentage written by the progress callback; it is shown as text and used directly as the
    /// CSS bar width.
    /// </summary>
    private int downloadProgress;
    /// <summary>
    /// Result of the last check, where null means no update found or no check yet. It is cleared at
    /// the start of each check so a stale release is not shown while a new check runs.
    /// </summary>
    private Velopack.UpdateInfo? updateInfo;
    /// <summary>
    /// Error text shown under the card in any state; each handler clears it before starting.
    /// </summary>
    private string? statusMessage;

    /// <summary>
    /// Sequence numbers passed to the builder are literal constants, unique to each call site and
    /// rising through the file, which Blazor's diffing uses to match frames between renders. Each
    /// helper keeps its own range, so a new element needs fresh numbers rather than reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column gap-3 w-100 mx-auto");
        builder.AddAttribute(2, "style", "max-width: 840px; min-height: 0;");

        RenderHeader(builder);
        // Whitespace-only markup kept between the header and the card; it adds no visible content.
        builder.AddMarkupContent(17, "\r\n\r\n    \r\n    ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card p-4 border rounded-3 text-center shadow-sm");
        builder.AddAttribute(20, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
        // Branches are tested in priority order. During a download updateInfo is also non-null, so
        // isDownloading must be tested before it. After a check that found nothing, updateInfo is
        // null and hasChecked true, giving the up-to-date view.
        if (isChecking)
        {
            RenderChecking(builder);
        }
        else if (isDownloading)
        {
            RenderDownloading(builder);
        }
        else if (updateInfo != null)
        {
            RenderUpdateAvailable(builder);
        }
        else if (hasChecked)
        {
            RenderUpToDate(builder);
        }
        else
        {
            RenderNotChecked(builder);
        }
        builder.CloseElement();

        // Rendered outside the card so an error appears beside whichever status view is active,
        // e.g. a failed download shows the update button again plus the message.
        if (!string.IsNullOrEmpty(statusMessage))
        {
            RenderError(builder);
        }

        // Blank or whitespace-only notes on the target release skip the notes panel entirely.
        if (updateInfo != null && !string.IsNullOrWhiteSpace(updateInfo.TargetFullRelease.NotesMarkdown))
        {
            RenderReleaseNotes(builder);
        }

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-top-bar pb-2 border-bottom flex-shrink-0");
        builder.AddAttribute(5, "style", "border-color: var(--card-border) !important;");
        builder.AddMarkupContent(6, "<div class=\"page-title-group\"><div class=\"page-icon-box\" style=\"background-color: var(--primary-subtle); color: var(--primary-accent, #4285f4);\"><i class=\"bi bi-cloud-arrow-down-fill fs-4 text-info\"></i></div>\r\n            <div><h5 class=\"page-title fs-6 mb-0 text-main\">Оновлення системи</h5>\r\n                <p class=\"page-subtitle mb-0\" style=\"color: var(--text-secondary);\">Контроль версій, перевірка релізів та автоматичне встановлення</p></div></div>\r\n        ");

        builder.OpenElement(7, "div");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "badge-custom-pill font-monospace");
        builder.AddAttribute(10, "style", "font-size: 0.85rem; padding: 6px 12px; background-color: var(--control-bg); border-color: var(--card-border);");
        builder.AddMarkupContent(11, "\r\n                Поточна версія: ");
        builder.OpenElement(12, "strong");
        builder.AddAttribute(13, "class", "ms-1");
        builder.AddAttribute(14, "style", "color: var(--primary-accent, var(--primary));");
        builder.AddContent(15, "v");
        // Shown as "v" followed by the service's version text, e.g. 1.4.0 becomes v1.4.0;
        // AddContent encodes it as text.
        builder.AddContent(16, UpdateService.CurrentVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads no component state; the whole block is one fixed markup string.
    /// </summary>
    private static void RenderChecking(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(21, "<div class=\"py-3\"><div class=\"spinner-border mb-3 text-primary\" style=\"width: 2.8rem; height: 2.8rem;\" role=\"status\"></div>\r\n                <h5 class=\"fw-semibold mb-1\" style=\"color: var(--text-main); font-size: 1.1rem;\">Перевірка нових версій...</h5>\r\n                <p class=\"mb-0 small\" style=\"color: var(--text-secondary);\">Зв'язуємося з сервером релізів та перевіряємо наявність оновлень</p></div>");
    }

    private void RenderDownloading(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "py-2 w-100 mx-auto");
        builder.AddAttribute(24, "style", "max-width: 520px;");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.AddMarkupContent(27, "<span class=\"fw-semibold small d-flex align-items-center gap-2 text-main\"><i class=\"bi bi-download text-primary\"></i>\r\n                        Завантаження та встановлення оновлення...\r\n                    </span>\r\n                    ");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "font-monospace fw-bold text-primary");
        builder.AddContent(30, downloadProgress);
        builder.AddContent(31, "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(32, "\r\n                ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "progress rounded-pill overflow-hidden");
        builder.AddAttribute(35, "style", "height: 10px; background-color: var(--control-bg);");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "progress-bar progress-bar-striped progress-bar-animated bg-primary");
        builder.AddAttribute(38, "role", "progressbar");
        // The integer is concatenated into the style, e.g. 42 produces width: 42%;.
        builder.AddAttribute(39, "style", "width: " + downloadProgress.ToString() + "%;");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(40, "\r\n                ");
        builder.AddMarkupContent(41, "<p class=\"small mt-2 mb-0\" style=\"color: var(--text-secondary); font-size: 0.78rem;\">\r\n                    Після завершення програма автоматично перезапуститься з новою версією.\r\n                </p>");

        builder.CloseElement();
    }

    private void RenderUpdateAvailable(RenderTreeBuilder builder)
    {
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "py-2");
        builder.AddMarkupContent(44, "<i class=\"bi bi-check-circle-fill fs-1 d-block mb-3\" style=\"color: var(--success, #81c995);\"></i>\r\n                ");

        builder.OpenElement(45, "h5");
        builder.AddAttribute(46, "class", "fw-semibold mb-2");
        builder.AddAttribute(47, "style", "color: var(--text-main); font-size: 1.15rem;");
        builder.AddMarkupContent(48, "\r\n                    Доступна нова версія: ");
        builder.OpenElement(49, "span");
        builder.AddAttribute(50, "class", "font-monospace text-primary");
        builder.AddContent(51, "v");
        // The null-forgiving operator relies on BuildRenderTree calling this only when updateInfo
        // is non-null.
        builder.AddContent(52, updateInfo!.TargetFullRelease.Version);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(53, "\r\n                ");
        builder.AddMarkupContent(54, "<p class=\"mb-4 small\" style=\"color: var(--text-secondary);\">Рекомендується встановити оновлення для стабільної роботи та нових можливостей.</p>\r\n                ");

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-4 py-2 shadow-sm");
        // The callback is created with this component as receiver, so Blazor re-renders it around
        // the async handler.
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyUpdateAsync));
        builder.AddMarkupContent(59, "<i class=\"bi bi-arrow-repeat fs-6\"></i>\r\n                    ");
        builder.AddMarkupContent(60, "<span>Оновити та перезапустити</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderUpToDate(RenderTreeBuilder builder)
    {
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "py-2");
        builder.AddMarkupContent(63, "<i class=\"bi bi-shield-check fs-1 d-block mb-3\" style=\"color: var(--success, #81c995);\"></i>\r\n                ");
        builder.AddMarkupContent(64, "<h5 class=\"fw-semibold mb-2\" style=\"color: var(--text-main); font-size: 1.15rem;\">У вас встановлено найновішу версію</h5>\r\n                ");

        builder.OpenElement(65, "p");
        builder.AddAttribute(66, "class", "mb-4 small");
        builder.AddAttribute(67, "style", "color: var(--text-secondary);");
        builder.AddMarkupContent(68, "Оновлень не знайдено. NextОблік працює на актуальному релізі v");
        builder.AddContent(69, UpdateService.CurrentVersion);
        builder.AddContent(70, ".");
        builder.CloseElement();

        builder.AddMarkupContent(71, "\r\n                ");
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "btn btn-secondary d-inline-flex align-items-center gap-2 px-4 py-2");
        // Re-checking from the up-to-date view reuses the same handler as the first check, which
        // first clears the old result.
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdatesAsync));
        builder.AddMarkupContent(76, "<i class=\"bi bi-arrow-clockwise\"></i>\r\n                    ");
        builder.AddMarkupContent(77, "<span>Перевірити знову</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderNotChecked(RenderTreeBuilder builder)
    {
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "py-2");
        builder.AddMarkupContent(80, "<div class=\"page-icon-box mx-auto mb-3\" style=\"width: 58px; height: 58px; border-radius: 16px; background-color: var(--primary-subtle); color: var(--primary-accent, #4285f4);\"><i class=\"bi bi-cloud-arrow-down fs-2\"></i></div>\r\n                ");
        builder.AddMarkupContent(81, "<h5 class=\"fw-bold mb-2\" style=\"color: var(--text-main); font-size: 1.15rem;\">Перевірте наявність оновлень</h5>\r\n                ");
        builder.AddMarkupContent(82, "<p class=\"mb-4 small\" style=\"color: var(--text-secondary); font-size: 0.88rem;\">\r\n                    Натисніть кнопку для пошуку нових версій та покращень програми на сервері.\r\n                </p>\r\n                ");

        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "type", "button");
        builder.AddAttribute(85, "class", "btn btn-primary d-inline-flex align-items-center gap-2 px-4 py-2 shadow-sm");
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdatesAsync));
        builder.AddMarkupContent(87, "<i class=\"bi bi-search\"></i>\r\n                    ");
        builder.AddMarkupContent(88, "<span>Перевірити оновлення</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderError(RenderTreeBuilder builder)
    {
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "p-3 rounded-3 border d-flex align-items-center gap-3");
        builder.AddAttribute(91, "style", "background-color: var(--danger-subtle); border-color: rgba(234, 67, 53, 0.3) !important;");
        builder.AddMarkupContent(92, "<i class=\"bi bi-exclamation-triangle-fill fs-5 flex-shrink-0 text-danger\"></i>\r\n            ");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "small text-danger");
        // AddContent encodes the message, so exception text containing angle brackets is shown
        // literally.
        builder.AddContent(95, statusMessage);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderReleaseNotes(RenderTreeBuilder builder)
    {
        // Same null-forgiving precondition as RenderUpdateAvailable; BuildRenderTree also ensures
        // the notes are not blank before calling this.
        var release = updateInfo!.TargetFullRelease;

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "card p-4 border rounded-3 w-100");
        builder.AddAttribute(98, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "d-flex align-items-center gap-2 mb-3 pb-2 border-bottom");
        builder.AddAttribute(101, "style", "border-color: var(--card-border) !important;");
        builder.AddMarkupContent(102, "<i class=\"bi bi-journal-text text-primary fs-5\"></i>\r\n                ");
        builder.OpenElement(103, "span");
        builder.AddAttribute(104, "class", "fw-semibold text-main");
        builder.AddMarkupContent(105, "\r\n                    Список змін у версії ");
        builder.OpenElement(106, "span");
        builder.AddAttribute(107, "class", "font-monospace text-primary");
        builder.AddContent(108, "v");
        builder.AddContent(109, release.Version);
        builder.CloseElement();
        builder.AddMarkupContent(110, ":\r\n                ");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(111, "\r\n            ");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "p-3 rounded-3 small font-monospace");
        builder.AddAttribute(114, "style", "background-color: var(--control-bg); border: 1px solid var(--card-border); color: var(--text-secondary); max-height: 240px; overflow-y: auto; white-space: pre-line;");
        // Notes are inserted as encoded plain text, not rendered Markdown; the pre-line style
        // keeps their line breaks while collapsing runs of spaces.
        builder.AddContent(115, release.NotesMarkdown);
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task CheckUpdatesAsync()
    {
        // Setting these before the await lets the render that follows the handler's first yield
        // show the spinner with no old result or error.
        isChecking = true;
        statusMessage = null;
        updateInfo = null;
        try
        {
            // A null result without an exception means no newer release; hasChecked is set only on
            // this path.
            updateInfo = await UpdateService.CheckForUpdatesAsync();
            hasChecked = true;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept. hasChecked keeps its previous value, so a failed
            // first check falls back to the not-checked view with the error below it.
            statusMessage = "Помилка перевірки оновлень: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure so the spinner cannot stay up; the render after the
            // handler completes shows the outcome.
            isChecking = false;
        }
    }

    private async Task ApplyUpdateAsync()
    {
        // A click with no check result changes nothing and returns at once.
        if (updateInfo == null) return;

        isDownloading = true;
        downloadProgress = 0;
        statusMessage = null;

        try
        {
            // The callback receives integer percentages from the service and may run off the
            // renderer's thread, hence the InvokeAsync dispatch. Its returned task is not awaited,
            // so progress renders are queued rather than waited on one by one.
            await UpdateService.DownloadAndApplyAsync(updateInfo, p =>
            {
                downloadProgress = p;
                // Оновлюємо інтерфейс у головному потоці WebView
                InvokeAsync(StateHasChanged);
            });
        }
        catch (Exception ex)
        {
            // Resetting only isDownloading leaves updateInfo in place, so the card returns to the
            // update-available view and the user can retry.
            isDownloading = false;
            statusMessage = "Помилка під час завантаження оновлення: " + ex.Message;
        }
    }
}

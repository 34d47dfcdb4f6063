/*
 * Renders the settings page: a fixed-width sidebar of tab buttons beside a content column that
 * hosts one tab component at a time. Clicking a sidebar button stores the chosen tab in activeTab,
 * and the resulting re-render swaps the hosted component. The role read from AuthService decides
 * whether the audit-log button and its content appear. The page subscribes to the tenant
 * provider's mode-change event on initialization and unsubscribes on disposal, re-rendering
 * whenever the mode changes.
 */
using ElbeDor.Components.Features.Settings;
using ElbeDor.Domain.Enums;
using ElbeDor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;

namespace ElbeDor.Components.Pages;

[Route("/settings")]
public class SettingsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Static header added as raw markup, so Blazor does not diff its inner elements.
    /// </summary>
    private const string HeaderMarkup =
        "<div class=\"page-top-bar flex-shrink-0\"><div class=\"page-title-group\"><div class=\"page-icon-box\"><i class=\"bi bi-gear-fill fs-4\"></i></div>" +
        "<div><h3 class=\"page-title\">Налаштування системи</h3>" +
        "<p class=\"page-subtitle\">Керування обліковими даними, командою, нормативами, підпискою та оновленнями</p></div></div></div>";

    /// <summary>
    /// The rules are emitted as a plain style element inside the rendered output, so they are not
    /// scoped to this component and reach any element with these class names while the page is
    /// shown.
    /// </summary>
    private const string PageStyles = @"<style>
    .settings-split-layout {
        display: flex;
        gap: 14px;
        flex: 1 1 0;
        min-height: 0;
        min-width: 0;
        height: 100%;
        overflow: hidden;
    }

    .settings-sidebar-col {
        width: 270px;
        min-width: 270px;
        max-width: 270px;
        height: 100%;
        display: flex;
        flex-direction: column;
        flex-shrink: 0;
    }

    .settings-content-col {
        flex: 1 1 0;
        min-width: 0;
        height: 100%;
        overflow-y: auto;
        padding-right: 4px;
    }

    .settings-nav-btn {
        background: transparent;
        border: 1px solid transparent;
        outline: none;
        width: 100%;
        height: 52px;
        padding: 0 10px;
        text-align: left;
        color: var(--text-main);
        cursor: pointer;
        border-radius: var(--bs-border-radius, 8px);
        display: flex;
        align-items: center;
        justify-content: space-between;
        transition: all 0.15s ease-in-out;
    }

        .settings-nav-btn:hover:not(.active) {
            background-color: var(--table-hover);
        }

        .settings-nav-btn.active {
            background-color: var(--control-bg);
            border-color: var(--card-border) !important;
            color: var(--primary);
        }

    .nav-title {
        font-weight: 600;
        font-size: 0.88rem;
        line-height: 1.25;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
        color: var(--text-main);
    }

    .settings-nav-btn.active .nav-title {
        color: var(--primary);
    }

    .nav-subtitle {
        font-size: 0.74rem;
        line-height: 1.2;
        margin-top: 2px;
        color: var(--text-muted);
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .nav-icon-wrap {
        width: 26px;
        display: flex;
        align-items: center;
        justify-content: center;
    }

    .nav-arrow {
        font-size: 0.75rem;
        color: var(--text-muted);
        opacity: 0.6;
    }

    .settings-nav-btn.active .nav-arrow {
        color: var(--primary);
        opacity: 1;
    }
</style>";

    /// <summary>
    /// Held only on this component instance, so a fresh instance opens on Profile.
    /// </summary>
    private SettingsTab activeTab = SettingsTab.Profile;

    [Inject]
    private AuthService Auth { get; set; }

    [Inject]
    private TenantProvider TenantProv { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals per source position so the renderer can match frames
    /// between renders; renumbering or reusing them changes how diffs are computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-container p-0");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex flex-column h-100 w-100 p-3 gap-2");
        builder.AddAttribute(4, "style", "min-height: 0;");
        builder.AddMarkupContent(5, HeaderMarkup);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "settings-split-layout");

        // Sidebar navigation
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "settings-sidebar-col");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card p-2 h-100 overflow-y-auto");
        builder.AddAttribute(12, "style", "background-color: var(--card-bg); border-color: var(--card-border) !important;");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-flex flex-column gap-1");

        // Each call passes its own outer sequence, and the helper wraps its frames in a region, so
        // its inner numbers 0–4 can repeat across buttons without clashing.
        RenderNavButton(builder, 15, SettingsTab.Profile, "bi-person-circle fs-5 text-primary", "Мій профіль", "ПІБ, бізнес, пароль");
        RenderNavButton(builder, 16, SettingsTab.Team, "bi-people-fill fs-5 text-info", "Команда та доступ", "Користувачі та ролі");
        RenderNavButton(builder, 17, SettingsTab.Subscription, "bi-credit-card-2-front fs-5 text-success", "Тариф і Підписка", "Плани, статус, оплата");
        RenderNavButton(builder, 18, SettingsTab.Balances, "bi-box-arrow-in-right fs-5 text-warning", "Початкові залишки", "Вхідне сальдо, відпустки, ЗП");
        RenderNavButton(builder, 19, SettingsTab.Taxes, "bi-bank fs-5 text-secondary", "Показники України", "МЗП, ПМ, ліміти ФОП");
        RenderNavButton(builder, 20, SettingsTab.Units, "bi-rulers fs-5 text-secondary", "Одиниці виміру", "Класифікатор КСПОВО");
        RenderNavButton(builder, 21, SettingsTab.Updates, "bi-cloud-arrow-down-fill fs-5 text-info", "Оновлення", "Перевірка версій програми");

        // The divider and audit button appear only for the Owner role; the content branch below
        // checks the role again.
        if (Auth.UserRole == UserRole.Owner)
        {
            builder.AddMarkupContent(22, "<div class=\"my-1 border-top\" style=\"border-color: var(--card-border) !important; opacity: 0.6;\"></div>");
            RenderNavButton(builder, 23, SettingsTab.AuditLogs, "bi-shield-check fs-5 text-success", "Журнал аудиту", "Історія дій команди");
        }

        // Closes, in order, the button stack, the card and the sidebar column.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Active tab content
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "settings-content-col");

        // At most one tab component is emitted. If activeTab is AuditLogs while the user is not
        // Owner, no branch matches and the column stays empty.
        if (activeTab == SettingsTab.Profile)
        {
            builder.OpenComponent<ProfileSettingsTab>(26);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.Team)
        {
            builder.OpenComponent<TeamManagementTab>(27);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.Subscription)
        {
            builder.OpenComponent<SubscriptionTab>(28);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.Balances)
        {
            builder.OpenComponent<OpeningBalancesTab>(29);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.Taxes)
        {
            builder.OpenComponent<TaxIndicatorsTab>(30);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.Units)
        {
            builder.OpenComponent<UnitsSettingsTab>(31);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.Updates)
        {
            builder.OpenComponent<AppUpdatesTab>(32);
            builder.CloseComponent();
        }
        else if (activeTab == SettingsTab.AuditLogs && Auth.UserRole == UserRole.Owner)
        {
            builder.OpenComponent<AuditLogsTab>(33);
            builder.CloseComponent();
        }

        // Closes the content column, the split layout, the flex column and the page container,
        // matching the four opens above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Added after the container closes, as a sibling of the page container rather than inside
        // it.
        builder.AddMarkupContent(34, PageStyles);
    }

    /// <summary>
    /// The region gives the frames inside it their own sequence numbering, which is what allows one
    /// helper to be called repeatedly with the same inner numbers.
    /// </summary>
    private void RenderNavButton(RenderTreeBuilder builder, int sequence, SettingsTab tab, string iconClass, string title, string subtitle)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // Only the button whose tab equals activeTab gets the active class, which the styles use
        // for its highlight and primary color.
        builder.AddAttribute(2, "class", "settings-nav-btn " + (activeTab == tab ? "active" : ""));
        // Creating the callback with this as receiver makes Blazor re-render this component after
        // the handler runs, so SetTab needs no StateHasChanged call. The lambda captures the tab
        // parameter, so each button keeps its own value.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab(tab)));
        // Icon class, title and subtitle are joined into raw markup without encoding, so their
        // text is inserted as literal HTML.
        builder.AddMarkupContent(4,
            "<div class=\"d-flex align-items-center overflow-hidden me-2\"><div class=\"nav-icon-wrap me-2 flex-shrink-0\"><i class=\"bi " + iconClass + "\"></i></div>" +
            "<div class=\"overflow-hidden\"><div class=\"nav-title\">" + title + "</div>" +
            "<div class=\"nav-subtitle\">" + subtitle + "</div></div></div>" +
            "<i class=\"bi bi-chevron-right nav-arrow\"></i>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // Subscribing here pairs with the unsubscribe in Dispose, which keeps the provider from
        // holding this component after it is removed.
        TenantProv.OnModeChanged += HandleModeChanged;
    }

    private void HandleModeChanged()
    {
        // InvokeAsync runs StateHasChanged on the renderer's synchronization context, since the
        // event may be raised from another thread; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only updates state; the event callback set up in RenderNavButton triggers the re-render.
    /// </summary>
    private void SetTab(SettingsTab tab)
    {
        activeTab = tab;
    }

    public void Dispose()
    {
        // Removing the handler stops later mode changes from calling StateHasChanged on a disposed
        // component.
        TenantProv.OnModeChanged -= HandleModeChanged;
    }
}

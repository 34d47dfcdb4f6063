/*
 * Runs the app shell around every page. On start it checks the session, then starts the workspace
 * orchestrator or leaves it reset. For each company it keeps a strip of browser-like tabs and the
 * last URL visited. Navigation events go through OnLocationChanged, which normalizes the path,
 * saves it as the company's last URL and adds or updates the matching tab. A company switch reads
 * that saved URL back to navigate. Handlers for session, company, network, orchestrator and
 * billing events are added in OnInitializedAsync and removed in Dispose, and they re-render
 * through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using ElbeDor.Models;
using ElbeDor.Services;
using ElbeDor.Components.Common;
using ElbeDor.Domain.Enums;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using ElbeDor.Components.Features.Settings;
using ElbeDor.Domain;

namespace ElbeDor.Components.Layout
{
    public partial class MainLayout : LayoutComponentBase, IDisposable { 
        /// <summary>
        /// Повертає ключ робочого простору поточної компанії (0, якщо компанію не обрано)
        /// </summary>
        private int ActiveCompanyKey => CompanyContext.CurrentCompanyId ?? 0;

        [Inject] private CompanyService CompanyService { get; set; }
        [Inject] private ToastService Toast { get; set; }
        [Inject] private WorkspaceOrchestrator Orchestrator { get; set; }
        [Inject] private NetworkStatusService NetworkStatus { get; set; }
        [Inject] private UpdateService UpdateService { get; set; }
        [Inject] private BillingService Billing { get; set; }
        [Inject] private PresenceService PresenceService { get; set; }
        [Inject] private CompanyContextService CompanyContext { get; set; }
        [Inject] private TenantProvider TenantProvider { get; set; }
        [Inject] private AuthService Auth { get; set; }
        [Inject] private NavigationManager NavManager { get; set; }

        // Робочі простори вкладок для кожної компанії
        private Dictionary<int, List<TabInfo>> companyWorkspaces = new();
        /// <summary>
        /// Holds the last normalized URL for each company key. OnLocationChanged writes it and
        /// HandleCompanyChanged reads it, so switching back to a company returns to the page the
        /// user left.
        /// </summary>
        private Dictionary<int, string> companyLastUrls = new();
        /// <summary>
        /// Starts at -1 so the first HandleCompanyChanged call treats key 0, or any non-negative
        /// company id, as a switch and navigates.
        /// </summary>
        private int _lastTrackedCompanyId = -1;

        // Сучасна модалка-блокер при перевищенні ліміту фірм в білінгу
        private bool isExcessModalOpen => 
            !isExcessModalSnoozed &&
            Auth.IsAuthenticated && 
            !Auth.IsPendingDeletion &&
            Orchestrator.IsReady && 
            Billing.CurrentStatus != null && 
            !Billing.CurrentStatus.IsLifetime && 
            CompanyContext.AvailableCompanies.Count > Billing.CurrentStatus.MaxCompanies;

        /// <summary>
        /// On first read for a key, creates and stores a one-tab workspace holding the dashboard
        /// "/", so the getter has a side effect. It returns the stored list itself, and callers
        /// change that list in place.
        /// </summary>
        private List<TabInfo> CurrentCompanyTabs
        {
            get
            {
                if (!companyWorkspaces.TryGetValue(ActiveCompanyKey, out var tabs))
                {
                    tabs = new List<TabInfo> 
                    { 
                        new TabInfo 
                        { 
                            CompanyId = ActiveCompanyKey,
                            Title = NavMenuRegistry.GetTitle("/"), 
                            Url = "/",
                            ComponentType = NavMenuRegistry.GetComponentType("/")
                        } 
                    };
                    companyWorkspaces[ActiveCompanyKey] = tabs;
                }
                return tabs;
            }
        }

        /// <summary>
        /// Holds the normalized path of the page on screen; CloseTab compares it with a closing tab
        /// to decide whether to navigate away.
        /// </summary>
        private string currentUrl = "/";

        // Стан завантаження сесії — показує завантаження без мигання сторінки входу
        private bool isAuthChecking = true;

        /// <summary>
        /// Lets Dispose cancel the delayed startup update check.
        /// </summary>
        private CancellationTokenSource? _cts;

        private bool isSidebarCollapsed = false;
        private bool isDarkMode = false;
        private bool isRecovering = false;

        private bool isRestoring = false;

        /// <summary>
        /// Sets isRestoring and renders before awaiting so the UI can show progress. On success it
        /// initializes the orchestrator again. Any exception becomes an error toast, and finally
        /// always clears the flag.
        /// </summary>
        private async Task RestoreAccountAsync()
        {
            isRestoring = true;
            StateHasChanged();

            try
            {
                await Auth.RestoreAccountAsync();
                Toast.ShowSuccess("Організацію успішно відновлено! Ласкаво просимо назад.", "Успішно");
                
                // Оновлюємо робоче середовище
                await Orchestrator.InitializeAsync();
            }
            catch (Exception ex)
            {
                Toast.ShowError("Не вдалося відновити: " + ex.Message, "Помилка");
            }
            finally
            {
                isRestoring = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Errors from the tenant switch are shown as a toast and not passed to the caller.
        /// </summary>
        private async Task SwitchToAnotherTenant(int tenantId)
        {
            try
            {
                await Auth.SwitchTenantAsync(tenantId);
                Toast.ShowSuccess("Перемкнуто на іншу організацію.", "Успішно");
            }
            catch (Exception ex)
            {
                Toast.ShowError("Помилка перемикання: " + ex.Message, "Помилка");
            }
        }

        // Стан модального вікна оновлень
        private bool isUpdateModalOpen = false;
        private Velopack.UpdateInfo? availableUpdate = null;

        private bool isExcessModalSnoozed = false;
        private ChromeTabs? chromeTabsRef;
        private ErrorBoundary? errorBoundary;

        /// <summary>
        /// Handlers are subscribed before Auth.InitializeAsync, so events raised during startup are
        /// already handled. The finally clears isAuthChecking even if initialization throws, though
        /// the exception still escapes. The update check then runs without being awaited.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _cts = new CancellationTokenSource();
            // Reads the same "is_dark_mode" preference key that ToggleDarkMode writes, defaulting
            // to light mode.
            isDarkMode = Microsoft.Maui.Storage.Preferences.Default.Get<bool>("is_dark_mode", false);
            NavManager.LocationChanged += OnLocationChanged;

            // Підписуємось на глобальні сповіщення про зміну даних для автоматичної перерисовки меню
            CompanyContext.OnCompanyChanged += HandleCompanyChanged;
            Auth.OnSessionChangedAsync += HandleSessionChangedAsync;
            Orchestrator.OnStateChanged += HandleOrchestratorStateChanged;
            NetworkStatus.OnConnectionStatusChanged += HandleNetworkStatusChanged;
            Billing.OnSubscriptionChanged += HandleSubscriptionChanged;

            isAuthChecking = true;
            try
            {
                await Auth.InitializeAsync();

                // Accounts pending deletion get no workspace here; RestoreAccountAsync initializes
                // it after a successful restore.
                if (Auth.IsAuthenticated && !Auth.IsPendingDeletion)
                {
                    await Orchestrator.InitializeAsync();
                }
            }
            finally
            {
                isAuthChecking = false;
            }

            // Перевірка оновлень у фоновому потоці з легкою затримкою після запуску
            _ = CheckUpdatesOnStartupAsync(_cts.Token);
        }

        /// <summary>
        /// Only a re-render is needed, because isExcessModalOpen is recomputed from Billing on
        /// every render.
        /// </summary>
        private void HandleSubscriptionChanged()
        {
            _ = InvokeAsync(StateHasChanged);
        }

        private void HandleNetworkStatusChanged(bool isOnline)
        {
            // The event may arrive off the renderer's context, hence InvokeAsync. On reconnect it
            // clears the error boundary and refreshes the workspace unless the account is pending
            // deletion; going offline only re-renders.
            _ = InvokeAsync(async () =>
            {
                if (isOnline)
                {
                    if (!Auth.IsPendingDeletion)
                    {
                        errorBoundary?.Recover();
                        await Orchestrator.RefreshWorkspaceAsync();
                    }
                }
                StateHasChanged();
            });
        }

        private void HandleOrchestratorStateChanged()
        {
            _ = InvokeAsync(() => {
                // Reaching Ready clears any error content so pages render again.
                if (Orchestrator.State == WorkspaceState.Ready)
                {
                    errorBoundary?.Recover();
                }
                StateHasChanged();
            });
        }

        private async Task RecoverFromErrorAsync()
        {
            // Ignores repeat calls while a recovery is still running, for example from repeated
            // clicks.
            if (isRecovering) return;

            isRecovering = true;
            StateHasChanged();
            try
            {
                // Перевіряємо зв'язок з реальним хостом даних, а не просто з інтернетом
                await NetworkStatus.CheckConnectivityAsync();
                
                // як тільки БД відновилась — пробуємо відновити
                if (NetworkStatus.CanOperateInCloud)
                {
                    // Refreshes only when the data host is reachable, but the boundary is
                    // recovered in either case so the content tries to render again.
                    await Orchestrator.RefreshWorkspaceAsync();
                }
                
                // Сповіщаємо ErrorBoundary про необхідність очищення помилок, щоб перевирендерити
                errorBoundary?.Recover();
            }
            finally
            {
                isRecovering = false;
                StateHasChanged();
            }
        }

        private async Task HandleLoginSuccess()
        {
            // Clears tabs and saved URLs before initializing so the new account starts from a
            // fresh dashboard tab. Unlike logout, this does not reset _lastTrackedCompanyId.
            companyWorkspaces.Clear();
            companyLastUrls.Clear();
            currentUrl = "/";

            if (!Auth.IsPendingDeletion)
            {
                await Orchestrator.InitializeAsync();
            }
            StateHasChanged();
        }

        private async Task HandleLogoutCompleted()
        {
            await Orchestrator.ResetAsync();
            companyWorkspaces.Clear();
            companyLastUrls.Clear();
            currentUrl = "/";
            // Resetting to -1 makes the next company change count as a switch and navigate.
            _lastTrackedCompanyId = -1;
            StateHasChanged();
        }

        /// <summary>
        /// Clears workspaces on any session change, but leaves currentUrl and _lastTrackedCompanyId
        /// as they are. The final render goes through InvokeAsync because the event may come from
        /// outside the renderer.
        /// </summary>
        private async Task HandleSessionChangedAsync()
        {
            companyWorkspaces.Clear();
            companyLastUrls.Clear();

            if (Auth.IsAuthenticated && !Auth.IsPendingDeletion)
            {
                await Orchestrator.InitializeAsync();
            }
            else
            {
                await Orchestrator.ResetAsync();
            }

            // Оновлюємо інтерфейс (показуємо сторінку входу або контент)
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Navigates only when the active key really changed. Example: moving from company 5 to 7,
        /// where 7 last showed "/invoices", goes there. If 7 has no saved URL, CurrentCompanyTabs
        /// creates its dashboard tab and the target becomes "/".
        /// </summary>
        private void HandleCompanyChanged()
        {
            int activeKey = ActiveCompanyKey;
            if (_lastTrackedCompanyId != activeKey)
            {
                _lastTrackedCompanyId = activeKey;
                string targetUrl;
                if (!companyLastUrls.TryGetValue(activeKey, out targetUrl) || string.IsNullOrEmpty(targetUrl))
                {
                    targetUrl = CurrentCompanyTabs.FirstOrDefault()?.Url ?? "/";
                }
                currentUrl = NavMenuRegistry.NormalizeUrl(targetUrl);
                // The key is already updated at this point, so the OnLocationChanged triggered by
                // this navigation files the URL and tab under the new company.
                NavManager.NavigateTo(currentUrl, forceLoad: false);
            }
            InvokeAsync(StateHasChanged);
        }

        private async Task CheckUpdatesOnStartupAsync(CancellationToken ct)
        {
            try
            {
                // Waits two seconds after start; a cancel from Dispose throws
                // OperationCanceledException, which is swallowed. All other exceptions are
                // swallowed too, so a failed update check stays silent.
                await Task.Delay(2000, ct);
                if (!NetworkStatus.CanOperateInCloud) return;

                var info = await UpdateService.CheckForUpdatesAsync();
                if (info != null && !ct.IsCancellationRequested)
                {
                    availableUpdate = info;
                    isUpdateModalOpen = true;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        private void ToggleSidebar()
        {
            isSidebarCollapsed = !isSidebarCollapsed;
        }

        private void ToggleDarkMode()
        {
            isDarkMode = !isDarkMode;
            // The choice is saved at once, so it survives a restart.
            Microsoft.Maui.Storage.Preferences.Default.Set("is_dark_mode", isDarkMode);
        }

        private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            // A base-relative path such as "reports/sales" becomes "/reports/sales" before
            // normalization; an empty one becomes "/".
            var uri = NavManager.ToBaseRelativePath(e.Location);
            var path = "/" + uri;
            var normalizedPath = NavMenuRegistry.NormalizeUrl(path);

            // Оновлюємо поточний URL і зберігаємо його для поточної компанії
            currentUrl = normalizedPath;
            // The URL is saved before tab handling, so HandleCompanyChanged can return here even
            // if the tab is later closed.
            companyLastUrls[ActiveCompanyKey] = normalizedPath;

            // Поза сторінкою налаштувань модалка ліміту більше не відкладена
            if (!normalizedPath.StartsWith("/settings", StringComparison.OrdinalIgnoreCase))
            {
                // Clearing the snooze here means it lasts only while the user stays on settings
                // pages.
                isExcessModalSnoozed = false;
            }

            string title = NavMenuRegistry.GetTitle(normalizedPath);
            var compType = NavMenuRegistry.GetComponentType(normalizedPath);

            var currentTabs = CurrentCompanyTabs;
            // Tabs are matched by normalized URL, so variants of one path reuse a single tab. A
            // matched tab gets the normalized URL and a fresh title, and its component type is
            // filled in only if it had none. An unmatched path is added as a new tab for the
            // active company.
            var existingTab = currentTabs.FirstOrDefault(t => NavMenuRegistry.NormalizeUrl(t.Url) == normalizedPath);
            if (existingTab != null)
            {
                existingTab.Url = normalizedPath;
                existingTab.Title = title;
                if (existingTab.ComponentType == null && compType != null)
                {
                    existingTab.ComponentType = compType;
                }
            }
            else
            {
                if (!currentTabs.Any(t => t.Url == normalizedPath))
                {
                    currentTabs.Add(new TabInfo { CompanyId = ActiveCompanyKey, Title = title, Url = normalizedPath, ComponentType = compType });
                }
            }
            _ = InvokeAsync(StateHasChanged);
        }

        private void NavigateToTab(string url)
        {
            var targetUrl = NavMenuRegistry.NormalizeUrl(url);
            NavManager.NavigateTo(targetUrl, forceLoad: false);
        }

        /// <summary>
        /// Removing the last tab adds the dashboard back and goes to "/". Closing the active tab
        /// moves to the last remaining tab, and closing any other tab does not navigate.
        /// </summary>
        private void CloseTab(TabInfo tab)
        {
            var tabs = CurrentCompanyTabs;
            tabs.Remove(tab);
            if (tabs.Count == 0)
            {
                // Якщо вкладок не залишилось, додаємо дашборд
                tabs.Add(new TabInfo { CompanyId = ActiveCompanyKey, Title = NavMenuRegistry.GetTitle("/"), Url = "/", ComponentType = NavMenuRegistry.GetComponentType("/") });
                NavManager.NavigateTo("/");
            }
            else if (string.Equals(NavMenuRegistry.NormalizeUrl(currentUrl), NavMenuRegistry.NormalizeUrl(tab.Url), StringComparison.OrdinalIgnoreCase))
            {
                // Якщо ми закрили активну вкладку, переходимо на останню в списку
                NavManager.NavigateTo(tabs.Last().Url);
            }
        }

        /// <summary>
        /// Forwards to the tab strip, if it is rendered, to end a tab drag.
        /// </summary>
        private void StopDrag()
        {
            if (chromeTabsRef != null)
            {
                chromeTabsRef.StopDrag();
            }
        }

        /// <summary>
        /// Переходить на сторінку керування тарифами
        /// </summary>
        private void GoToSubscriptionSettings()
        {
            NavManager.NavigateTo("/settings");
        }

        /// <summary>
        /// Реагує на запит апгрейду з модалки перевищення ліміту фірм
        /// </summary>
        private void HandleUpgradeRequested()
        {
            // Користувач свідомо клікнув на апгрейд, тому ми знімаємо блокування 
            // і відкриваємо іншу сторінку (яка під блокуючим вікном)
            isExcessModalSnoozed = true;
            // The snooze is set before navigating, so OnLocationChanged for "/settings" keeps the
            // limit modal hidden while the user picks a plan.
            GoToSubscriptionSettings();
        }

        /// <summary>
        /// Cancels first to stop a pending update check, then removes every handler added in
        /// OnInitializedAsync so the services stop calling into this disposed component.
        /// </summary>
        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            NavManager.LocationChanged -= OnLocationChanged;
            CompanyContext.OnCompanyChanged -= HandleCompanyChanged;
            Auth.OnSessionChangedAsync -= HandleSessionChangedAsync;
            Orchestrator.OnStateChanged -= HandleOrchestratorStateChanged;
            NetworkStatus.OnConnectionStatusChanged -= HandleNetworkStatusChanged;
            Billing.OnSubscriptionChanged -= HandleSubscriptionChanged;
        }
    }
}

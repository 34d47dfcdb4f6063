using System;
using System.Threading.Tasks;
using ElbeDor.Data;
using ElbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services;

/// <summary>
/// Клієнтський сервіс аутентифікації.
/// На відміну від Desktop-версії, не перевіряє пароль локально —
/// ділегує до Cloud API. При успіху — створює локалізовану БД
/// за підключним рядком отриманим від сервера.
/// </summary>
public class AuthService
{
    /// <summary>
    /// Session state such as e-mail, company name, role and connection string lives here, and this
    /// class reads and clears it rather than holding its own copy.
    /// </summary>
    private readonly TenantProvider _tenantProvider;
    private readonly ElbeDorApiClient _apiClient;
    private readonly IDbContextFactory<AppDbContext> _appDbFactory;

    // Кешований профіль — повний ФІО і роль недоступні локально
    private string _inMemoryFullName = "Користувач";
    private UserRole _inMemoryUserRole = UserRole.Owner;
    /// <summary>
    /// Replaced only when a response carries a non-null list, so a reply without tenants keeps the
    /// previous list.
    /// </summary>
    private System.Collections.Generic.List<TenantSummaryDto> _availableTenants = new();

    /// <summary>Список доступних підприємств.</summary>
    public System.Collections.Generic.IReadOnlyList<TenantSummaryDto> AvailableTenants => _availableTenants;

    /// <summary>
    /// Raised after every successful sign-in, switch, profile update and logout so that dependent
    /// views can reload their state.
    /// </summary>
    public event Func<Task>? OnSessionChangedAsync;

    public bool IsAuthenticated { get; private set; }
    public string UserEmail => _tenantProvider.UserEmail;
    public string TenantName => _tenantProvider.CompanyName;
    public string FullName => _inMemoryFullName;
    public UserRole UserRole => _inMemoryUserRole;
    public string UserRoleString => UserRole.ToString();

    /// <summary>
    /// True якщо акаунт поставлено на видалення.
    /// </summary>
    public bool IsPendingDeletion { get; private set; }

    /// <summary>
    /// Дата планованого видалення акаунту.
    /// </summary>
    public DateTime? DeletionScheduledAt { get; private set; }

    /// <summary>
    /// Днів що залишилось до повної ліквідації акаунту.
    /// </summary>
    public int? DeletionDaysLeft { get; private set; }

    public AuthService(
        TenantProvider tenantProvider,
        ElbeDorApiClient apiClient,
        IDbContextFactory<AppDbContext> appDbFactory)
    {
        _tenantProvider = tenantProvider;
        _apiClient = apiClient;
        _appDbFactory = appDbFactory;

        // Читаємо кешований профіль з Preferences
        _inMemoryFullName = Preferences.Get("Auth_FullName", "Користувач");
        // A missing or unparseable stored role falls back to Owner, which is also the value
        // restored on logout.
        _inMemoryUserRole = Enum.TryParse<UserRole>(
            Preferences.Get("Auth_UserRole", null), out var savedRole)
            ? savedRole : UserRole.Owner;
        // The cached role is pushed into the tenant provider at construction, so role checks work
        // before the first server round trip.
        _tenantProvider.CurrentUserRole = _inMemoryUserRole;
    }

    /// <summary>
    /// Перевіряє чи є активна сесія і чи токен ще дійсний.
    /// </summary>
    public async Task InitializeAsync()
    {
        // A session is restored only when both a cloud tenant and a non-blank token exist; any
        // other state counts as signed out.
        if (_tenantProvider.HasCloudTenant
            && !string.IsNullOrWhiteSpace(_apiClient.CurrentToken))
        {
            try
            {
                // This call doubles as the token check, because its failures decide whether the
                // session survives.
                var profile = await _apiClient.GetProfileAsync();
                _inMemoryFullName = profile.FullName;
                _inMemoryUserRole = (UserRole)profile.Role;
                _tenantProvider.CurrentUserRole = _inMemoryUserRole;
                IsPendingDeletion = profile.IsPendingDeletion;
                DeletionScheduledAt = profile.DeletionScheduledAt;
                DeletionDaysLeft = profile.DeletionDaysLeft;

                // A null list means the server sent no tenant data, so the cached list is kept as
                // is.
                if (profile.AvailableTenants != null)
                {
                    _availableTenants = profile.AvailableTenants;
                }

                // The profile is written back to Preferences here whatever rememberMe was at
                // login, so the next start sees the latest name and role.
                Preferences.Set("Auth_FullName", _inMemoryFullName);
                Preferences.Set("Auth_UserRole", _inMemoryUserRole.ToString());
                IsAuthenticated = true;

                // An account pending deletion skips local database setup, but it still counts as
                // authenticated so that it can be restored.
                if (!IsPendingDeletion)
                {
                    // A short-lived context is created just for initialization and disposed right
                    // after.
                    await using var appDb = await _appDbFactory.CreateDbContextAsync();
                    await appDb.InitializeDatabaseAsync();
                }
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // Офлайн — дозволяємо роботу з локальним кешем
                IsAuthenticated = true;
            }
            catch (InvalidOperationException iex) when (
                iex.Message.Contains("401", StringComparison.OrdinalIgnoreCase) ||
                iex.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
                iex.Message.Contains("403", StringComparison.OrdinalIgnoreCase) ||
                iex.Message.Contains("410", StringComparison.OrdinalIgnoreCase))
            {
                // Явний відзив токену сервером — виходимо
                Logout();
            }
            catch (Exception)
            {
                // Інша помилка (не-JSON відповідь, timeout тощо) — залишаємо сесію
                IsAuthenticated = true;
            }
        }
        else
        {
            IsAuthenticated = false;
        }
    }

    /// <summary>
    /// Реєструє нового власника підприємства.
    /// </summary>
    public async Task<RegisterResultDto> RegisterAsync(
        string email, string password, string companyName, string fullName)
    {
        // Registration may return no AuthData when the server still requires the e-mail code, and
        // in that case no session is set up.
        var result = await _apiClient.RegisterAsync(email, password, companyName, fullName);
        if (result.AuthData != null)
        {
            await ApplyAuthSuccessAsync(result.AuthData, true);
        }
        return result;
    }

    /// <summary>
    /// Підтверджує код з листа реєстрації та входить в систему.
    /// </summary>
    public async Task VerifyEmailAsync(string email, string code, bool rememberMe = true, int? targetTenantId = null)
    {
        // The server validates the code; on failure the exception passes to the caller and the
        // session state stays as it was.
        var authRes = await _apiClient.VerifyEmailCodeAsync(email, code, targetTenantId, rememberMe);
        await ApplyAuthSuccessAsync(authRes, rememberMe);
    }

    /// <summary>
    /// Повторно надсилає код верифікації реєстрації.
    /// </summary>
    public async Task ResendCodeAsync(string email)
    {
        await _apiClient.ResendCodeAsync(email);
    }

    /// <summary>
    /// Ініціює скидання пароля користувача (надсилає код у пошту).
    /// </summary>
    public async Task ForgotPasswordAsync(string email)
    {
        await _apiClient.ForgotPasswordAsync(email);
    }

    /// <summary>
    /// Встановлює новий пароль із використанням коду з пошти.
    /// </summary>
    public async Task ResetPasswordAsync(string email, string code, string newPassword, bool rememberMe = true)
    {
        var authRes = await _apiClient.ResetPasswordAsync(email, code, newPassword, rememberMe);
        await ApplyAuthSuccessAsync(authRes, rememberMe);
    }

    /// <summary>
    /// Змінює поточний пароль авторизованого користувача.
    /// </summary>
    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        await _apiClient.ChangePasswordAsync(currentPassword, newPassword);
    }

    /// <summary>
    /// Отримує профіль поточного користувача.
    /// </summary>
    public async Task<UserProfileResponseDto> GetProfileAsync()
    {
        // Unlike InitializeAsync, this path refreshes only the deletion state and the tenant list,
        // not the cached name or role.
        var profile = await _apiClient.GetProfileAsync();
        IsPendingDeletion = profile.IsPendingDeletion;
        DeletionScheduledAt = profile.DeletionScheduledAt;
        DeletionDaysLeft = profile.DeletionDaysLeft;

        if (profile.AvailableTenants != null)
        {
            _availableTenants = profile.AvailableTenants;
        }

        return profile;
    }

    /// <summary>
    /// Оновлює ім'я та/або назву підприємства.
    /// </summary>
    public async Task UpdateProfileAsync(string fullName, string? companyName)
    {
        var response = await _apiClient.UpdateProfileAsync(fullName, companyName);

        _inMemoryFullName = response.FullName;
        Preferences.Set("Auth_FullName", _inMemoryFullName);

        // The company name is applied only when the caller supplied a non-blank one, so a
        // name-only update leaves the tenant name unchanged.
        if (!string.IsNullOrWhiteSpace(companyName))
        {
            _tenantProvider.CompanyName = response.TenantName;
            // Both keys are written with the same value, so each one holds the current company
            // name.
            Preferences.Set("Auth_TenantName", response.TenantName);
            Preferences.Set("Auth_CompanyName", response.TenantName);
        }

        if (response.AvailableTenants != null)
        {
            _availableTenants = response.AvailableTenants;
        }

        // The tenant provider is notified before the session event so that its subscribers see the
        // new name first.
        _tenantProvider.NotifyStateChanged();
        if (OnSessionChangedAsync != null) await OnSessionChangedAsync();
    }

    /// <summary>
    /// Входить в облачний аккаунт.
    /// </summary>
    public async Task LoginAsync(string email, string password, bool rememberMe = true, int? targetTenantId = null)
    {
        var authRes = await _apiClient.LoginAsync(email, password, targetTenantId, rememberMe);
        await ApplyAuthSuccessAsync(authRes, rememberMe);
    }

    /// <summary>
    /// Перемикається на інше підприємство зі списку користувача.
    /// </summary>
    public async Task SwitchTenantAsync(int tenantId)
    {
        var authRes = await _apiClient.SwitchTenantAsync(tenantId);
        // Switching always persists the profile, because rememberMe is passed as true.
        await ApplyAuthSuccessAsync(authRes, true);
    }



    /// <summary>
    /// Входить або реєструє в облачному аккаунті через Google ID Token.
    /// </summary>
    public async Task GoogleLoginAsync(string idToken, string? companyName = null, bool rememberMe = true, int? targetTenantId = null)
    {
        var authRes = await _apiClient.GoogleLoginAsync(idToken, companyName, targetTenantId, rememberMe);
        await ApplyAuthSuccessAsync(authRes, rememberMe);
    }

    /// <summary>
    /// Застосовує результат безпечної авторизації/верифікації: 
    /// встановлює сесію, ініціалізує БД локальну, виконує події OnSessionChangedAsync.
    /// </summary>
    private async Task ApplyAuthSuccessAsync(AuthResponseDto authRes, bool rememberMe)
    {
        // The numeric role from the server is cast straight to the enum, so any new server value
        // becomes an unnamed UserRole.
        var role = (UserRole)authRes.Role;
        IsPendingDeletion = authRes.IsPendingDeletion;
        DeletionScheduledAt = authRes.DeletionScheduledAt;
        DeletionDaysLeft = authRes.DeletionDaysLeft;

        if (authRes.AvailableTenants != null)
        {
            _availableTenants = authRes.AvailableTenants;
        }

        // The session must be set before database initialization, since the tenant provider
        // supplies the connection string the new context uses.
        SetSession(authRes.Email, authRes.FullName, role, authRes.TenantDb,
            authRes.TenantName, authRes.UserExternalId, authRes.TenantExternalId,
            authRes.ConnectionString, rememberMe);

        // Local database setup is skipped while deletion is pending, just as in InitializeAsync.
        if (!IsPendingDeletion)
        {
            await using var appDb = await _appDbFactory.CreateDbContextAsync();
            await appDb.InitializeDatabaseAsync();
        }

        if (OnSessionChangedAsync != null) await OnSessionChangedAsync();
    }

    /// <summary>Виходить з поточної сесії.</summary>
    public void Logout()
    {
        IsAuthenticated = false;
        _inMemoryFullName = "Користувач";
        _inMemoryUserRole = UserRole.Owner;
        // Clear changes the list in place, so any caller still holding AvailableTenants sees it
        // empty.
        _availableTenants.Clear();
        IsPendingDeletion = false;
        DeletionScheduledAt = null;
        DeletionDaysLeft = null;
        _apiClient.ClearToken();
        _tenantProvider.ClearSession();
        // The event is started without awaiting it, so Logout returns before handlers finish and
        // their exceptions are not seen here.
        OnSessionChangedAsync?.Invoke();
    }


    private void SetSession(
        string email, string fullName, UserRole role, string tenantDb,
        string companyName, Guid userExtId, Guid tenantExtId, string connectionString,
        bool rememberMe)
    {
        IsAuthenticated = true;
        // Trimming removes stray spaces from the server name before it is shown or cached.
        _inMemoryFullName = fullName.Trim();
        _inMemoryUserRole = role;

        // Without rememberMe the cached profile is removed, so the next start falls back to the
        // default name and Owner role.
        if (rememberMe)
        {
            Preferences.Set("Auth_FullName", _inMemoryFullName);
            Preferences.Set("Auth_UserRole", role.ToString());
        }
        else
        {
            Preferences.Remove("Auth_FullName");
            Preferences.Remove("Auth_UserRole");
        }

        // Передаємо в TenantProvider — він встановить CloudConnectionString
        _tenantProvider.SetCloudSession(
            tenantDb, companyName, email, role, userExtId, tenantExtId, connectionString);
    }

    /// <summary>
    /// Ставить акаунт на видалення.
    /// Після виклику сесія обнуляється — потрібно повторно входити.
    /// </summary>
    public async Task DeleteAccountAsync()
    {
        await _apiClient.DeleteAccountAsync();
        // Logout runs only after the server accepts the request; if the call throws, the session
        // stays intact.
        Logout();
    }

    /// <summary>
    /// Скасовує планове видалення акаунту.
    /// Оновлює сесію для негайного доступу.
    /// </summary>
    public async Task RestoreAccountAsync()
    {
        var authRes = await _apiClient.RestoreAccountAsync();
        // Restoring always persists the profile and sets up the local database again, because the
        // returned state is no longer pending deletion.
        await ApplyAuthSuccessAsync(authRes, true);
    }
}

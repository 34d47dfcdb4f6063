/*
 * Holds the signed-in user's tenant session (database name, company, email, role, external ids and
 * a cloud connection string) and persists it across app restarts through MAUI Preferences. The
 * connection string is kept in SecureStorage, or encrypted in Preferences if that store throws.
 * The constructor restores the session once from storage; SetCloudSession writes it and
 * ClearSession removes it. Most setters and both session methods raise OnModeChanged so
 * subscribers can react.
 */
using ElbeDor.Domain.Enums;
using Microsoft.Maui.Storage;
using System;
using Microsoft.Extensions.Configuration;
using ElbeDor.Services.Helpers;

namespace ElbeDor.Services;

public class TenantProvider
{
    public event Action OnModeChanged;
    public void NotifyStateChanged() => OnModeChanged?.Invoke();

    private readonly IConfiguration _config;
    
    /// <summary>
    /// The configured value wins; without it, the built-in default base URL is used.
    /// </summary>
    public string ApiBaseUrl => _config["Api:BaseUrl"] ?? "https://api.accounting.example";

    private const string CloudConnSecKey = "Auth_CloudConnStr_Secured";

    private string _currentTenantDb;
    private string _companyName;
    private string _userEmail;
    private UserRole _currentUserRole = UserRole.Owner;
    private Guid? _userExternalId;
    private Guid? _tenantExternalId;
    private string _cloudConnectionString;
    /// <summary>
    /// Guards EnsureInitializedFromStorage so storage is read only once per instance.
    /// </summary>
    private bool _isInitialized = false;

    public TenantProvider(IConfiguration config = null)
    {
        if (config != null)
        {
            _config = config;
        }
        else
        {
            // Without injected configuration, appsettings.json is read from the app's base
            // directory; optional: true means a missing file yields an empty configuration instead
            // of an error.
            _config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .Build();
        }

        EnsureInitializedFromStorage();
    }

    private void EnsureInitializedFromStorage()
    {
        if (_isInitialized)
        {
            return;
        }

        _currentTenantDb = Preferences.Get("Auth_TenantDb", null);
        // Prefers Auth_TenantName and falls back to Auth_CompanyName; SetCloudSession writes both
        // keys with the same value.
        _companyName = Preferences.Get("Auth_TenantName", Preferences.Get("Auth_CompanyName", null));
        _userEmail = Preferences.Get("Auth_UserEmail", null);
        
        string roleStr = Preferences.Get("Auth_UserRole", null);
        // A missing or unparseable role string keeps the Owner default set on the field.
        if (Enum.TryParse<UserRole>(roleStr, out var parsedRole))
        {
            _currentUserRole = parsedRole;
        }

        string userExtIdStr = Preferences.Get("Auth_UserExternalId", null);
        _userExternalId = Guid.TryParse(userExtIdStr, out var uExt) ? uExt : null;

        string tenantExtIdStr = Preferences.Get("Auth_TenantExternalId", null);
        _tenantExternalId = Guid.TryParse(tenantExtIdStr, out var tExt) ? tExt : null;

        // ==========================================
        // БЕЗПЕЧНЕ ЗАВАНТАЖЕННЯ З SECURESTORAGE
        // ==========================================
        try
        {
            // SecureStorage exposes only an async API, so the read is blocked on inside Task.Run
            // to keep the constructor synchronous; any failure leaves the string null and falls
            // through to the Preferences copy.
            _cloudConnectionString = Task.Run(async () => 
                await SecureStorage.Default.GetAsync(CloudConnSecKey)
            ).GetAwaiter().GetResult();
        }
        catch
        {
            _cloudConnectionString = null;
        }

        // The encrypted Preferences value is consulted only when SecureStorage produced nothing,
        // which matches the fallback write in SetCloudSession.
        if (string.IsNullOrWhiteSpace(_cloudConnectionString))
        {
            string encryptedCloudConn = Preferences.Get("Auth_CloudConnStr", null);
            if (!string.IsNullOrWhiteSpace(encryptedCloudConn))
            {
                _cloudConnectionString = CryptoHelper.Decrypt(encryptedCloudConn);
            }
        }
        
        _isInitialized = true;
    }

    public string CurrentTenantDb
    {
        get => _currentTenantDb;
        // Blank values are stored as null and others are trimmed, so HasCloudTenant treats
        // whitespace-only input as absent.
        set { _currentTenantDb = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); NotifyStateChanged(); }
    }

    public string CompanyName
    {
        get => _companyName;
        set { _companyName = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); NotifyStateChanged(); }
    }

    public string UserEmail
    {
        get => _userEmail;
        set { _userEmail = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant(); NotifyStateChanged(); }
    }

    public UserRole CurrentUserRole
    {
        get => _currentUserRole;
        set { _currentUserRole = value; NotifyStateChanged(); }
    }

    public Guid? UserExternalId
    {
        get => _userExternalId;
        // This setter and TenantExternalId's do not raise OnModeChanged.
        set => _userExternalId = value;
    }

    public Guid? TenantExternalId
    {
        get => _tenantExternalId;
        set => _tenantExternalId = value;
    }

    /// <summary>
    /// Cloud mode needs both a tenant database and a connection string; IsCloudActive returns the
    /// same value.
    /// </summary>
    public bool HasCloudTenant => !string.IsNullOrWhiteSpace(_currentTenantDb) && !string.IsNullOrWhiteSpace(_cloudConnectionString);
    public bool IsCloudActive => HasCloudTenant;

    public string GetPostgresConnectionString()
    {
        // Throws rather than returning null, so callers cannot open a connection with an empty
        // string; signing in again through SetCloudSession restores it.
        if (string.IsNullOrWhiteSpace(_cloudConnectionString))
            throw new InvalidOperationException("Рядок підключення до бази даних організації відсутній або застарів. Будь ласка, виконайте вхід повторно.");
        
        return _cloudConnectionString;
    }

    public void SetCloudSession(string tenantDb, string companyName, string userEmail, UserRole userRole, Guid userExtId, Guid tenantExtId, string cloudConnectionString)
    {
        // All string arguments are trimmed without null checks, so a null argument throws
        // NullReferenceException before anything is persisted.
        _currentTenantDb = tenantDb.Trim();
        _companyName = companyName.Trim();
        _userEmail = userEmail.Trim().ToLowerInvariant();
        _currentUserRole = userRole;
        _userExternalId = userExtId;
        _tenantExternalId = tenantExtId;
        _cloudConnectionString = cloudConnectionString.Trim();
        
        Preferences.Set("Auth_TenantDb", _currentTenantDb);
        Preferences.Set("Auth_CompanyName", _companyName);
        Preferences.Set("Auth_TenantName", _companyName);
        Preferences.Set("Auth_UserEmail", _userEmail);
        Preferences.Set("Auth_UserRole", _currentUserRole.ToString());
        Preferences.Set("Auth_UserExternalId", userExtId.ToString());
        Preferences.Set("Auth_TenantExternalId", tenantExtId.ToString());

        // ==========================================
        // БЕЗПЕЧНЕ ЗБЕРЕЖЕННЯ В SECURESTORAGE
        // ==========================================
        Task.Run(async () => 
        {
            try
            {
                await SecureStorage.Default.SetAsync(CloudConnSecKey, _cloudConnectionString);
            }
            catch
            {
                Preferences.Set("Auth_CloudConnStr", CryptoHelper.Encrypt(_cloudConnectionString));
            }
        });
        
        NotifyStateChanged();
    }

    public void ClearSession()
    {
        _currentTenantDb = null; _companyName = null; _userEmail = null;
        _currentUserRole = UserRole.Owner; _userExternalId = null; _tenantExternalId = null;
        _cloudConnectionString = null;
        
        Preferences.Remove("Auth_TenantDb"); Preferences.Remove("Auth_CompanyName");
        Preferences.Remove("Auth_TenantName"); Preferences.Remove("Auth_UserEmail");
        Preferences.Remove("Auth_UserRole"); Preferences.Remove("Auth_UserExternalId");
        Preferences.Remove("Auth_TenantExternalId"); Preferences.Remove("Auth_CloudConnStr");

        // Errors from SecureStorage removal are ignored so that the notification still happens.
        try { SecureStorage.Default.Remove(CloudConnSecKey); } catch { }

        NotifyStateChanged();
    }
}

/*
 * Holds the string keys under which settings are saved and read back: theme, active company, date
 * format, window size, the cached sign-in session, backup options and cached AI greeting data.
 * Keys are literal strings, so renaming one leaves any value saved under the old name unreachable.
 */
namespace ElbeDor.Domain;

public static class PreferenceKeys
{
    // --- ПОДАННЯ ---
    public const string IsDarkMode = "is_dark_mode";

    // --- СЕСІЯ ТА АВТОРИЗАЦІЯ ---
    public const string ActiveCompanyId = "active_company_id";

    public const string DateFormat = "date_format";

    // --- ВІКНО ДОДАТКУ ---
    public const string WindowWidth = "Window_Width";
    public const string WindowHeight = "Window_Height";
    public const string WindowIsMaximized = "Window_IsMaximized";

    // --- АВТЕНТИФІКАЦІЯ ---
    public const string AuthFullName = "Auth_FullName";
    public const string AuthUserRole = "Auth_UserRole";
    public const string AuthIsOfflineSession = "Auth_IsOfflineSession";
    public const string AuthTenantDb = "Auth_TenantDb";
    public const string AuthCompanyName = "Auth_CompanyName";
    public const string AuthTenantName = "Auth_TenantName";
    public const string AuthUserEmail = "Auth_UserEmail";
    public const string AuthUserExternalId = "Auth_UserExternalId";
    public const string AuthTenantExternalId = "Auth_TenantExternalId";

    // --- КЕШ ПІДКЛЮЧЕНЬ ---
    public const string DbIsCloud = "Db_IsCloud";

    // --- АВТОРЕЗЕРВНЕ КОПІЮВАННЯ (BACKUP) ---
    public const string BackupFolderPath = "backup_folder_path";
    public const string BackupMaxCopies = "backup_max_copies";
    /// <summary>
    /// Частота резервного копіювання.
    /// </summary>
    public const string BackupFrequency = "backup_frequency";

    public const string LastAutoBackupDate = "last_auto_backup_date";

    public const string GeminiApiKey = "Gemini_ApiKey";
    /// <summary>
    /// Holds a cached greeting: the date key and the wish key store a pair of values.
    /// </summary>
    public const string AiGreetingCachedDate = "ai_greeting_cached_date";
    public const string AiGreetingCachedWish = "ai_greeting_cached_wish";
}

/*
 * Wraps the backend's auth, team and billing HTTP endpoints in typed async methods that share one
 * named HttpClient and a bearer token held in memory. The constructor loads the token once from
 * secure storage, or from preferences if that throws. Every method that receives an
 * AuthResponseDto passes its token to SaveToken, and ClearToken removes it. Each method builds its
 * message through CreateRequest and sends it. Most methods turn a non-success reply into a
 * readable message through ReadSafeErrorMessageAsync and throw it as InvalidOperationException,
 * while login and registration first look for email-verification signals in an ApiResponse body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElbeDor.Services;

public class ElbeDorApiClient
{
    /// <summary>
    /// Request URLs below are relative, so they resolve against the BaseAddress the factory
    /// configures for the "ElbeDorApi" client name.
    /// </summary>
    private readonly HttpClient _http;
    private readonly TenantProvider _tenantProvider;
    /// <summary>
    /// Token attached to outgoing requests; while it is null or blank, CreateRequest sends no
    /// Authorization header.
    /// </summary>
    private string? _inMemoryJwtToken;
    /// <summary>
    /// The same key is used in SecureStorage and in the Preferences fallback, so LoadSavedToken
    /// finds a token written by either path.
    /// </summary>
    private const string JwtPrefKey = "Auth_JwtToken_Secured";
    /// <summary>
    /// Case-insensitive matching lets camelCase server JSON bind to PascalCase DTO properties; with
    /// no naming policy set, request bodies keep their declared names such as Email and Password.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public ElbeDorApiClient(IHttpClientFactory httpClientFactory, TenantProvider tenantProvider)
    {
        _http = httpClientFactory.CreateClient("ElbeDorApi");
        _tenantProvider = tenantProvider;
        // Runs during construction, so CurrentToken already reflects a remembered login before any
        // call is made.
        LoadSavedToken();
    }

    public string? CurrentToken => _inMemoryJwtToken;

    private void LoadSavedToken()
    {
        try
        {
            // The async read runs on the thread pool and the constructor blocks until it finishes;
            // a missing key yields null, and any exception falls through to the Preferences copy.
            _inMemoryJwtToken = Task.Run(async () => await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync(JwtPrefKey)).GetAwaiter().GetResult();
        }
        catch
        {
            _inMemoryJwtToken = Microsoft.Maui.Storage.Preferences.Get(JwtPrefKey, null);
        }
    }

    /// <summary>
    /// The token is trimmed and usable at once; rememberMe true persists it in the background,
    /// while false keeps it only for this session and wipes any copy persisted earlier.
    /// </summary>
    public void SaveToken(string token, bool rememberMe = true)
    {
        _inMemoryJwtToken = token.Trim();
        if (rememberMe)
        {
            // Discarded task: the caller returns before the storage write completes, which is
            // acceptable because requests read the in-memory field, not storage.
            _ = Task.Run(async () => 
            {
                try
                {
                    await Microsoft.Maui.Storage.SecureStorage.Default.SetAsync(JwtPrefKey, _inMemoryJwtToken);
                }
                catch
                {
                    // When SecureStorage throws, the token is kept in plain Preferences under the
                    // same key, which is where LoadSavedToken looks on the same kind of failure.
                    Microsoft.Maui.Storage.Preferences.Set(JwtPrefKey, _inMemoryJwtToken);
                }
            });
        }
        else
        {
            ClearSavedTokenStorage();
        }
    }

    /// <summary>
    /// After this, requests carry no Authorization header, and both persisted copies are removed.
    /// </summary>
    public void ClearToken()
    {
        _inMemoryJwtToken = null;
        ClearSavedTokenStorage();
    }

    private void ClearSavedTokenStorage()
    {
        try 
        {
            // SecureStorage removal may throw on some platforms; the error is swallowed so the
            // Preferences copy below is still removed.
            Microsoft.Maui.Storage.SecureStorage.Default.Remove(JwtPrefKey);
        } 
        catch { }
        Microsoft.Maui.Storage.Preferences.Remove(JwtPrefKey);
    }

    /// <summary>
    /// Shared by every endpoint method, which disposes the result with using; a null body leaves
    /// the request without content, as for GETs, DELETEs and body-less POSTs.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string url, object? body = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(_inMemoryJwtToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _inMemoryJwtToken);
        }
        if (body != null)
        {
            request.Content = JsonContent.Create(body, null, JsonOptions);
        }
        return request;
    }

    public async Task<AuthResponseDto> LoginAsync(string email, string password, int? targetTenantId = null, bool rememberMe = true)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/auth/login", new { Email = email.Trim().ToLowerInvariant(), Password = password, TargetTenantId = targetTenantId, RememberMe = rememberMe });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read once as a string so it can be parsed here and then handed to
            // ReadSafeErrorMessageAsync as preloadedRaw instead of being read again.
            var errorRaw = await response.Content.ReadAsStringAsync();
            ApiResponse? problem = null;
            // HTML error pages skip JSON parsing, and malformed JSON is ignored, leaving problem
            // null so the generic path below handles it.
            if (!IsHtmlResponse(errorRaw))
            {
                try
                {
                    problem = JsonSerializer.Deserialize<ApiResponse>(errorRaw, JsonOptions);
                }
                catch { }
            }

            // A distinct exception lets callers route to code entry; the server's email is
            // preferred, falling back to the one typed, and a fixed message covers an absent
            // server message.
            if (problem?.RequireEmailVerification == true)
            {
                throw new EmailNotConfirmedException(problem.Email ?? email, problem.Message ?? "Підтвердіть пошту.");
            }
            // A server-supplied message takes precedence over the status-based wording in
            // ReadSafeErrorMessageAsync.
            if (!string.IsNullOrWhiteSpace(problem?.Message))
            {
                throw new InvalidOperationException(problem.Message);
            }

            var errorMessage = await ReadSafeErrorMessageAsync(response, errorRaw);
            throw new InvalidOperationException(errorMessage);
        }

        // An empty or null JSON body throws; on success the token is saved under the caller's
        // rememberMe choice.
        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Некоректна відповідь від сервера авторизації.");

        SaveToken(result.Token, rememberMe);
        return result;
    }

    public async Task<AuthResponseDto> SwitchTenantAsync(int tenantId)
    {
        // Sent with the current token; the reply's token for the chosen tenant replaces it and is
        // always persisted.
        using var request = CreateRequest(HttpMethod.Post, "api/auth/switch-tenant", new { TenantId = tenantId });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Не вдалося перемкнути організацію.");

        SaveToken(result.Token, true);
        return result;
    }

    public async Task<RegisterResultDto> RegisterAsync(string email, string password, string companyName, string fullName)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/auth/register", new { Email = email.Trim().ToLowerInvariant(), Password = password, CompanyName = companyName.Trim(), FullName = fullName.Trim() });
        var response = await _http.SendAsync(request);
        
        // Read before the status check because both branches parse this same string, and a success
        // body can take two different shapes.
        var raw = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            ApiResponse? problem = null;
            if (!IsHtmlResponse(raw))
            {
                try
                {
                    problem = JsonSerializer.Deserialize<ApiResponse>(raw, JsonOptions);
                }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(problem?.Message))
            {
                throw new InvalidOperationException(problem.Message);
            }

            var readableError = await ReadSafeErrorMessageAsync(response, raw);
            throw new InvalidOperationException(readableError);
        }

        // Parse OK response safely
        try
        {
            // A success body flagged for email verification returns without a token, so the user
            // is not signed in yet.
            var apiResponse = JsonSerializer.Deserialize<ApiResponse>(raw, JsonOptions);
            if (apiResponse?.RequireEmailVerification == true)
            {
                return new RegisterResultDto(
                    RequireEmailVerification: true,
                    Email: apiResponse.Email ?? email,
                    Message: apiResponse.Message,
                    AuthData: null
                );
            }

            // Otherwise the same text is read as an AuthResponseDto and its token is persisted; a
            // failure in either parse falls to the verification-style default result below.
            var authResult = JsonSerializer.Deserialize<AuthResponseDto>(raw, JsonOptions);
            if (authResult != null)
            {
                SaveToken(authResult.Token, true);
                return new RegisterResultDto(
                    RequireEmailVerification: false,
                    Email: authResult.Email,
                    Message: null,
                    AuthData: authResult
                );
            }
        }
        catch { }

        // Fallback default to requireEmailVerification
        return new RegisterResultDto(
            RequireEmailVerification: true,
            Email: email,
            Message: "Код надіслано на вашу пошту.",
            AuthData: null
        );
    }

    public async Task<AuthResponseDto> VerifyEmailCodeAsync(string email, string code, int? targetTenantId = null, bool rememberMe = true)
    {
        // The code is trimmed, and the tenant and remember fields match LoginAsync, so a
        // successful confirmation signs the user in the same way.
        using var request = CreateRequest(HttpMethod.Post, "api/auth/confirm-email", new { Email = email.Trim().ToLowerInvariant(), Code = code.Trim(), TargetTenantId = targetTenantId, RememberMe = rememberMe });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Некоректна відповідь сервера.");

        SaveToken(result.Token, rememberMe);
        return result;
    }

    /// <summary>
    /// Returns nothing; success is signalled only by the absence of an exception.
    /// </summary>
    public async Task ResendCodeAsync(string email)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/auth/resend-code", new { Email = email.Trim().ToLowerInvariant() });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// Normalizes the email like the other auth calls and only reports failure through an
    /// exception.
    /// </summary>
    public async Task ForgotPasswordAsync(string email)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/auth/forgot-password", new { Email = email.Trim().ToLowerInvariant() });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// A successful reset returns a token, so the user ends up signed in, persisted according to
    /// rememberMe.
    /// </summary>
    public async Task<AuthResponseDto> ResetPasswordAsync(string email, string code, string newPassword, bool rememberMe = true)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/auth/reset-password", new 
        { 
            Email = email.Trim().ToLowerInvariant(), 
            Code = code.Trim(),
            NewPassword = newPassword,
            RememberMe = rememberMe
        });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Некоректна відповідь сервера.");

        SaveToken(result.Token, rememberMe);
        return result;
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // Relies on the current bearer token to identify the user; the stored token is left
        // unchanged.
        using var request = CreateRequest(HttpMethod.Post, "api/auth/change-password", new 
        { 
            CurrentPassword = currentPassword, 
            NewPassword = newPassword 
        });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    public async Task<UserProfileResponseDto> GetProfileAsync()
    {
        using var request = CreateRequest(HttpMethod.Get, "api/auth/profile");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        // A null deserialization result is turned into an exception instead of a null profile.
        var profile = await response.Content.ReadFromJsonAsync<UserProfileResponseDto>(JsonOptions)
                      ?? throw new InvalidOperationException("Не вдалося отримати профіль.");
        return profile;
    }

    public async Task<AuthResponseDto> UpdateProfileAsync(string fullName, string? companyName)
    {
        // A null companyName stays null in the JSON body instead of becoming an empty string.
        using var request = CreateRequest(HttpMethod.Put, "api/auth/profile", new 
        { 
            FullName = fullName.Trim(), 
            CompanyName = companyName?.Trim() 
        });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Некоректна відповідь сервера.");

        // The server issues a new token after the update, and it is persisted whatever rememberMe
        // was chosen at login.
        SaveToken(result.Token, true);
        return result;
    }

    public async Task DeleteAccountAsync()
    {
        // The local token is kept after deletion, so clearing it is left to the caller, for
        // example through ClearToken.
        using var request = CreateRequest(HttpMethod.Delete, "api/auth/account");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    public async Task<AuthResponseDto> RestoreAccountAsync()
    {
        // POST with no body; the reply's token replaces the current one and is persisted.
        using var request = CreateRequest(HttpMethod.Post, "api/auth/restore-account");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Некоректна відповідь сервера.");

        SaveToken(result.Token, true);
        return result;
    }

    public async Task<AuthResponseDto> GoogleLoginAsync(string idToken, string? companyName = null, int? targetTenantId = null, bool rememberMe = true)
    {
        // Only the identity token is trimmed; companyName is sent exactly as given.
        using var request = CreateRequest(HttpMethod.Post, "api/auth/google", new
        {
            IdToken = idToken.Trim(),
            CompanyName = companyName,
            TargetTenantId = targetTenantId,
            RememberMe = rememberMe
        });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var result = await response.Content.ReadFromJsonAsync<AuthResponseDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Некоректна відповідь Google авторизації.");

        SaveToken(result.Token, rememberMe);
        return result;
    }

    /// <summary>
    /// Any non-success status or unreadable body yields an empty list, so callers cannot tell an
    /// error from an empty team; network exceptions from SendAsync still propagate.
    /// </summary>
    public async Task<List<TeamMemberResponseDto>> GetTeamMembersAsync()
    {
        using var request = CreateRequest(HttpMethod.Get, "api/team");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            return new List<TeamMemberResponseDto>();
        }

        try
        {
            return await response.Content.ReadFromJsonAsync<List<TeamMemberResponseDto>>(JsonOptions) 
                   ?? new List<TeamMemberResponseDto>();
        }
        catch
        {
            return new List<TeamMemberResponseDto>();
        }
    }

    public async Task AddTeamMemberAsync(string fullName, string email, string password, int role)
    {
        // Role is sent as its integer value; the member gets the given password directly.
        using var request = CreateRequest(HttpMethod.Post, "api/team", new
        {
            FullName = fullName.Trim(),
            Email = email.Trim().ToLowerInvariant(),
            Password = password,
            Role = role
        });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    public async Task ToggleUserStatusAsync(int userId)
    {
        // PUT with no body, so the new status is decided on the server side.
        using var request = CreateRequest(HttpMethod.Put, $"api/team/{userId}/toggle-status");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    public async Task DeleteTeamMemberAsync(int userId)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"api/team/{userId}");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// Same failure handling as GetTeamMembersAsync: any error becomes an empty list.
    /// </summary>
    public async Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync()
    {
        using var request = CreateRequest(HttpMethod.Get, "api/billing/plans");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            return new List<SubscriptionPlanDto>();
        }

        try
        {
            return await response.Content.ReadFromJsonAsync<List<SubscriptionPlanDto>>(JsonOptions) 
                   ?? new List<SubscriptionPlanDto>();
        }
        catch
        {
            return new List<SubscriptionPlanDto>();
        }
    }

    public async Task<SubscriptionStatusDto> GetSubscriptionStatusAsync()
    {
        using var request = CreateRequest(HttpMethod.Get, "api/billing/status");
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var status = await response.Content.ReadFromJsonAsync<SubscriptionStatusDto>(JsonOptions)
                     ?? throw new InvalidOperationException("Не вдалося отримати статус підписки.");
        return status;
    }

    public async Task<CreateInvoiceResponseDto> CreateSubscriptionInvoiceAsync(string planId, int periodType)
    {
        // PeriodType is passed as an integer code, and the invoice returned must not be null.
        using var request = CreateRequest(HttpMethod.Post, "api/billing/create-invoice", new { PlanId = planId, PeriodType = periodType });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }

        var invoice = await response.Content.ReadFromJsonAsync<CreateInvoiceResponseDto>(JsonOptions)
                      ?? throw new InvalidOperationException("Не вдалося створити рахунок на оплату.");
        return invoice;
    }

    public async Task SimulatePaymentAsync(string invoiceId)
    {
        // Posts only the invoice id; the outcome is reported solely by success or exception.
        using var request = CreateRequest(HttpMethod.Post, "api/billing/simulate-payment", new { InvoiceId = invoiceId });
        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ReadSafeErrorMessageAsync(response);
            throw new InvalidOperationException(errorMessage);
        }
    }

    /// <summary>
    /// Blank content is not HTML; for example "  &lt;!DOCTYPE html&gt;" matches after TrimStart,
    /// any text containing "&lt;body" or "&lt;head" matches, and "{\"message\":\"x\"}" does not.
    /// </summary>
    private static bool IsHtmlResponse(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        var trimmed = content.TrimStart();
        return trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("<body", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("<head", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Status codes 503, 502, 504 and 429 return fixed wording before the body is read; the other
    /// statuses try, in order, blank or HTML detection, a JSON message, then tag-stripped text.
    /// </summary>
    private static async Task<string> ReadSafeErrorMessageAsync(HttpResponseMessage response, string? preloadedRaw = null)
    {
        try
        {
            // Check well-known status codes for clean local feedback
            if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                return "Сервер тимчасово перевантажений або проводить оновлення (HTTP 503). Зачекайте кілька секунд і спробуйте знову.";
            
            if (response.StatusCode == System.Net.HttpStatusCode.BadGateway || response.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
                return "Не вдалося встановити зв'язок із сервером (HTTP 502/504). Перевірте інтернет або зачекайте хвилину.";

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return "Забагато запитів поспіль. Будь ласка, зачекайте 1 хвилину перед наступною спробою.";

            // A body already read by the caller is reused, so the content is not read a second
            // time.
            var raw = preloadedRaw ?? await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(raw) || IsHtmlResponse(raw))
            {
                // The numeric status is shown, for example an empty 500 reply gives a message
                // containing "HTTP 500".
                return $"Помилка сервера (HTTP {(int)response.StatusCode}). Будь ласка, спробуйте пізніше.";
            }

            try
            {
                // JSON that parses but has no message, such as {"title":"x"}, continues to the
                // plain-text path and is returned as its raw text.
                var apiResponse = JsonSerializer.Deserialize<ApiResponse>(raw, JsonOptions);
                if (!string.IsNullOrWhiteSpace(apiResponse?.Message))
                    return apiResponse.Message;
            }
            catch
            {
                // Not a valid JSON, handle as HTML or plain text
            }

            // Non-greedy tag stripping; since "." does not match newlines, a tag split across
            // lines stays in place, and text longer than 250 characters is replaced by a generic
            // status message.
            var cleaned = Regex.Replace(raw, "<.*?>", string.Empty).Trim();
            return cleaned.Length > 250 ? $"Помилка сервера (HTTP {(int)response.StatusCode})." : cleaned;
        }
        catch
        {
            // Any failure while reading or processing the body still produces a message carrying
            // the status code instead of an exception.
            return $"Не вдалося з'єднатися із сервером (HTTP {(int)response.StatusCode})";
        }
    }
}

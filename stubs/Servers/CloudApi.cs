// Stand-in for the program's cloud API, sign-in part (api/auth/*) and its health check (api/sync/health): not the
// real service, a plain one that lets the program run. E-mail codes are written to standard output. Errors come as
// {message}; an unknown or revoked token gets 401 with an empty body.
namespace Servers;

public static class CloudApi
{
    public record LoginRequest(string? Email, string? Password, int? TargetTenantId, bool RememberMe);
    public record RegisterRequest(string? Email, string? Password, string? CompanyName, string? FullName);
    public record ConfirmRequest(string? Email, string? Code, int? TargetTenantId, bool RememberMe);
    public record EmailRequest(string? Email);
    public record ResetRequest(string? Email, string? Code, string? NewPassword, bool RememberMe);
    public record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);
    public record ProfileRequest(string? FullName, string? CompanyName);
    public record SwitchRequest(int TenantId);

    private const int DeletionDays = 60;
    private const string ShortPassword = "Пароль повинен містити щонайменше 6 символів.";

    public static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    /// <summary>Runs <paramref name="handler"/> under the store's lock for the token's session, or answers 401 with no body.</summary>
    public static IResult Authed(HttpContext ctx, CloudStore s, Func<User, Tenant, Membership, IResult> handler)
    {
        lock (s.Gate)
            return s.Resolve(CloudStore.TokenOf(ctx)) is { } x ? handler(x.User, x.Tenant, x.Membership) : Results.StatusCode(401);
    }

    private static string Norm(string? email) => (email ?? "").Trim().ToLowerInvariant();

    private static int? DaysLeft(Tenant t) =>
        t.DeletionScheduledAt is DateTime d ? Math.Max(0, (int)Math.Ceiling((d - DateTime.UtcNow).TotalDays)) : null;

    private static List<object> TenantsOf(CloudStore s, User u) => s.Data.Memberships.Where(m => m.UserId == u.Id).Select(m =>
    {
        var t = s.Data.Tenants.First(x => x.Id == m.TenantId);
        var plan = BillingApi.ActivePlan(t);
        return (object)new
        {
            tenantId = t.Id, tenantExternalId = t.ExternalId, tenantName = t.Name, databaseName = t.DatabaseName, role = m.Role,
            isActive = m.IsActive, planId = plan?.Id, isLifetime = false, subscriptionExpiresAt = plan == null ? null : t.PaidUntil,
            maxCompanies = plan?.MaxCompanies ?? 1, isPendingDeletion = t.DeletionScheduledAt != null,
            deletionScheduledAt = t.DeletionScheduledAt, deletionDaysLeft = DaysLeft(t)
        };
    }).ToList();

    private static IResult AuthResponse(CloudStore s, User u, Tenant t, Membership m, string token) => Results.Json(new
    {
        token, email = u.Email, fullName = u.FullName, tenantName = t.Name, tenantDb = t.DatabaseName, role = m.Role,
        userExternalId = u.ExternalId, tenantExternalId = t.ExternalId, connectionString = t.ConnectionString,
        availableTenants = TenantsOf(s, u), isPendingDeletion = t.DeletionScheduledAt != null,
        deletionScheduledAt = t.DeletionScheduledAt, deletionDaysLeft = DaysLeft(t)
    });

    /// <summary>Signs the user in to the asked tenant, else the last one used, else the first they may enter.</summary>
    private static IResult SignIn(CloudStore s, User u, int? targetTenantId)
    {
        var mine = s.Data.Memberships.Where(m => m.UserId == u.Id).ToList();
        var m = targetTenantId is int id ? mine.FirstOrDefault(x => x.TenantId == id)
            : mine.FirstOrDefault(x => x.TenantId == u.LastTenantId && x.IsActive) ?? mine.FirstOrDefault(x => x.IsActive);
        if (m is not { IsActive: true }) return Error(403, "Доступ до організації закрито або ваш обліковий запис у ній заблоковано.");
        u.LastTenantId = m.TenantId;
        m.LastActiveAt = DateTime.UtcNow;
        var token = s.IssueToken(u.Id, m.TenantId);
        s.Save();
        return AuthResponse(s, u, s.Data.Tenants.First(t => t.Id == m.TenantId), m, token);
    }

    private static IResult SendEmailCode(CloudStore s, User u, int status)
    {
        u.EmailCode = CloudStore.NewCode();
        s.Save();
        Console.WriteLine($"[email] code for {u.Email}: {u.EmailCode}");
        return Results.Json(new { message = $"Код підтвердження надіслано на {u.Email}.", requireEmailVerification = true, email = u.Email }, statusCode: status);
    }

    public static void MapCloudApi(this WebApplication app)
    {
        app.MapGet("/api/sync/health", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/api/auth/register", async (RegisterRequest r, CloudStore s, TenantDatabases dbs) =>
        {
            var email = Norm(r.Email);
            if (!email.Contains('@')) return Error(400, "Вкажіть коректну електронну пошту.");
            if ((r.Password ?? "").Length < 6) return Error(400, ShortPassword);
            if (string.IsNullOrWhiteSpace(r.FullName) || string.IsNullOrWhiteSpace(r.CompanyName)) return Error(400, "Вкажіть ПІБ та назву організації.");
            lock (s.Gate)
            {
                var existing = s.FindUser(email);
                if (existing is { EmailConfirmed: true }) return Error(409, "Користувач з такою поштою вже зареєстрований.");
                if (existing != null)
                {
                    existing.FullName = r.FullName.Trim();
                    existing.PasswordHash = CloudStore.HashPassword(r.Password!);
                    return SendEmailCode(s, existing, 200);
                }
            }

            (string Database, string ConnectionString) db;
            try { db = await dbs.CreateAsync(); }
            catch (Exception ex) { return Error(500, "Не вдалося створити базу даних організації: " + ex.Message); }

            lock (s.Gate)
            {
                var user = new User { Id = s.Data.Users.Select(x => x.Id).DefaultIfEmpty().Max() + 1, Email = email, FullName = r.FullName.Trim(), PasswordHash = CloudStore.HashPassword(r.Password!) };
                var tenant = new Tenant { Id = s.Data.Tenants.Select(x => x.Id).DefaultIfEmpty().Max() + 1, Name = r.CompanyName.Trim(), DatabaseName = db.Database, ConnectionString = db.ConnectionString };
                s.Data.Users.Add(user);
                s.Data.Tenants.Add(tenant);
                s.Data.Memberships.Add(new Membership { UserId = user.Id, TenantId = tenant.Id, Role = 1 });
                return SendEmailCode(s, user, 200);
            }
        });

        app.MapPost("/api/auth/confirm-email", (ConfirmRequest r, CloudStore s) =>
        {
            lock (s.Gate)
            {
                var u = s.FindUser(Norm(r.Email));
                if (u?.EmailCode == null || u.EmailCode != r.Code?.Trim()) return Error(400, "Невірний код підтвердження.");
                u.EmailConfirmed = true;
                u.EmailCode = null;
                return SignIn(s, u, r.TargetTenantId);
            }
        });

        app.MapPost("/api/auth/resend-code", (EmailRequest r, CloudStore s) =>
        {
            lock (s.Gate)
            {
                var u = s.FindUser(Norm(r.Email));
                if (u == null) return Error(404, "Користувача з такою поштою не знайдено.");
                if (u.EmailConfirmed) return Error(400, "Пошту вже підтверджено.");
                return SendEmailCode(s, u, 200);
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest r, CloudStore s) =>
        {
            lock (s.Gate)
            {
                var u = s.FindUser(Norm(r.Email));
                if (u == null || !CloudStore.VerifyPassword(r.Password ?? "", u.PasswordHash)) return Error(401, "Невірна електронна пошта або пароль.");
                if (!u.EmailConfirmed) return SendEmailCode(s, u, 403);
                return SignIn(s, u, r.TargetTenantId);
            }
        });

        app.MapPost("/api/auth/forgot-password", (EmailRequest r, CloudStore s) =>
        {
            lock (s.Gate)
            {
                if (s.FindUser(Norm(r.Email)) is { } u)
                {
                    u.ResetCode = CloudStore.NewCode();
                    s.Save();
                    Console.WriteLine($"[email] password reset code for {u.Email}: {u.ResetCode}");
                }
                return Results.Json(new { message = "Якщо такий обліковий запис існує, код надіслано на пошту." });
            }
        });

        app.MapPost("/api/auth/reset-password", (ResetRequest r, CloudStore s) =>
        {
            lock (s.Gate)
            {
                var u = s.FindUser(Norm(r.Email));
                if (u?.ResetCode == null || u.ResetCode != r.Code?.Trim()) return Error(400, "Невірний код відновлення.");
                if ((r.NewPassword ?? "").Length < 6) return Error(400, ShortPassword);
                u.PasswordHash = CloudStore.HashPassword(r.NewPassword!);
                u.ResetCode = null;
                u.EmailConfirmed = true;
                return SignIn(s, u, null);
            }
        });

        app.MapPost("/api/auth/change-password", (ChangePasswordRequest r, HttpContext ctx, CloudStore s) => Authed(ctx, s, (u, t, m) =>
        {
            if (!CloudStore.VerifyPassword(r.CurrentPassword ?? "", u.PasswordHash)) return Error(400, "Поточний пароль невірний.");
            if ((r.NewPassword ?? "").Length < 6) return Error(400, ShortPassword);
            u.PasswordHash = CloudStore.HashPassword(r.NewPassword!);
            s.Save();
            return Results.Json(new { message = "Пароль змінено." });
        }));

        app.MapGet("/api/auth/profile", (HttpContext ctx, CloudStore s) => Authed(ctx, s, (u, t, m) => Results.Json(new
        {
            email = u.Email, fullName = u.FullName, companyName = t.Name, role = m.Role, isOwner = m.Role == 1,
            availableTenants = TenantsOf(s, u), isPendingDeletion = t.DeletionScheduledAt != null,
            deletionScheduledAt = t.DeletionScheduledAt, deletionDaysLeft = DaysLeft(t)
        })));

        app.MapPut("/api/auth/profile", (ProfileRequest r, HttpContext ctx, CloudStore s) => Authed(ctx, s, (u, t, m) =>
        {
            if (string.IsNullOrWhiteSpace(r.FullName)) return Error(400, "Вкажіть ваше ім'я / ПІБ.");
            u.FullName = r.FullName.Trim();
            // Only the Owner renames the organisation.
            if (m.Role == 1 && !string.IsNullOrWhiteSpace(r.CompanyName)) t.Name = r.CompanyName.Trim();
            s.Save();
            return AuthResponse(s, u, t, m, CloudStore.TokenOf(ctx)!);
        }));

        app.MapDelete("/api/auth/account", (HttpContext ctx, CloudStore s) => Authed(ctx, s, (u, t, m) =>
        {
            if (m.Role != 1) return Error(403, "Лише власник може видалити організацію.");
            t.DeletionScheduledAt = DateTime.UtcNow.AddDays(DeletionDays);
            s.Save();
            return Results.Json(new { message = $"Організацію буде видалено через {DeletionDays} днів." });
        }));

        app.MapPost("/api/auth/restore-account", (HttpContext ctx, CloudStore s) => Authed(ctx, s, (u, t, m) =>
        {
            if (m.Role != 1) return Error(403, "Лише власник може скасувати видалення організації.");
            t.DeletionScheduledAt = null;
            s.Save();
            return AuthResponse(s, u, t, m, CloudStore.TokenOf(ctx)!);
        }));

        app.MapPost("/api/auth/switch-tenant", (SwitchRequest r, HttpContext ctx, CloudStore s) => Authed(ctx, s, (u, t, m) => SignIn(s, u, r.TenantId)));

        // A Google ID token can't be checked here.
        app.MapPost("/api/auth/google", () => Error(400, "Вхід через Google у цьому середовищі недоступний."));
    }
}

// Stand-in for the program's cloud API, team part (api/team): the members of the signed-in organisation; only its
// Owner adds, blocks/unblocks and removes them, and an Owner's membership is not changed here.
namespace Servers;

public static class TeamApi
{
    public record AddMemberRequest(string? FullName, string? Email, string? Password, int Role);

    private const string OwnerOnly = "Лише власник організації може керувати командою.";

    public static void MapTeamApi(this WebApplication app)
    {
        app.MapGet("/api/team", (HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) => Results.Json(
            s.Data.Memberships.Where(x => x.TenantId == t.Id).Join(s.Data.Users, x => x.UserId, y => y.Id, (x, y) => new
            {
                id = y.Id, externalId = y.ExternalId, fullName = y.FullName, email = y.Email, role = x.Role,
                isActive = x.IsActive, createdAt = x.CreatedAt, lastActiveAt = x.LastActiveAt
            }))));

        app.MapPost("/api/team", (AddMemberRequest r, HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) =>
        {
            if (m.Role != 1) return CloudApi.Error(403, OwnerOnly);
            var email = (r.Email ?? "").Trim().ToLowerInvariant();
            if (!email.Contains('@') || string.IsNullOrWhiteSpace(r.FullName)) return CloudApi.Error(400, "Вкажіть ПІБ та електронну пошту співробітника.");
            if (r.Role is not (2 or 3)) return CloudApi.Error(400, "Оберіть роль: бухгалтер або спостерігач.");

            // A person who already has an account joins with it; otherwise an account is made with the given password.
            var member = s.FindUser(email);
            if (member != null && s.FindMembership(member.Id, t.Id) != null) return CloudApi.Error(409, "Цей користувач уже є в команді.");
            if (member == null)
            {
                if ((r.Password ?? "").Length < 6) return CloudApi.Error(400, "Пароль повинен містити щонайменше 6 символів.");
                member = new User { Id = s.Data.Users.Max(x => x.Id) + 1, Email = email, FullName = r.FullName.Trim(), PasswordHash = CloudStore.HashPassword(r.Password!), EmailConfirmed = true };
                s.Data.Users.Add(member);
            }
            s.Data.Memberships.Add(new Membership { UserId = member.Id, TenantId = t.Id, Role = r.Role });
            s.Save();
            return Results.Json(new { message = "Співробітника додано." });
        }));

        app.MapPut("/api/team/{userId:int}/toggle-status", (int userId, HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) =>
        {
            if (m.Role != 1) return CloudApi.Error(403, OwnerOnly);
            var target = s.FindMembership(userId, t.Id);
            if (target == null) return CloudApi.Error(404, "Співробітника не знайдено.");
            if (target.Role == 1) return CloudApi.Error(400, "Власника організації не можна заблокувати.");
            target.IsActive = !target.IsActive;
            s.Save();
            return Results.Json(new { message = target.IsActive ? "Доступ відновлено." : "Доступ заблоковано." });
        }));

        app.MapDelete("/api/team/{userId:int}", (int userId, HttpContext ctx, CloudStore s) => CloudApi.Authed(ctx, s, (u, t, m) =>
        {
            if (m.Role != 1) return CloudApi.Error(403, OwnerOnly);
            var target = s.FindMembership(userId, t.Id);
            if (target == null) return CloudApi.Error(404, "Співробітника не знайдено.");
            if (target.Role == 1) return CloudApi.Error(400, "Власника організації не можна вилучити.");
            s.Data.Memberships.Remove(target);
            s.Save();
            return Results.Json(new { message = "Співробітника вилучено." });
        }));
    }
}

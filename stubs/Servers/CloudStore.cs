// Stand-in for the cloud API's own account store: users, tenants (organisations), memberships with roles
// (Owner = 1, Accountant = 2, Viewer = 3), invoices and the tokens it issued, kept in one JSON file
// (<Servers:DataDir>/store.json). A token is an opaque random string mapped to a user and a tenant.
using System.Security.Cryptography;
using System.Text.Json;

namespace Servers;

public sealed class User
{
    public int Id { get; set; }
    public Guid ExternalId { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool EmailConfirmed { get; set; }
    public string? EmailCode { get; set; }
    public string? ResetCode { get; set; }
    public int? LastTenantId { get; set; }
}

public sealed class Tenant
{
    public int Id { get; set; }
    public Guid ExternalId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string ConnectionString { get; set; } = "";
    public DateTime? DeletionScheduledAt { get; set; }
    public string? PlanId { get; set; }
    public DateTime? PaidUntil { get; set; }
}

public sealed class Membership
{
    public int UserId { get; set; }
    public int TenantId { get; set; }
    public int Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastActiveAt { get; set; }
}

public sealed class Invoice
{
    public string Id { get; set; } = "";
    public int TenantId { get; set; }
    public string PlanId { get; set; } = "";
    public int PeriodType { get; set; }
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PaidAt { get; set; }
}

public sealed record Session(int UserId, int TenantId);

public sealed class StoreData
{
    public List<User> Users { get; set; } = new();
    public List<Tenant> Tenants { get; set; } = new();
    public List<Membership> Memberships { get; set; } = new();
    public List<Invoice> Invoices { get; set; } = new();
    public Dictionary<string, Session> Tokens { get; set; } = new();
}

/// <summary>Callers hold <see cref="Gate"/> while they read or change <see cref="Data"/> and call Save.</summary>
public sealed class CloudStore
{
    private readonly string _file;
    public object Gate { get; } = new();
    public StoreData Data { get; }

    public CloudStore(IConfiguration config)
    {
        var dir = config["Servers:DataDir"] is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Servers.Stub");
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, "store.json");
        Data = File.Exists(_file) ? JsonSerializer.Deserialize<StoreData>(File.ReadAllText(_file))! : new StoreData();
    }

    public void Save()
    {
        File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(Data));
        File.Move(_file + ".tmp", _file, true);
    }

    public User? FindUser(string email) => Data.Users.FirstOrDefault(u => u.Email == email);
    public Membership? FindMembership(int userId, int tenantId) => Data.Memberships.FirstOrDefault(m => m.UserId == userId && m.TenantId == tenantId);

    public string IssueToken(int userId, int tenantId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Data.Tokens[token] = new Session(userId, tenantId);
        return token;
    }

    /// <summary>Bearer header, or the access_token query that SignalR sends on WebSockets.</summary>
    public static string? TokenOf(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
            : ctx.Request.Query["access_token"].FirstOrDefault();
    }

    /// <summary>The session's user, tenant and active membership, or null when the token is unknown or no longer valid.</summary>
    public (User User, Tenant Tenant, Membership Membership)? Resolve(string? token)
    {
        if (token == null || !Data.Tokens.TryGetValue(token, out var s)) return null;
        var user = Data.Users.FirstOrDefault(u => u.Id == s.UserId);
        var tenant = Data.Tenants.FirstOrDefault(t => t.Id == s.TenantId);
        var membership = FindMembership(s.UserId, s.TenantId);
        if (user == null || tenant == null || membership is not { IsActive: true }) return null;
        membership.LastActiveAt = DateTime.UtcNow;
        return (user, tenant, membership);
    }

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    public static bool VerifyPassword(string password, string stored)
    {
        var parts = stored.Split(':');
        if (parts.Length != 2) return false;
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
    }

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}

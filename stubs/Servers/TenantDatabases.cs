// Stand-in for the cloud API's tenant provisioning: a new organisation gets its own PostgreSQL database and a login
// role owning it on the local server (admin connection: Servers:PostgresAdmin). The program builds the schema itself.
using System.Security.Cryptography;
using Npgsql;

namespace Servers;

public sealed class TenantDatabases(IConfiguration config)
{
    private readonly string _admin = config["Servers:PostgresAdmin"] ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";

    /// <summary>Creates the role and the database; returns the database name and the connection string for the program.</summary>
    public async Task<(string Database, string ConnectionString)> CreateAsync()
    {
        // Names and password are made here from [0-9a-f] only; the password still goes in as a parameter.
        var name = "tenant_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        await using var conn = new NpgsqlConnection(_admin);
        await conn.OpenAsync();
        await using (var cmd = new NpgsqlCommand("SELECT set_config('servers.pw', @pw, false)", conn))
        {
            cmd.Parameters.AddWithValue("pw", password);
            await cmd.ExecuteNonQueryAsync();
        }
        await using (var cmd = new NpgsqlCommand($"DO $$ BEGIN EXECUTE format('CREATE ROLE {name} LOGIN PASSWORD %L', current_setting('servers.pw')); END $$", conn))
            await cmd.ExecuteNonQueryAsync();
        await using (var cmd = new NpgsqlCommand($"CREATE DATABASE {name} OWNER {name}", conn))
            await cmd.ExecuteNonQueryAsync();

        var admin = new NpgsqlConnectionStringBuilder(_admin);
        var tenant = new NpgsqlConnectionStringBuilder { Host = admin.Host, Port = admin.Port, Database = name, Username = name, Password = password };
        return (name, tenant.ConnectionString);
    }
}

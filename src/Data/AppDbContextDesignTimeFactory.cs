/*
 * Builds AppDbContext instances in two ways. AppDbContextDesignTimeFactory serves EF Core
 * design-time tooling: it uses a fixed local PostgreSQL connection string and no tenant provider.
 * DynamicTenantDbContextFactory serves runtime: on every call it takes the current organisation's
 * connection string from TenantProvider. It refuses to work without a cloud tenant session and
 * tightens timeouts, TLS and retries. Both factories direct migrations to the assembly that
 * contains AppDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using System;

namespace ElbeDor.Data;

public class AppDbContextDesignTimeFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();

        // The fixed connection string lets the tools build a context without any signed-in tenant.
        // MigrationsAssembly names AppDbContext's own assembly as the home of migrations.
        optionsBuilder.UseNpgsql("Host=127.0.0.1;Port=5432;Database=buh_migrations_dummy;Username=postgres;Password=dummy",
            b => b.MigrationsAssembly(typeof(AppDbContext).Assembly.GetName().Name));

        // The tenant provider argument is null here, so this context carries no tenant.
        return new AppDbContext(optionsBuilder.Options, null);
    }
}

/// <summary>
/// Фабрика контекстів БД, що будує рядок підключення поточної організації через _tenantProvider.
/// </summary>
public class DynamicTenantDbContextFactory : Microsoft.EntityFrameworkCore.IDbContextFactory<AppDbContext>
{
    private readonly ElbeDor.Services.TenantProvider _tenantProvider;

    public DynamicTenantDbContextFactory(ElbeDor.Services.TenantProvider tenantProvider)
    {
        _tenantProvider = tenantProvider;
    }

    public AppDbContext CreateDbContext()
    {
        // Якщо користувач ще не авторизований, ми не можемо отримати рядок підключення з Хмари.
        if (!_tenantProvider.HasCloudTenant)
        {
            throw new System.InvalidOperationException("Сесію організації не знайдено або термін дії авторизації минув. Будь ласка, виконайте вхід у хмару.");
        }

        var optionsBuilder = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<AppDbContext>();
        
        // Timeout = 5s, CommandTimeout = 10s, разом із повторними спробами підключення.
        var builder = new Npgsql.NpgsqlConnectionStringBuilder(_tenantProvider.GetPostgresConnectionString())
        {
            Timeout = 5,
            CommandTimeout = 10
        };

        // A connection string that asks for no TLS or optional TLS is raised to Require. Every
        // other mode, including Allow, is kept as supplied.
        if (builder.SslMode == Npgsql.SslMode.Disable || builder.SslMode == Npgsql.SslMode.Prefer)
        {
            builder.SslMode = Npgsql.SslMode.Require;
        }

        optionsBuilder.UseNpgsql(builder.ConnectionString, npgsqlOptions =>
        {
            // Allows at most 2 retries, on Npgsql's default transient errors only, because null
            // adds no extra codes. Each delay is capped at 2 seconds.
            npgsqlOptions.EnableRetryOnFailure(maxRetryCount: 2, maxRetryDelay: System.TimeSpan.FromSeconds(2), errorCodesToAdd: null);
            npgsqlOptions.MigrationsAssembly(typeof(AppDbContext).Assembly.GetName().Name);
        });

        return new AppDbContext(optionsBuilder.Options, _tenantProvider);
    }

    /// <summary>
    /// CreateDbContext runs before the Task is created, so a missing tenant throws directly from
    /// this call rather than as a faulted task. The cancellation token is not read.
    /// </summary>
    public System.Threading.Tasks.Task<AppDbContext> CreateDbContextAsync(System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult(CreateDbContext());
}

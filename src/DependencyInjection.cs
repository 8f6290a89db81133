using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Infrastructure.Data;
using MeldaLix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddDbContext<ApplicationDbContext>(options =>
        {
            // SQL Server can't run everywhere; the in-memory provider stands in for it when UseInMemoryDatabase is true.
            if (configuration.GetValue<bool>("UseInMemoryDatabase"))
                options.UseInMemoryDatabase(configuration.GetValue("InMemoryDatabaseName", "MeldaLix")!);
            else
                options.UseSqlServer(configuration.GetConnectionString("DefaultConnection"));
        });
        services.AddScoped<IApplicationDbContext>(provider => provider.GetRequiredService<ApplicationDbContext>());
        services.AddScoped<ITenantContext, TenantContext>();
        services.AddScoped<IPasswordHasher, PasswordHasher>();
        services.AddScoped<ApplicationDbContextInitialiser>();

        return services;
    }

    /// <summary>
    /// Creates and seeds the database at startup, in a scope whose tenant context bypasses the tenant filter
    /// so that the seeder sees every organization's rows.
    /// </summary>
    public static async Task InitialiseDatabaseAsync(this IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
    {
        using var scope = serviceProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<ITenantContext>().BypassTenantFilter = true;

        var initialiser = scope.ServiceProvider.GetRequiredService<ApplicationDbContextInitialiser>();
        await initialiser.InitialiseAsync();
        await initialiser.SeedAsync();

        await StartupAdminPermissionsBootstrapper.EnsureModulesAndAdminPermissionsAsync(
            scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(),
            scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(StartupAdminPermissionsBootstrapper)),
            cancellationToken);
    }
}

/*
 * Registers the infrastructure layer and runs the startup database setup.
 * AddInfrastructureServices picks the EF Core provider from configuration, binds each settings
 * section to its options type, and maps application interfaces to implementations, nearly all of
 * them scoped so that one scope shares one context and one tenant context. InitialiseDatabaseAsync
 * works in its own scope: it switches that scope's tenant context to bypass filtering, runs the
 * initialiser's InitialiseAsync and then SeedAsync, and only then runs the admin-permissions
 * bootstrapper.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Infrastructure.Data;
using MeldaLix.Infrastructure.Identity;
using MeldaLix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.AppSettings;

namespace MeldaLix.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Returns the same collection, so the call can be chained.
    /// </summary>
    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services, IConfiguration configuration)
    {
        // When InMemoryDatabaseName is unset the name defaults to MeldaLix; contexts built with
        // the same name share one in-memory store.
        services.AddDbContext<ApplicationDbContext>(options =>
        {
            // SQL Server can't run everywhere; the in-memory provider stands in for it when UseInMemoryDatabase is true.
            if (configuration.GetValue<bool>("UseInMemoryDatabase"))
                options.UseInMemoryDatabase(configuration.GetValue("InMemoryDatabaseName", "MeldaLix")!);
            else
                options.UseSqlServer(configuration.GetConnectionString("DefaultConnection"));
        });
        // The factory returns the scoped ApplicationDbContext itself, so code that asks for the
        // interface and code that asks for the class share one instance and one change tracker per
        // scope.
        services.AddScoped<IApplicationDbContext>(provider => provider.GetRequiredService<ApplicationDbContext>());
        // Scoped, so a flag set on one instance, as InitialiseDatabaseAsync sets
        // BypassTenantFilter, holds only inside that scope.
        services.AddScoped<ITenantContext, TenantContext>();
        services.AddScoped<IPasswordHasher, PasswordHasher>();
        services.AddScoped<ApplicationDbContextInitialiser>();

        // Each options type binds the section named after it, so renaming one of these classes
        // also changes the section it reads.
        services.Configure<JwtOptions>(configuration.GetSection(nameof(JwtOptions)));
        services.Configure<EmailSettings>(configuration.GetSection(nameof(EmailSettings)));
        services.Configure<FileStorageSettings>(configuration.GetSection(nameof(FileStorageSettings)));
        services.Configure<BucketSettings>(configuration.GetSection(nameof(BucketSettings)));
        services.Configure<InviteSettings>(configuration.GetSection(nameof(InviteSettings)));

        // Identity, tokens, MFA, profile and sessions
        services.AddHttpContextAccessor();
        services.AddAuthorization();
        services.AddScoped<IUser, CurrentUser>();
        services.AddScoped<IIdentityService, JwtIdentityService>();
        services.AddScoped<IJwtTokenService, JwtTokenService>();
        services.AddScoped<IAuthenticatorService, AuthenticatorService>();
        services.AddScoped<IProfileService, ProfileService>();
        services.AddScoped<ICurrentOrganizationIdProvider, CurrentOrganizationIdProvider>();
        services.AddScoped<ICurrentUserContextService, CurrentUserContextService>();
        services.AddScoped<ISessionSettingsService, SessionSettingsService>();
        services.AddScoped<IInviteLinkGenerator, InviteLinkGenerator>();
        services.AddHostedService<InactivityTimeoutBackgroundService>();

        // E-mail and file storage: Google Cloud Storage when a bucket is configured, else the local folder
        services.AddScoped<IEmailService, MimeKitEmailService>();
        // The check runs once, at registration: a non-empty BucketSettings:BucketName at startup
        // selects cloud storage, and an empty or missing name selects the local store.
        if (!string.IsNullOrEmpty(configuration["BucketSettings:BucketName"]))
            services.AddScoped<IFileStorageService, GoogleCloudStorageService>();
        else
            services.AddScoped<IFileStorageService, LocalFileStorageService>();

        // Settings imports
        services.AddScoped<ISettingsBulkImportService, SettingsBulkImportService>();
        services.AddScoped<IFeeScheduleImportService, FeeScheduleImportService>();
        services.AddScoped<IZipGeoMappingImportService, ZipGeoMappingImportService>();

        // AR analysis: the diagnostics are scoped, so the MER calculation records into the instance the pipeline began
        services.AddScoped<IArAnalysisPipelineService, ArAnalysisPipelineService>();
        services.AddScoped<IArAnalysisPipelineResumer, ArAnalysisPipelineResumer>();
        services.AddScoped<IArAnalysisFileService, ArAnalysisFileService>();
        services.AddScoped<IArNoPayDenialService, ArNoPayDenialService>();
        services.AddScoped<IArPriorityTierService, ArPriorityTierService>();
        services.AddScoped<IArSessionEventLogger, ArSessionEventLogger>();
        services.AddScoped<IArCalculationDiagnostics, ArCalculationDiagnostics>();
        services.AddScoped<IArAnalysisSessionOrganizationResolver, ArAnalysisSessionOrganizationResolver>();
        services.AddScoped<IPipelineProgressNotifier, LoggingPipelineProgressNotifier>();
        services.AddScoped<IArDryRunService, ArDryRunService>();
        // One fee-schedule resolution: the dry run asks it through the interface, the MER calculation through the class
        services.AddScoped<FeeScheduleSelectionService>();
        // This follows the IApplicationDbContext pattern: the interface resolves to the class's
        // scoped instance rather than to a second instance.
        services.AddScoped<IFeeScheduleSelectionService>(sp => sp.GetRequiredService<FeeScheduleSelectionService>());
        services.AddScoped<IArMerCalculationService, ArMerCalculationService>();

        // Reports
        services.AddScoped<IArAnalysisReportService, ArAnalysisReportService>();
        services.AddScoped<IArAnalysisPdfReportService, ArAnalysisPdfReportService>();

        return services;
    }

    /// <summary>
    /// Creates and seeds the database at startup, in a scope whose tenant context bypasses the tenant filter
    /// so that the seeder sees every organization's rows.
    /// </summary>
    public static async Task InitialiseDatabaseAsync(this IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
    {
        // Disposing the scope when the method ends also disposes the context and the other scoped
        // services it created.
        using var scope = serviceProvider.CreateScope();
        // The flag is set before anything else is resolved here, so every service in this scope
        // that receives ITenantContext gets this instance with the flag already on.
        scope.ServiceProvider.GetRequiredService<ITenantContext>().BypassTenantFilter = true;

        var initialiser = scope.ServiceProvider.GetRequiredService<ApplicationDbContextInitialiser>();
        await initialiser.InitialiseAsync();
        await initialiser.SeedAsync();

        // The bootstrapper runs after SeedAsync on the same scope's context, and the cancellation
        // token reaches only this call.
        await StartupAdminPermissionsBootstrapper.EnsureModulesAndAdminPermissionsAsync(
            scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(),
            scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(StartupAdminPermissionsBootstrapper)),
            cancellationToken);
    }
}

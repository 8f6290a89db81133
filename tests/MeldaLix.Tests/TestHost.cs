using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure;
using MeldaLix.Infrastructure.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaLix.Tests;

/// <summary>Builds the program's host the way Program.cs does, on a fresh in-memory database.</summary>
public static class TestHost
{
    public static WebApplication Create(IDictionary<string, string?>? settings = null, string? contentRoot = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = contentRoot ?? Directory.CreateTempSubdirectory("meldalix-").FullName,
        });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["UseInMemoryDatabase"] = "true",
            ["InMemoryDatabaseName"] = Guid.NewGuid().ToString(),
        });
        if (settings != null) builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddInfrastructureServices(builder.Configuration);
        return builder.Build();
    }

    /// <summary>The program's host with its local file store in the temp content root.</summary>
    public static WebApplication CreateWithFileStore()
    {
        var dir = Directory.CreateTempSubdirectory("meldalix-").FullName;
        return Create(new Dictionary<string, string?> { ["FileStorageSettings:BasePath"] = dir }, dir);
    }

    /// <summary>A caller's scope whose tenant is the given organization.</summary>
    public static IServiceScope TenantScope(this IServiceProvider services, Guid? organizationId)
    {
        var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ITenantContext>().CurrentOrganizationId = organizationId;
        return scope;
    }

    /// <summary>Builds and seeds the host, as the program's start does.</summary>
    public static async Task<WebApplication> CreateSeededAsync(IDictionary<string, string?>? settings = null, string? contentRoot = null)
    {
        var app = Create(settings, contentRoot);
        await app.Services.InitialiseDatabaseAsync();
        return app;
    }

    /// <summary>A scope whose context sees every organization's rows.</summary>
    public static (IServiceScope Scope, ApplicationDbContext Db) OpenDb(this IServiceProvider services)
    {
        var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ITenantContext>().BypassTenantFilter = true;
        return (scope, scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>Stores the intake in file storage (none leaves the key naming a missing file) and adds a session of the organization pointing at it.</summary>
    public static async Task<Guid> NewSessionAsync(WebApplication app, Guid organizationId, byte[]? intake, Action<ARAnalysisSession>? set = null)
    {
        using var scope = app.Services.TenantScope(organizationId);
        var id = Guid.NewGuid();
        var key = intake == null ? $"ARAnalysis/{id}/Missing.xlsx"
            : (await scope.ServiceProvider.GetRequiredService<IFileStorageService>().UploadAsync(new MemoryStream(intake), "Intake.xlsx", null, $"ARAnalysis/{id}")).Key;
        var session = new ARAnalysisSession { Id = id, OrganizationId = organizationId, SourceType = "Excel", UploadedAt = DateTimeOffset.UtcNow, IntakeFileName = "Intake.xlsx", IntakeFileStoragePath = key };
        set?.Invoke(session);
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        db.ARAnalysisSessions.Add(session);
        await db.SaveChangesAsync();
        return id;
    }
}

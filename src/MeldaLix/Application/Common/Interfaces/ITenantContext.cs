namespace MeldaLix.Application.Common.Interfaces;

/// <summary>The tenant the ApplicationDbContext query filters apply to in the current scope.</summary>
public interface ITenantContext
{
    Guid? CurrentOrganizationId { get; set; }
    bool BypassTenantFilter { get; set; }
}

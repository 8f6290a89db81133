using MeldaLix.Application.Common.Interfaces;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// One instance per scope: whoever sets the tenant and the ApplicationDbContext that filters by it share it.
/// </summary>
public class TenantContext : ITenantContext
{
    public Guid? CurrentOrganizationId { get; set; }
    public bool BypassTenantFilter { get; set; }
}

namespace MeldaLix.Domain.Entities;

/// <summary>Links a provider to one of the entities it works for.</summary>
public class EntityProviderLink
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EntityId { get; set; }
    public Guid EntityProviderId { get; set; }
    public DateTime CreatedAt { get; set; }
    public EntityProvider EntityProvider { get; set; } = null!;
}

namespace MeldaLix.Domain.Entities;

/// <summary>Links a location to one of the entities that use it.</summary>
public class EntityLocationLink
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EntityId { get; set; }
    public Guid EntityLocationId { get; set; }
    public DateTime CreatedAt { get; set; }
    public EntityLocation EntityLocation { get; set; } = null!;
}

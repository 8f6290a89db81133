/*
 * An organization's location with a name, type, optional address and POS code, and an active flag.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class EntityLocation
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string LocationName { get; set; } = string.Empty;
    public LocationType LocationType { get; set; }
    public string? PhysicalAddress { get; set; }
    public string? PosCode { get; set; }
    public bool IsActive { get; set; }
}

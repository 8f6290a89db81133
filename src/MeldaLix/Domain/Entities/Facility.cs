/*
 * A facility of one entity within an organization: its name and type, an optional address, ZIP and
 * PosCode, and an active flag.
 */
namespace MeldaLix.Domain.Entities;

public class Facility
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EntityId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FacilityType { get; set; } = string.Empty;
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? ZipCode { get; set; }
    public string? PosCode { get; set; }
    public bool IsActive { get; set; }
}

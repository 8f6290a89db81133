/*
 * A billing entity of an organization: legal name, optional DBA, group NPI, tax id, type,
 * specialties, optional facility and contact details, and status.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class Entity
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string LegalName { get; set; } = string.Empty;
    public string? Dba { get; set; }
    public string GroupNpi { get; set; } = string.Empty;
    public string TaxId { get; set; } = string.Empty;
    public EntityType Type { get; set; }
    /// <summary>
    /// Starts empty; the display labels of these values live in LookupLabels.Specialties.
    /// </summary>
    public List<Specialty> Specialties { get; set; } = new();
    public string? StateLicensedFacilityType { get; set; }
    public string? OtherTypeDescription { get; set; }
    public string? ContactName { get; set; }
    public string? ContactRole { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public EntityStatus Status { get; set; }
}

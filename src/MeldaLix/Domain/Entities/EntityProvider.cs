/*
 * Stores one provider of an organization: name, Npi, optional Ssn, credential, provider type,
 * optional primary specialty and active flag, plus the EntityProviderLink rows that tie it to
 * entities.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class EntityProvider
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string ProviderName { get; set; } = string.Empty;
    public string Npi { get; set; } = string.Empty;
    public string? Ssn { get; set; }
    public ProviderCredential Credential { get; set; }
    public ProviderType ProviderType { get; set; }
    public Specialty? PrimarySpecialty { get; set; }
    public bool IsActive { get; set; }
    public ICollection<EntityProviderLink> EntityLinks { get; set; } = new List<EntityProviderLink>();
}

/*
 * Carries an identifier and the owning organization's identifier, nothing more.
 */
namespace MeldaLix.Domain.Entities;

public class FacilityPlanParticipation
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
}

/*
 * Holds an identifier and the identifier of the organization it belongs to.
 */
namespace MeldaLix.Domain.Entities;

public class EntityPlanParticipation
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
}

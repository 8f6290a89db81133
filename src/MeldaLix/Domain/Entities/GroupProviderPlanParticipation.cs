using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>A group provider's participation in a plan; a null provider means the plan as a whole.</summary>
public class GroupProviderPlanParticipation
{
    public Guid Id { get; set; }
    public Guid? EntityProviderId { get; set; }
    public Guid PlanId { get; set; }
    public Plan? Plan { get; set; }
    public ParticipationStatus ParticipationStatus { get; set; }
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public ParticipationSource Source { get; set; }
    public bool IsActive { get; set; }
}

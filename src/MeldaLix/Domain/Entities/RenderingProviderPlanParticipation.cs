/*
 * Records a provider's participation status for a plan or payer, with an optional effective
 * period, the status source and an active flag.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class RenderingProviderPlanParticipation
{
    public Guid Id { get; set; }
    public Guid EntityProviderId { get; set; }
    public EntityProvider EntityProvider { get; set; } = null!;
    /// <summary>
    /// Both PayerId and PlanId are nullable, so a row may name a payer, a plan, both or neither.
    /// </summary>
    public Guid? PayerId { get; set; }
    public Guid? PlanId { get; set; }
    public Plan? Plan { get; set; }
    public ParticipationStatus ParticipationStatus { get; set; }
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public ParticipationSource Source { get; set; }
    public bool IsActive { get; set; }
}

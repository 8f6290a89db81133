/*
 * One row of the table that decides which fee schedule prices a claim: it matches responsible and
 * primary payer types and plan types, provider participation, payer category, state, place of
 * service, modifier and an optional effective period, and it names the fee schedule applied and
 * the MER calculation scope.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class FeeScheduleApplicabilityRule
{
    public Guid Id { get; set; }
    public int SortOrder { get; set; }
    public string RuleSetName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ResponsiblePayerEntityType { get; set; } = string.Empty;
    public PlanCategory? ResponsiblePlanType { get; set; }
    public string PrimaryPayerEntityType { get; set; } = string.Empty;
    public PlanCategory? PrimaryPlanType { get; set; }
    public ProviderParticipation ProviderParticipation { get; set; }
    public ApplicabilityPayerCategory PayerCategory { get; set; }
    public ApplicabilityFeeScheduleApplied FeeScheduleApplied { get; set; }
    public MerCalculationScope MerCalculationScope { get; set; }
    public string? State { get; set; }
    public string? PlaceOfService { get; set; }
    public string? Modifier { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    /// <summary>
    /// ArMerCalculationService uses this as the first term of a line's factor and counts null as 1.
    /// </summary>
    public decimal? MultiplierPct { get; set; }
    /// <summary>
    /// New rules start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/*
 * A plan of an organization, optionally under a payer. It holds the plan's name, state, aliases
 * and ID prefix; its category, type, product and funding; whether OonBenefits apply; typical
 * copay, deductible, OopMax and the plan and patient responsibility percentages; initial,
 * resubmission and appeal timely filing days; flags; and status.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class Plan
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Nullable, so a plan can exist without a payer.
    /// </summary>
    public Guid? PayerId { get; set; }
    public Payer? Payer { get; set; }
    public string PlanName { get; set; } = string.Empty;
    public string? State { get; set; }
    public string? Aliases { get; set; }
    public string? PlanIdPrefix { get; set; }
    public PlanCategory PlanCategory { get; set; }
    public PlanType PlanType { get; set; }
    public PlanProduct? PlanProduct { get; set; }
    public PlanFunding? PlanFunding { get; set; }
    public bool OonBenefits { get; set; }
    public decimal? TypicalCopay { get; set; }
    public decimal? PlanResponsibilityPct { get; set; }
    public decimal? PatientResponsibilityPct { get; set; }
    public decimal? TypicalDeductible { get; set; }
    public decimal? OopMax { get; set; }
    public int? TimelyFilingInitialDays { get; set; }
    public int? TimelyFilingResubmissionDays { get; set; }
    public int? TimelyFilingAppealDays { get; set; }
    public bool ProviderParticipationApplicable { get; set; }
    public bool IsUnclassified { get; set; }
    public PayerStatus Status { get; set; }
}

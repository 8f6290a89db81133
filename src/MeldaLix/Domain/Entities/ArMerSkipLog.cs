/*
 * Persists one MER calculation diagnostic for a session. It records the claim, CPT, modifier and
 * categorization context, a reason and impact enum, a required message, and an optional suggested
 * action.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>A persisted MER calculation diagnostic (a skipped claim, line or modifier).</summary>
public class ArMerSkipLog
{
    public Guid Id { get; set; }
    public Guid ArAnalysisSessionId { get; set; }
    public Guid OrganizationId { get; set; }
    public string? ClientClaimId { get; set; }
    public string? CptHcpcs { get; set; }
    public string? Modifiers { get; set; }
    public string? PayerEntityType { get; set; }
    public string? PlanCategory { get; set; }
    public string? ProviderParticipation { get; set; }
    public string? ServiceState { get; set; }
    public ArMerSkipReason Reason { get; set; }
    public ArMerSkipImpact Impact { get; set; }
    /// <summary>
    /// Non-nullable, so it defaults to the empty string rather than null.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    public string? SuggestedAction { get; set; }
}

/*
 * Describes one skipped MER calculation: the reason and its impact, plus the claim, line and payer
 * dimensions that led to the skip.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>One MER skip diagnostic, persisted as an ArMerSkipLog.</summary>
public record ArDiagnosticEntry
{
    public ArMerSkipReason Reason { get; init; }
    public ArMerSkipImpact Impact { get; init; }
    public string? ClientClaimId { get; init; }
    public string? CptHcpcs { get; init; }
    public string? Modifiers { get; init; }
    public string? PayerEntityType { get; init; }
    public string? PlanCategory { get; init; }
    public string? ProviderParticipation { get; init; }
    public string? ServiceState { get; init; }
    /// <summary>
    /// Defaults to an empty string when not set, unlike the other text fields, which default to
    /// null.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    public string? SuggestedAction { get; init; }
}

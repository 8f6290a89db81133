namespace MeldaLix.Application.Common.Models;

/// <summary>Per-step claim counts, stored as JSON in ARAnalysisSession.ResolutionSummaryJson.</summary>
public record ResolutionSummaryDto(
    StepResolutionSummary? DataValidation,
    StepResolutionSummary? ClaimIntegrity,
    StepResolutionSummary? Payer,
    StepResolutionSummary? Plan,
    StepResolutionSummary? ProviderParticipation);

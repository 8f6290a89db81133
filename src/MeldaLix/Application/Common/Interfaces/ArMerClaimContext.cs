namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Claim-level inputs of the MER calculation, taken from the claim's first intake row.</summary>
public record ArMerClaimContext(
    string PlanCategory,
    bool IsOon,
    decimal OonBenefitsPct,
    string State,
    string? ZipCode,
    string? Pos,
    Guid OrganizationId,
    DateTime? ServiceDate,
    decimal? CommercialMultiplier,
    bool IsCommercialIn,
    Guid SessionId,
    string? PayerEntityType,
    string ClientClaimId);

using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Claim dimensions matched against the fee-schedule applicability rules and schedules.</summary>
public record FeeScheduleSelectionRequest(
    string ResponsiblePayerEntityType,
    PlanCategory? ResponsiblePlanType,
    string? PrimaryPayerEntityType,
    PlanCategory? PrimaryPlanType,
    string ProviderParticipation,
    string ServiceState,
    string BillingType,
    string? ServiceZip,
    int? Year,
    int? Quarter,
    string? PlaceOfService,
    string? Modifier,
    DateTime? ServiceDate,
    string ClientClaimId);

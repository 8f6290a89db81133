namespace MeldaLix.Application.Common.Models;

/// <summary>Facility participation workbook row: one (facility, payer, plan) combo awaiting IN/OON.</summary>
public record FacilityParticipationPendingRowDto(
    string FacilityName,
    string PrimaryPayerName,
    string? PlanName,
    string? PlanIdPrefix,
    string? PlanType,
    string DosRange,
    string ParticipationStatus,
    string Status);

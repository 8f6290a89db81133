namespace MeldaLix.Application.Common.Models;

/// <summary>A line of a claim whose header fields differ between its lines (conflicts workbook row).</summary>
public record ClaimIntegrityConflictRowDto(
    string ClientClaimId,
    string ClientEntityName,
    string BillingProviderName,
    string RenderingProviderName,
    string PatientName,
    string PatientDob,
    string DateOfService,
    string PrimaryPayerName,
    string? PrimaryPlanName,
    string? SecondaryPayerName,
    string? SecondaryPlanName,
    string LocationName,
    string? ConflictReason);

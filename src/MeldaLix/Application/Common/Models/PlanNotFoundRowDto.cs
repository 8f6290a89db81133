namespace MeldaLix.Application.Common.Models;

/// <summary>Plan-NotFound workbook row.</summary>
public record PlanNotFoundRowDto(string PrimaryPayerName, string? PlanName, string? PlanId, string ClientClaimId, string Status);

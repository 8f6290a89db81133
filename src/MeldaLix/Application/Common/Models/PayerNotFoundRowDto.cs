namespace MeldaLix.Application.Common.Models;

/// <summary>Payer-NotFound workbook row.</summary>
public record PayerNotFoundRowDto(string PrimaryPayerName, string ClientClaimId, string Status);

namespace MeldaLix.Application.Common.Models;

/// <summary>Rendering-provider participation workbook row: one (provider, payer, plan) combo awaiting IN/OON.</summary>
public record RenderingProviderParticipationPendingRowDto(
    string RenderingProviderName,
    string PrimaryPayerName,
    string? PlanName,
    string? PlanState,
    string? PlanIdPrefix,
    string? PlanType,
    string DosRange,
    string ParticipationStatus)
{
    /// <summary>"provider|payer|plan", each part trimmed and lower-cased: the key of the session's participation status map.</summary>
    public string ParticipationComboKey =>
        $"{Normalize(RenderingProviderName)}|{Normalize(PrimaryPayerName)}|{Normalize(PlanName)}";

    private static string Normalize(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();
}

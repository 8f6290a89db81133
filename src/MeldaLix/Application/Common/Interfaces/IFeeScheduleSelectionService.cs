namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Resolves the applicability rule and fee schedule for a claim, and looks up CPT fees in it.</summary>
public interface IFeeScheduleSelectionService
{
    /// <summary>Null when no applicability rule matches the request.</summary>
    Task<FeeScheduleSelectionResult?> ResolveFeeScheduleAsync(FeeScheduleSelectionRequest request, CancellationToken cancellationToken);

    Task<CptFeeResult> GetCptFeeAsync(
        Guid feeScheduleId,
        string cptCode,
        string? modifier,
        string? zip,
        decimal units,
        CancellationToken cancellationToken,
        decimal? ruleMultiplierPct = null);
}

/// <summary>Result of a CPT fee lookup in a fee schedule; Fee is the line fee times units and the rule multiplier.</summary>
public record CptFeeResult(bool Found, decimal Fee);

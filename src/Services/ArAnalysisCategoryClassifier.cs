using MeldaLix.Domain.Entities;

namespace MeldaLix.Infrastructure.Services;

public static class ArAnalysisCategoryClassifier
{
    /// <summary>
    /// True when the claim's date of service parses and lies before the cutoff. Claims without a
    /// usable date are not treated as high charged balances.
    /// </summary>
    public static bool IsHighChargedBalance(ArAnalysisClaimDetail claim, DateTime cutoff) =>
        DateTime.TryParse(claim.DateOfService, out var dos) && dos < cutoff;
}

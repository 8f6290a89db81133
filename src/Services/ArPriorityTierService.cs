using MeldaLix.Application.Common.Interfaces;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Maps a claim's underpayment amount to a Low / Mid / High tier using tunable
/// thresholds.
///
/// Boundary semantics: Low if amount &lt; LowMidBound; Mid if
/// LowMidBound &lt;= amount &lt;= MidHighBound; else High. Checked in order with
/// a single else so overlapping ranges never produce a null or double tier.
/// </summary>
public class ArPriorityTierService : IArPriorityTierService
{
    public ArPriorityTierResult GetPriorityTier(
        decimal claimUnderpaymentAmount,
        ArPriorityTierThresholds? thresholds = null)
    {
        // Null thresholds fall back to the shared defaults, and that rule version is reported.
        var resolved = thresholds ?? ArPriorityTierThresholds.Default;

        string tier;
        // For example, with bounds 100 and 500, 99.99 is Low, 100 and 500 are Mid, and 500.01 is
        // High. If LowMidBound exceeds MidHighBound, no amount is Mid.
        if (claimUnderpaymentAmount < resolved.LowMidBound)
            tier = "Low";
        else if (claimUnderpaymentAmount <= resolved.MidHighBound)
            tier = "Mid";
        else
            tier = "High";

        return new ArPriorityTierResult(tier, claimUnderpaymentAmount, resolved.RuleVersionApplied);
    }
}

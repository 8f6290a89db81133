/*
 * Maps a claim's underpayment amount to a Low, Mid or High priority tier.
 */
namespace MeldaLix.Application.Common.Interfaces;

public interface IArPriorityTierService
{
    ArPriorityTierResult GetPriorityTier(decimal claimUnderpaymentAmount, ArPriorityTierThresholds? thresholds = null);
}

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>PriorityTier is "Low", "Mid" or "High".</summary>
public record ArPriorityTierResult(string PriorityTier, decimal ClaimUnderpaymentAmount, string RuleVersionApplied);

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Low below LowMidBound, Mid from LowMidBound through MidHighBound, High above.</summary>
public record ArPriorityTierThresholds(decimal LowMidBound, decimal MidHighBound, string RuleVersionApplied)
{
    /// <summary>Insurance collection priority: Low under $10,000, High above $50,000 (as the PDF report states).</summary>
    public static ArPriorityTierThresholds Default { get; } = new(10_000m, 50_000m, nameof(Default));

    /// <summary>Patient balance priority: Low under $1,000, High above $5,000 (as the PDF report states).</summary>
    public static ArPriorityTierThresholds PatientBalanceDefault { get; } = new(1_000m, 5_000m, nameof(PatientBalanceDefault));
}

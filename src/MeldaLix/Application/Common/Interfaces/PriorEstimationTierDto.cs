namespace MeldaLix.Application.Common.Interfaces;

/// <summary>A null ToMonths means the tier has no upper bound.</summary>
public record PriorEstimationTierDto(
    string Label,
    int FromMonths,
    int? ToMonths,
    decimal FeePct);

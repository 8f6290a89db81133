namespace MeldaLix.Application.Common.Interfaces;

/// <summary>The fee schedule chosen for a request, with the matched rule's multiplier.</summary>
public record FeeScheduleSelectionResult(Guid FeeScheduleId, string? ScheduleCode, decimal? RuleMultiplierPct);

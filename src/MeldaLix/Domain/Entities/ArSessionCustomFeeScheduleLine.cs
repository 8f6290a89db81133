using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>A custom fee-schedule line uploaded for one AR analysis session.</summary>
public class ArSessionCustomFeeScheduleLine
{
    public Guid Id { get; set; }
    public Guid ArAnalysisSessionId { get; set; }
    public CustomFeeScheduleScope Scope { get; set; }
    public string Cpt { get; set; } = string.Empty;
    public string? Modifier { get; set; }
    public decimal Fee { get; set; }
}

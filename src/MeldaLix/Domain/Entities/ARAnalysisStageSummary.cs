using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>Counts recorded when a pipeline stage finishes or pauses; a stage may have several, newest by CreatedAt.</summary>
public class ARAnalysisStageSummary
{
    public Guid Id { get; set; }
    public Guid ARAnalysisSessionId { get; set; }
    public ArAnalysisPipelineStage Stage { get; set; }
    public int? RowsAnalyzed { get; set; }
    public int? RowsFlagged { get; set; }
    public int? RowsCorrected { get; set; }
    public int? RowsFinalized { get; set; }
    public int? ItemsNotFound { get; set; }
    public int? ItemsAdded { get; set; }
    public int? ItemsProcessed { get; set; }
    public string? JsonExtras { get; set; }
    /// <summary>Set on creation; the pipeline never assigns it but reads the newest summary by it.</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public ARAnalysisSession Session { get; set; } = null!;
}

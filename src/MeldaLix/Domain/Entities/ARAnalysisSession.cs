/*
 * Persists one AR analysis session: who uploaded which intake and when, its status and current
 * stage, the storage paths of the generated issue workbooks, JSON blobs of per-session decisions,
 * per-step validation statuses, fee schedule application choices and the computed recovery totals.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>One AR analysis run over an uploaded intake workbook, with its pipeline state and totals.</summary>
public class ARAnalysisSession
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string? SessionName { get; set; }
    public string? PracticeName { get; set; }
    /// <summary>
    /// Non-nullable, so it defaults to the empty string rather than null.
    /// </summary>
    public string SourceType { get; set; } = string.Empty;
    public Guid UploadedByUserId { get; set; }
    public DateTimeOffset UploadedAt { get; set; }
    public ArAnalysisSessionStatus SessionStatus { get; set; }
    /// <summary>
    /// Free text, kept separately from the SessionStatus enum.
    /// </summary>
    public string? CurrentStage { get; set; }

    public string? IntakeFileName { get; set; }
    public string? IntakeFileStoragePath { get; set; }
    /// <summary>JSON list of the practice-management source files ({ FileName }).</summary>
    public string? PmSourceFilesJson { get; set; }
    public int? TotalRowCount { get; set; }
    /// <summary>
    /// Storage paths of the per-step issue workbooks, one for each of conflicts, payer, plan,
    /// provider and facility participation, and data validation errors.
    /// </summary>
    public string? ConflictFileStoragePath { get; set; }
    public string? PayerNotFoundFileStoragePath { get; set; }
    public string? PlanNotFoundFileStoragePath { get; set; }
    public string? ProviderParticipationNotFoundFileStoragePath { get; set; }
    public string? FacilityParticipationNotFoundFileStoragePath { get; set; }
    public string? DataValidationErrorsFileStoragePath { get; set; }

    /// <summary>
    /// These columns hold serialized JSON, so they must be deserialized before use and
    /// re-serialized after any change.
    /// </summary>
    public string? ExcludedClaimIdsJson { get; set; }
    public string? ConflictingClaimIdsJson { get; set; }
    public int? ConflictsDetectedCount { get; set; }
    /// <summary>
    /// Keys follow RenderingProviderParticipationPendingRowDto.ParticipationComboKey. For example,
    /// " Dr A ", "Payer" and a null plan become "dr a|payer|".
    /// </summary>
    public string? ProviderParticipationStatusMapJson { get; set; }
    public string? ProviderParticipationOonClaimIdsJson { get; set; }
    public string? FacilityParticipationStatusMapJson { get; set; }
    public string? ResolutionSummaryJson { get; set; }
    /// <summary>JSON list of the ArAnalysisPipelineStage names the user has acknowledged (see StageAcknowledgmentHelper).</summary>
    public string? AcknowledgedStagesJson { get; set; }

    /// <summary>
    /// Each pipeline step has its own status, independent of SessionStatus.
    /// </summary>
    public ArValidationStepStatus PayerValidationStatus { get; set; }
    public ArValidationStepStatus PlanValidationStatus { get; set; }
    public ArValidationStepStatus ProviderParticipationValidationStatus { get; set; }
    public ArValidationStepStatus FacilityParticipationValidationStatus { get; set; }
    public ArValidationStepStatus CategorizationStatus { get; set; }
    public ArValidationStepStatus ValueCalculationStatus { get; set; }
    public ArValidationStepStatus UnderpaymentStatus { get; set; }
    public ArValidationStepStatus RecoveryCalculationStatus { get; set; }

    public FeeScheduleApplicationMode FsApplicationMode { get; set; }
    /// <summary>
    /// Nullable, so a fee schedule mode can be stored without a strategy or a Medicare multiplier.
    /// </summary>
    public CommercialInStrategy? CommercialInStrategy { get; set; }
    public decimal? CommercialMedicareMultiplierPct { get; set; }
    public decimal? HistoricalCollectionRatePct { get; set; }

    /// <summary>
    /// Computed totals of the analysis; each stays null until a value is stored.
    /// </summary>
    public int? ClaimsPassedCount { get; set; }
    public decimal? TotalUnderpayment { get; set; }
    public int? UnderbilledClaimCount { get; set; }
    public decimal? TotalUnderbilledAmount { get; set; }
    public decimal? MaxPotentialRecovery { get; set; }
    public decimal? RiskAdjustedRecovery { get; set; }
    public string? ContingencyFeeScheduleJson { get; set; }
    public string? ClaimCategoryBreakdownJson { get; set; }
    public string? UnderpaymentByPriorityJson { get; set; }

    /// <summary>Manual recovery estimate: when it was made and its contingency tiers (JSON: Label, FromMonths, ToMonths, FeePct).</summary>
    public DateTimeOffset? RecoveryEstimatedAt { get; set; }
    public string? EstimationContingencyFeesJson { get; set; }
    /// <summary>
    /// Same figures as CompanyMaxServiceRevenue and CompanyAdjustedServiceRevenue in
    /// PriorEstimationDto.
    /// </summary>
    public decimal? CompanyMaxServiceRevenue { get; set; }
    public decimal? CompanyAdjustedServiceRevenue { get; set; }

    /// <summary>
    /// Binds the User navigation to UploadedByUserId. Without it, EF Core convention would look for
    /// a UserId key and could add a shadow column.
    /// </summary>
    [ForeignKey(nameof(UploadedByUserId))]
    public User? User { get; set; }

    /// <summary>
    /// Starts as an empty list, so events can be added to a new session without a null check.
    /// </summary>
    public ICollection<ARAnalysisSessionEvent> SessionEvents { get; set; } = new List<ARAnalysisSessionEvent>();
}

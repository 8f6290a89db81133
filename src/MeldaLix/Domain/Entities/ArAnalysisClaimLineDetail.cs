/*
 * Stores one CPT/HCPCS service line of an analyzed claim: intake amounts, the fee schedule code
 * used, MER values with optional 50th to 95th percentile figures, underpayment against FS, allowed
 * and OON, and the line's denial category.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>Per-CPT-line result of an AR analysis claim.</summary>
public class ArAnalysisClaimLineDetail
{
    public Guid Id { get; set; }
    /// <summary>
    /// Foreign key to the owning ArAnalysisClaimDetail, reached through ClaimDetail.
    /// </summary>
    public Guid ClaimDetailId { get; set; }
    public Guid OrganizationId { get; set; }
    public int SourceRowIndex { get; set; }
    public string CptHcpcs { get; set; } = string.Empty;
    public string? Modifiers { get; set; }
    public decimal Units { get; set; }
    public decimal BilledAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal? AllowedAmount { get; set; }
    public decimal? AdjustmentAmount { get; set; }
    public decimal? PatientResponsibility { get; set; }

    public string? FeeScheduleCode { get; set; }
    public decimal CptMerFs { get; set; }
    public decimal CptMerAllowed { get; set; }
    public decimal? CptMerOonAdjusted { get; set; }
    /// <summary>
    /// The percentile columns are nullable, so a line without percentile data keeps null rather
    /// than 0.
    /// </summary>
    public decimal? CptMerFs50th { get; set; }
    public decimal? CptMerFs60th { get; set; }
    public decimal? CptMerFs70th { get; set; }
    public decimal? CptMerFs75th { get; set; }
    public decimal? CptMerFs80th { get; set; }
    public decimal? CptMerFs85th { get; set; }
    public decimal? CptMerFs90th { get; set; }
    public decimal? CptMerFs95th { get; set; }
    public decimal CptUnderpaymentFs { get; set; }
    public decimal CptUnderpaymentAllowed { get; set; }
    /// <summary>
    /// The OON underpayment is nullable, matching CptMerOonAdjusted, while the FS and allowed
    /// underpayments are not.
    /// </summary>
    public decimal? CptUnderpaymentOon { get; set; }
    public NoPayDenialCategory NoPayDenialCategory { get; set; }

    /// <summary>
    /// null! only silences the nullable warning; EF Core fills the navigation when it is loaded.
    /// </summary>
    public ArAnalysisClaimDetail ClaimDetail { get; set; } = null!;
}

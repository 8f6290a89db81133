/*
 * Holds one line's expected payment under the fee-schedule, allowed and out-of-network bases, with
 * fee-schedule percentile values and the underpayment on each basis.
 */
namespace MeldaLix.Application.Common.Interfaces;

/// <summary>MER values of one CPT line.</summary>
public record ArMerCptLineResult
{
    public string? FeeScheduleCode { get; init; }
    public decimal CptMerFs { get; init; }
    public decimal CptMerAllowed { get; init; }
    /// <summary>
    /// Null leaves the out-of-network basis unset for the line, while the fee-schedule and allowed
    /// values fall back to zero.
    /// </summary>
    public decimal? CptMerOonPlanBenefitsAdjusted { get; init; }
    public decimal? CptMerFs50th { get; init; }
    public decimal? CptMerFs60th { get; init; }
    public decimal? CptMerFs70th { get; init; }
    public decimal? CptMerFs75th { get; init; }
    public decimal? CptMerFs80th { get; init; }
    public decimal? CptMerFs85th { get; init; }
    public decimal? CptMerFs90th { get; init; }
    public decimal? CptMerFs95th { get; init; }
    public decimal CptUnderpaymentFs { get; init; }
    public decimal CptUnderpaymentAllowed { get; init; }
    public decimal? CptUnderpaymentOon { get; init; }
}

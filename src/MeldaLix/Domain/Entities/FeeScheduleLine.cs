/*
 * One priced code of a fee schedule: the CPT/HCPCS code with an optional ZIP and modifier, the
 * base fee, an optional Rv, optional percentile fees and a PC/TC indicator.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class FeeScheduleLine
{
    public Guid Id { get; set; }
    public Guid FeeScheduleId { get; set; }
    public string? Zip { get; set; }
    public string CptHcpcs { get; set; } = string.Empty;
    public string? Modifier { get; set; }
    public decimal FeeAmount { get; set; }
    public decimal? Rv { get; set; }
    /// <summary>
    /// ArMerCalculationService scales each percentile the same way as the line fee, and a null
    /// percentile stays null in its result.
    /// </summary>
    public decimal? Fee50th { get; set; }
    public decimal? Fee60th { get; set; }
    public decimal? Fee70th { get; set; }
    public decimal? Fee75th { get; set; }
    public decimal? Fee80th { get; set; }
    public decimal? Fee85th { get; set; }
    public decimal? Fee90th { get; set; }
    public decimal? Fee95th { get; set; }
    public PctcIndicator? PctcIndicator { get; set; }
}

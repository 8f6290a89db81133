/*
 * Header of a fee schedule: its code, a category with an optional fallback category, an optional
 * schedule it adopts, the state and geography it covers, billing type, calculation model with
 * multiplier percentage, status and its FeeScheduleLine rows.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class FeeSchedule
{
    public Guid Id { get; set; }
    public string ScheduleCode { get; set; } = string.Empty;
    public FeeScheduleCategory Category { get; set; }
    public FeeScheduleCategory? FallbackCategory { get; set; }
    public Guid? AdoptFeeScheduleId { get; set; }
    public string? State { get; set; }
    public FeeScheduleGeoType GeoType { get; set; }
    public string? GeoCode { get; set; }
    public string? GeoName { get; set; }
    public BillingType BillingType { get; set; }
    /// <summary>
    /// Both lists start empty, and a schedule may cover several years and quarters.
    /// </summary>
    public List<int> Years { get; set; } = new();
    public List<int> Quarters { get; set; } = new();
    public CalculationModel CalculationModel { get; set; }
    public decimal MultiplierPct { get; set; }
    public FeeScheduleStatus Status { get; set; }
    public string? Source { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public ICollection<FeeScheduleLine> Lines { get; set; } = new List<FeeScheduleLine>();
}

/*
 * One custom CPT line of an entity fee schedule, with its kind, optional modifier and relative
 * value, and fee. The FeeSchedule navigation is required.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class EntityFeeScheduleCustomLine
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EntityFeeScheduleId { get; set; }
    public EntityFeeSchedule FeeSchedule { get; set; } = null!;
    public EntityFeeScheduleLineKind Kind { get; set; }
    public string Cpt { get; set; } = string.Empty;
    public string? Modifier { get; set; }
    public decimal? RelativeValue { get; set; }
    public decimal Fee { get; set; }
}

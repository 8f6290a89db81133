/*
 * Holds an entity's fee schedule settings: billable and expected commercial IN strategies and
 * Medicare percents, each nullable, plus its custom CPT lines.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class EntityFeeSchedule
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EntityId { get; set; }
    public Entity Entity { get; set; } = null!;
    public CommercialInStrategy? BillableCommercialInStrategy { get; set; }
    public CommercialInStrategy? ExpectedCommercialInStrategy { get; set; }
    public decimal? BillableMedicarePercent { get; set; }
    public decimal? ExpectedMedicarePercent { get; set; }
    /// <summary>
    /// Starts empty, so custom lines can be added without a null check.
    /// </summary>
    public ICollection<EntityFeeScheduleCustomLine> CustomLines { get; set; } = new List<EntityFeeScheduleCustomLine>();
}

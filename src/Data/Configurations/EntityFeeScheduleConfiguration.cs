/*
 * Maps fee schedules to the EntityFeeSchedules table, one per Entity. The strategy enums are
 * stored as integers and the Medicare percentages as fixed-precision decimals.
 */
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MeldaLix.Infrastructure.Data.Configurations;

public class EntityFeeScheduleConfiguration : IEntityTypeConfiguration<EntityFeeSchedule>
{
    public void Configure(EntityTypeBuilder<EntityFeeSchedule> builder)
    {
        builder.ToTable("EntityFeeSchedules");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.BillableCommercialInStrategy)
            .HasConversion<int>();

        builder.Property(e => e.ExpectedCommercialInStrategy)
            .HasConversion<int>();

        // Precision 18, 4 allows up to 14 digits before the point and 4 after, for example
        // 123.4567.
        builder.Property(e => e.BillableMedicarePercent)
            .HasPrecision(18, 4);

        builder.Property(e => e.ExpectedMedicarePercent)
            .HasPrecision(18, 4);

        // Removing an Entity removes its fee schedule, and the custom-line mapping then cascades
        // to that schedule's lines.
        builder.HasOne<Entity>(e => e.Entity)
            .WithMany()
            .HasForeignKey(e => e.EntityId)
            .OnDelete(DeleteBehavior.Cascade);

        // The unique index limits each Entity to at most one fee schedule, so a second row with
        // the same EntityId is rejected.
        builder.HasIndex(e => e.EntityId).IsUnique();
    }
}

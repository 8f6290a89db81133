/*
 * Maps custom fee lines to the EntityFeeScheduleCustomLines table as children of a fee schedule.
 * The CPT code and fee are required, the modifier is optional, and Kind is stored as an integer.
 */
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MeldaLix.Infrastructure.Data.Configurations;

public class EntityFeeScheduleCustomLineConfiguration : IEntityTypeConfiguration<EntityFeeScheduleCustomLine>
{
    public void Configure(EntityTypeBuilder<EntityFeeScheduleCustomLine> builder)
    {
        builder.ToTable("EntityFeeScheduleCustomLines");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.Cpt)
            .HasMaxLength(20)
            .IsRequired();

        builder.Property(e => e.Modifier)
            .HasMaxLength(10);

        builder.Property(e => e.RelativeValue)
            .HasPrecision(18, 4);

        // Fee must be present and keeps four decimal places, the same scale as RelativeValue.
        builder.Property(e => e.Fee)
            .HasPrecision(18, 4)
            .IsRequired();

        builder.Property(e => e.Kind)
            .HasConversion<int>();

        // Lines appear in the schedule's CustomLines collection and are deleted when the schedule
        // is deleted.
        builder.HasOne<EntityFeeSchedule>(e => e.FeeSchedule)
            .WithMany(f => f.CustomLines)
            .HasForeignKey(e => e.EntityFeeScheduleId)
            .OnDelete(DeleteBehavior.Cascade);

        // Supports fetching one schedule's lines of a single Kind; it is not unique, so repeated
        // codes under one kind are allowed.
        builder.HasIndex(e => new { e.EntityFeeScheduleId, e.Kind });
        // Indexed for per-organization lookups, independent of the schedule link.
        builder.HasIndex(e => e.OrganizationId);
    }
}

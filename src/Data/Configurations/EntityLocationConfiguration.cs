/*
 * Maps entity locations to the EntityLocations table with bounded text columns, a required name
 * and organization, and LocationType stored as an integer.
 */
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MeldaLix.Infrastructure.Data.Configurations;

public class EntityLocationConfiguration : IEntityTypeConfiguration<EntityLocation>
{
    public void Configure(EntityTypeBuilder<EntityLocation> builder)
    {
        builder.ToTable("EntityLocations");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.LocationName)
            .HasMaxLength(500)
            .IsRequired();

        builder.Property(e => e.LocationType)
            .HasConversion<int>();

        builder.Property(e => e.PhysicalAddress)
            .HasMaxLength(1000);

        builder.Property(e => e.PosCode)
            .HasMaxLength(20);

        // This mapping declares no relationship, so OrganizationId is only a required column,
        // indexed below for filtering locations by organization.
        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.HasIndex(e => e.OrganizationId);
    }
}

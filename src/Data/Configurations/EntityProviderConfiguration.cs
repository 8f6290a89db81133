/*
 * Configures the EntityProvider entity for EF Core; its only rule is a non-unique index on
 * OrganizationId, so lookups by organization need not scan the table.
 */
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MeldaLix.Infrastructure.Data.Configurations;

public class EntityProviderConfiguration : IEntityTypeConfiguration<EntityProvider>
{
    public void Configure(EntityTypeBuilder<EntityProvider> builder)
    {
        // Serves queries by organization; the EntityProviderLocationManyToMany migration renames it.
        builder.HasIndex(e => e.OrganizationId);
    }
}

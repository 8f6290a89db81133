using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    public partial class EntityProviderLocationManyToMany : Migration
    {
        /// <summary>
        /// Reverts the many-to-many change: each provider and location keeps the organization from
        /// its earliest link by CreatedAt. The back-fills must run before the link tables are
        /// dropped, since those tables are their only source. Rows with no link are skipped by
        /// CROSS APPLY and keep whatever OrganizationId they already held.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ── Back-fill EntityProviders.OrganizationId from first junction row ──
            migrationBuilder.Sql(@"
UPDATE ep
SET ep.[OrganizationId] = l.[EntityId]
FROM [EntityProviders] ep
CROSS APPLY (
    SELECT TOP 1 epl.[EntityId]
    FROM [EntityProviderLinks] epl
    WHERE epl.[EntityProviderId] = ep.[Id]
    ORDER BY epl.[CreatedAt]
) l;", suppressTransaction: false);

            // ── Back-fill EntityLocations.OrganizationId from first junction row ──
            migrationBuilder.Sql(@"
UPDATE el
SET el.[OrganizationId] = l.[EntityId]
FROM [EntityLocations] el
CROSS APPLY (
    SELECT TOP 1 ell.[EntityId]
    FROM [EntityLocationLinks] ell
    WHERE ell.[EntityLocationId] = el.[Id]
    ORDER BY ell.[CreatedAt]
) l;", suppressTransaction: false);

            // ── Drop junction tables ──────────────────────────────────────────────
            migrationBuilder.DropTable(name: "EntityLocationLinks");
            // Dropping the link tables discards every link after the earliest, so a provider
            // linked to three organizations keeps only one.
            migrationBuilder.DropTable(name: "EntityProviderLinks");

            // ── Restore old column names ──────────────────────────────────────────
            migrationBuilder.RenameColumn(
                name: "OrganizationId",
                table: "EntityProviders",
                newName: "EntityId");

            // Only the index is renamed; its columns and definition are unchanged.
            migrationBuilder.RenameIndex(
                name: "IX_EntityProviders_OrganizationId",
                table: "EntityProviders",
                newName: "IX_EntityProviders_EntityId");

            migrationBuilder.RenameColumn(
                name: "OrganizationId",
                table: "EntityLocations",
                newName: "EntityId");

            migrationBuilder.RenameIndex(
                name: "IX_EntityLocations_OrganizationId",
                table: "EntityLocations",
                newName: "IX_EntityLocations_EntityId");

            // ── Re-add FK constraints to Entities ────────────────────────────────
            migrationBuilder.AddForeignKey(
                name: "FK_EntityLocations_Entities_EntityId",
                table: "EntityLocations",
                column: "EntityId",
                principalTable: "Entities",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // With Restrict, an Entity that still owns providers or locations cannot be deleted
            // until they are moved or removed.
            migrationBuilder.AddForeignKey(
                name: "FK_EntityProviders_Entities_EntityId",
                table: "EntityProviders",
                column: "EntityId",
                principalTable: "Entities",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}

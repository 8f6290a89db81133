/*
 * Turns providers and locations from records that each belong to one entity into records owned by
 * an organization, with link tables recording which entities use them. Up drops the foreign keys
 * to Entities and creates the two link tables. It then copies every existing provider-entity and
 * location-entity pair into those tables, rewrites the old column to the entity's organization,
 * and only then renames the column to OrganizationId. Down reads each record's earliest link back
 * into the column, drops the link tables, and restores the old names and foreign keys. In both
 * directions the raw SQL must run while the link tables still exist.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    public partial class EntityProviderLocationManyToMany : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because the SQL below replaces these values with
            // organization ids, and while the constraint stands, each value would have to exist as
            // a row in Entities.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityProviders_Entities_EntityId",
                table: "EntityProviders");

            // Dropped for the same reason as the provider constraint, ahead of the location
            // rewrite.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityLocations_Entities_EntityId",
                table: "EntityLocations");

            migrationBuilder.CreateTable(
                name: "EntityLocationLinks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityLocationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Only the location side gets a foreign key here. EntityId and OrganizationId
                    // are unconstrained at database level, so deleting a location cascades to its
                    // links, but deleting an entity leaves its links in place.
                    table.PrimaryKey("PK_EntityLocationLinks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EntityLocationLinks_EntityLocations_EntityLocationId",
                        column: x => x.EntityLocationId,
                        principalTable: "EntityLocations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "EntityProviderLinks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityProviderId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Mirrors the location table: deleting a provider cascades to its links, and
                    // EntityId and OrganizationId have no constraint.
                    table.PrimaryKey("PK_EntityProviderLinks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EntityProviderLinks_EntityProviders_EntityProviderId",
                        column: x => x.EntityProviderId,
                        principalTable: "EntityProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the cascade column so deletes and lookups of links by location do not scan
            // the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_EntityLocationLinks_EntityLocationId",
                table: "EntityLocationLinks",
                column: "EntityLocationId");

            migrationBuilder.CreateIndex(
                name: "IX_EntityProviderLinks_EntityProviderId",
                table: "EntityProviderLinks",
                column: "EntityProviderId");

            // Each provider and location gets a link to the entity it held, and the column then takes that entity's
            // organization, which the tenant filters compare as OrganizationId. This runs before the renames: a
            // script runs the migration as one batch, and SQL Server binds the columns of existing tables when it
            // compiles the batch.
            migrationBuilder.Sql(@"
INSERT INTO [EntityProviderLinks] ([Id], [OrganizationId], [EntityId], [EntityProviderId], [CreatedAt])
SELECT NEWID(), e.[OrganizationId], e.[Id], ep.[Id], SYSUTCDATETIME()
FROM [EntityProviders] ep
INNER JOIN [Entities] e ON e.[Id] = ep.[EntityId];

UPDATE ep
SET ep.[EntityId] = e.[OrganizationId]
FROM [EntityProviders] ep
INNER JOIN [Entities] e ON e.[Id] = ep.[EntityId];", suppressTransaction: false);

            // For example, a location whose EntityId is E, where entity E has OrganizationId O,
            // gets a link row (O, E, location) and its column becomes O. Because of the INNER
            // JOIN, a location whose EntityId matches no entity gets no link and keeps its value.
            migrationBuilder.Sql(@"
INSERT INTO [EntityLocationLinks] ([Id], [OrganizationId], [EntityId], [EntityLocationId], [CreatedAt])
SELECT NEWID(), e.[OrganizationId], e.[Id], el.[Id], SYSUTCDATETIME()
FROM [EntityLocations] el
INNER JOIN [Entities] e ON e.[Id] = el.[EntityId];

UPDATE el
SET el.[EntityId] = e.[OrganizationId]
FROM [EntityLocations] el
INNER JOIN [Entities] e ON e.[Id] = el.[EntityId];", suppressTransaction: false);

            // Runs after both SQL steps, so the column renamed here already holds organization
            // values.
            migrationBuilder.RenameColumn(
                name: "EntityId",
                table: "EntityLocations",
                newName: "OrganizationId");

            // Only the index name changes; the index stays on the same column and keeps its
            // definition.
            migrationBuilder.RenameIndex(
                name: "IX_EntityLocations_EntityId",
                table: "EntityLocations",
                newName: "IX_EntityLocations_OrganizationId");

            migrationBuilder.RenameColumn(
                name: "EntityId",
                table: "EntityProviders",
                newName: "OrganizationId");

            migrationBuilder.RenameIndex(
                name: "IX_EntityProviders_EntityId",
                table: "EntityProviders",
                newName: "IX_EntityProviders_OrganizationId");
        }

        /// <summary>
        /// Each record's column becomes the EntityId of its link with the earliest CreatedAt, so a
        /// record linked to several entities returns to just one of them. If several links share
        /// that earliest CreatedAt, TOP 1 may pick any of them. With CROSS APPLY, a record that has
        /// no link is not updated and keeps the organization value it held.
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
            // Both tables are dropped only after the back-fills above have read from them.
            migrationBuilder.DropTable(name: "EntityProviderLinks");

            // ── Restore old column names ──────────────────────────────────────────
            migrationBuilder.RenameColumn(
                name: "OrganizationId",
                table: "EntityProviders",
                newName: "EntityId");

            // As in Up, this renames the index without rebuilding it.
            migrationBuilder.RenameIndex(
                name: "IX_EntityProviders_OrganizationId",
                table: "EntityProviders",
                newName: "IX_EntityProviders_EntityId");

            // The location column is renamed after its back-fill, so the name EntityId returns
            // with entity values already in place where links existed.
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

            // Adding the constraint checks existing rows against Entities. Restrict then blocks
            // deleting an entity while a provider still references it, and the location constraint
            // above does the same for locations.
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

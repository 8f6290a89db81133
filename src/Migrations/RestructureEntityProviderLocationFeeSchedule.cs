/*
 * Reshapes the entity schema: it renames and loosens the entity's name column, swaps several text
 * columns for integer ones, adds contact and classification columns to entities, and creates a fee
 * schedule table with its own table of custom lines. Up and Down run their steps in opposite
 * order, so each step finds the columns and tables that the step before it left. Columns that
 * change type are dropped and added again rather than converted, so their data is not carried
 * across in either direction. Rolling back restores the earlier shape of the schema but not the
 * data that Up discarded.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class RestructureEntityProviderLocationFeeSchedule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The rename must come first, because the AlterColumn below already refers to the
            // column as "Dba".
            migrationBuilder.RenameColumn(
                name: "DisplayName",
                table: "Entities",
                newName: "Dba");

            // Widens the column from nvarchar(500) to nvarchar(max) and allows nulls; the old*
            // arguments record the shape it had before.
            migrationBuilder.AlterColumn<string>(
                name: "Dba",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(500)",
                oldMaxLength: 500);

            // The location type becomes the LocationType enum's number; the old strings are not carried over.
            migrationBuilder.DropColumn(
                name: "LocationType",
                table: "EntityLocations");

            // Existing rows get 0, so each location starts at the enum member whose number is 0.
            migrationBuilder.AddColumn<int>(
                name: "LocationType",
                table: "EntityLocations",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Both string specialty columns are dropped and their text is lost; only
            // PrimarySpecialty comes back, now as an integer.
            migrationBuilder.DropColumn(
                name: "SecondarySpecialty",
                table: "EntityProviders");

            migrationBuilder.DropColumn(
                name: "PrimarySpecialty",
                table: "EntityProviders");

            // This add comes after the drop above, because the name is reused with a new type; it
            // is nullable, so existing providers get null.
            migrationBuilder.AddColumn<int>(
                name: "PrimarySpecialty",
                table: "EntityProviders",
                type: "int",
                nullable: true);

            // This contact column and the others added below as nullable strings start out null
            // for every existing entity.
            migrationBuilder.AddColumn<string>(
                name: "ContactEmail",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ContactName",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ContactPhone",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ContactRole",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OtherTypeDescription",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true);

            // Specialties is a JSON list; existing entities get an empty one.
            migrationBuilder.AddColumn<string>(
                name: "Specialties",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "[]");

            migrationBuilder.AddColumn<string>(
                name: "StateLicensedFacilityType",
                table: "Entities",
                type: "nvarchar(max)",
                nullable: true);

            // The column is non-nullable with a default of 0, so every existing entity gets type
            // 0.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "Entities",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Existing providers get credential 0 because the column is non-nullable.
            migrationBuilder.AddColumn<int>(
                name: "Credential",
                table: "EntityProviders",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Holds one fee schedule per entity; the unique index on EntityId created below
            // enforces that limit.
            migrationBuilder.CreateTable(
                name: "EntityFeeSchedules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    BillableCommercialInStrategy = table.Column<int>(type: "int", nullable: true),
                    ExpectedCommercialInStrategy = table.Column<int>(type: "int", nullable: true),
                    BillableMedicarePercent = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    ExpectedMedicarePercent = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    // Rows are keyed by the Guid Id alone; OrganizationId is a plain column here
                    // and is not a foreign key.
                    table.PrimaryKey("PK_EntityFeeSchedules", x => x.Id);
                    // With cascade, deleting an entity removes its fee schedule, and that delete
                    // in turn cascades to the schedule's custom lines.
                    table.ForeignKey(
                        name: "FK_EntityFeeSchedules_Entities_EntityId",
                        column: x => x.EntityId,
                        principalTable: "Entities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each line is a CPT code of up to 20 characters, with an optional modifier of up to
            // 10 characters; decimal(18,4) keeps four places, so a fee of 85.5 is stored as
            // 85.5000.
            migrationBuilder.CreateTable(
                name: "EntityFeeScheduleCustomLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityFeeScheduleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Kind = table.Column<int>(type: "int", nullable: false),
                    Cpt = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Modifier = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    RelativeValue = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Fee = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityFeeScheduleCustomLines", x => x.Id);
                    // Cascade ties the lifetime of each line to its schedule; a schedule cannot be
                    // deleted while leaving its lines behind.
                    table.ForeignKey(
                        name: "FK_EntityFeeScheduleCustomLines_EntityFeeSchedules_EntityFeeScheduleId",
                        column: x => x.EntityFeeScheduleId,
                        principalTable: "EntityFeeSchedules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Leading with EntityFeeScheduleId lets the index serve queries by schedule alone and
            // by schedule plus Kind; it is not unique, so one schedule may hold several lines of
            // the same Kind.
            migrationBuilder.CreateIndex(
                name: "IX_EntityFeeScheduleCustomLines_EntityFeeScheduleId_Kind",
                table: "EntityFeeScheduleCustomLines",
                columns: new[] { "EntityFeeScheduleId", "Kind" });

            // A non-unique index, so many lines can share one organization.
            migrationBuilder.CreateIndex(
                name: "IX_EntityFeeScheduleCustomLines_OrganizationId",
                table: "EntityFeeScheduleCustomLines",
                column: "OrganizationId");

            // Being unique, this index rejects a second schedule for the same entity; it also
            // serves lookups along the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_EntityFeeSchedules_EntityId",
                table: "EntityFeeSchedules",
                column: "EntityId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The lines table is dropped first because its foreign key points at
            // EntityFeeSchedules, which could not be dropped while that key still referenced it.
            migrationBuilder.DropTable(
                name: "EntityFeeScheduleCustomLines");

            migrationBuilder.DropTable(
                name: "EntityFeeSchedules");

            // Dropping this column and the entity columns below discards their values; nothing
            // here keeps them.
            migrationBuilder.DropColumn(
                name: "Credential",
                table: "EntityProviders");

            migrationBuilder.DropColumn(
                name: "ContactEmail",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "ContactName",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "ContactPhone",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "ContactRole",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "OtherTypeDescription",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "Specialties",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "StateLicensedFacilityType",
                table: "Entities");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "Entities");

            // The integer column must be gone before a string column with the same name can be
            // added back.
            migrationBuilder.DropColumn(
                name: "PrimarySpecialty",
                table: "EntityProviders");

            // Both specialty columns return empty, with null for every provider; the text that Up
            // dropped is not recovered.
            migrationBuilder.AddColumn<string>(
                name: "PrimarySpecialty",
                table: "EntityProviders",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SecondarySpecialty",
                table: "EntityProviders",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.DropColumn(
                name: "LocationType",
                table: "EntityLocations");

            // Every location gets an empty string, because the enum numbers are not turned back
            // into the old text.
            migrationBuilder.AddColumn<string>(
                name: "LocationType",
                table: "EntityLocations",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: false,
                defaultValue: "");

            // Returns the column to nvarchar(500) and makes it non-nullable, with an empty-string
            // default.
            migrationBuilder.AlterColumn<string>(
                name: "Dba",
                table: "Entities",
                type: "nvarchar(500)",
                maxLength: 500,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(500)",
                oldMaxLength: 500,
                oldNullable: true);

            // The rename runs last, because the AlterColumn above still refers to the column as
            // "Dba".
            migrationBuilder.RenameColumn(
                name: "Dba",
                table: "Entities",
                newName: "DisplayName");
        }
    }
}

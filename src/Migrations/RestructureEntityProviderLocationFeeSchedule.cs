using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class RestructureEntityProviderLocationFeeSchedule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "EntityFeeSchedules");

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

            // The column is dropped and added again instead of altered, so any stored
            // PrimarySpecialty values are lost. The re-added column is nullable, so existing rows
            // hold null.
            migrationBuilder.DropColumn(
                name: "PrimarySpecialty",
                table: "EntityProviders");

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

            // A non-null column added to a table that already has rows needs a default. Here every
            // existing location gets "", because the dropped LocationType values are not carried
            // over.
            migrationBuilder.AddColumn<string>(
                name: "LocationType",
                table: "EntityLocations",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: false,
                defaultValue: "");

            // Turning nullable Dba into NOT NULL fills existing nulls with the empty-string
            // default. Rows that had no Dba come back with DisplayName set to "" rather than null.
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

            // Runs after the AlterColumn above, so that step and any code before it still address
            // the column as Dba. After the rename the column is DisplayName with its prior
            // nvarchar(500) NOT NULL shape.
            migrationBuilder.RenameColumn(
                name: "Dba",
                table: "Entities",
                newName: "DisplayName");
        }
    }
}

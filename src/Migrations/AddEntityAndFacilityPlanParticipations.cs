/*
 * Schema change that adds two tables of the same shape, each with a non-null GUID primary key and
 * a non-null GUID OrganizationId. Up creates them and Down drops them, so rolling this migration
 * back removes both tables and any rows they hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddEntityAndFacilityPlanParticipations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default value is set for Id, so every insert must supply the GUID itself.
            migrationBuilder.CreateTable(
                name: "EntityPlanParticipations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityPlanParticipations", x => x.Id);
                });

            // This table gets the same columns and key as the one above.
            migrationBuilder.CreateTable(
                name: "FacilityPlanParticipations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FacilityPlanParticipations", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table has a foreign key to the other, so the drop order does not matter.
            migrationBuilder.DropTable(
                name: "EntityPlanParticipations");

            migrationBuilder.DropTable(
                name: "FacilityPlanParticipations");
        }
    }
}

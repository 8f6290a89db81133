using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes every table the initial setup created, and the order matters: each
            // table is dropped before any table it depends on, so no drop fails on a foreign key
            // that still points at it. A new table must go above every table it references.
            migrationBuilder.DropTable(
                name: "AddOnCodes");

            migrationBuilder.DropTable(
                name: "ArAnalysisClaimLineDetails");

            migrationBuilder.DropTable(
                name: "ARAnalysisStageSummaries");

            migrationBuilder.DropTable(
                name: "ArSessionCustomFeeScheduleLines");

            migrationBuilder.DropTable(
                name: "BundlingReductionRules");

            migrationBuilder.DropTable(
                name: "CptHcpcsCodes");

            migrationBuilder.DropTable(
                name: "EntityLocations");

            migrationBuilder.DropTable(
                name: "Facilities");

            migrationBuilder.DropTable(
                name: "FeeScheduleApplicabilityRules");

            migrationBuilder.DropTable(
                name: "FeeScheduleLines");

            migrationBuilder.DropTable(
                name: "FinancialModifiers");

            migrationBuilder.DropTable(
                name: "GroupProviderPlanParticipations");

            migrationBuilder.DropTable(
                name: "IcdCodes");

            migrationBuilder.DropTable(
                name: "MfaAuditLogs");

            migrationBuilder.DropTable(
                name: "Modifiers");

            migrationBuilder.DropTable(
                name: "NdcCodes");

            migrationBuilder.DropTable(
                name: "OrganizationSettings");

            migrationBuilder.DropTable(
                name: "PayerAddresses");

            migrationBuilder.DropTable(
                name: "PayerEmails");

            migrationBuilder.DropTable(
                name: "PayerPhones");

            migrationBuilder.DropTable(
                name: "ProcedureGroupingRules");

            migrationBuilder.DropTable(
                name: "RecoveryServiceFeeTiers");

            migrationBuilder.DropTable(
                name: "RenderingProviderPlanParticipations");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "Tokens");

            migrationBuilder.DropTable(
                name: "UserInvites");

            migrationBuilder.DropTable(
                name: "UserModules");

            migrationBuilder.DropTable(
                name: "UserSessions");

            migrationBuilder.DropTable(
                name: "ZipGeoMappings");

            // From here on, the tables are ones that tables dropped above may reference. That is
            // why they come only after that first group is gone.
            migrationBuilder.DropTable(
                name: "ArAnalysisClaimDetails");

            migrationBuilder.DropTable(
                name: "FeeSchedules");

            migrationBuilder.DropTable(
                name: "EntityProviders");

            migrationBuilder.DropTable(
                name: "Plans");

            migrationBuilder.DropTable(
                name: "Modules");

            migrationBuilder.DropTable(
                name: "ARAnalysisSessions");

            // Entities comes after EntityProviders and EntityLocations. Moving it above them could
            // break the rollback on a dependency that still exists.
            migrationBuilder.DropTable(
                name: "Entities");

            migrationBuilder.DropTable(
                name: "Payers");

            // Users, Roles and Organizations are dropped last. Sessions, tokens, invites, modules,
            // permissions and settings are all dropped earlier in this method.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "Roles");

            // Organizations is the final drop. Placing any other table after it risks leaving a
            // reference to a table that is already gone.
            migrationBuilder.DropTable(
                name: "Organizations");
        }
    }
}

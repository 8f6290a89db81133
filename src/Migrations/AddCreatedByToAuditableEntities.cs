using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations;

/// <inheritdoc />
public partial class AddCreatedByToAuditableEntities : Migration
{
    /// <summary>
    /// Adds nothing: no entity of the model has a CreatedBy member, so there is no column to add. The tree
    /// gives it no id, so it carries no [DbContext]/[Migration] attribute and EF neither lists nor runs it.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
}

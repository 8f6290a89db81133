using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations;

/// <inheritdoc />
public partial class AddCreatedByToAuditableEntities : Migration
{
}

using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260605122159_EntityProviderLocationManyToMany")]
    public partial class EntityProviderLocationManyToMany : Migration
    {
    }
}

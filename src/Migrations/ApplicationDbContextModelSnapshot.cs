using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace MeldaLix.Infrastructure.Migrations
{
    partial class ApplicationDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Empty constructor. EF Core design-time tooling creates the snapshot to compare the
        /// current model with it when adding a migration.
        /// </summary>
        public ApplicationDbContextModelSnapshot()
        {
        }
    }
}

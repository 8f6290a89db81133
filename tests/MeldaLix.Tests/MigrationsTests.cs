/*
 * Checks the SQL Server migrations against the EF Core model by inspecting generated scripts and
 * each migration's operations rather than running them. Ids fixes the expected migration order,
 * and the tests compare the forward script, the revert script and the replayed column sets with it
 * or with the relational model. The last test reads the other schema's initial migration directly,
 * without a host.
 */
using System.Text.RegularExpressions;
using MeldaLix.Infrastructure.Data;
using MeldaLix.Infrastructure.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace MeldaLix.Tests;

/// <summary>The migrations on the program's SQL Server registration; no database is reached.</summary>
public class MigrationsTests
{
    /// <summary>
    /// Must list every migration id in apply order; a migration missing from this list fails the
    /// first test.
    /// </summary>
    private static readonly string[] Ids =
    {
        "20260601000000_InitialCreate",
        "20260605075654_RestructureEntityProviderLocationFeeSchedule",
        "20260605122159_EntityProviderLocationManyToMany",
        "20260608070447_AddUserColumnPreferences",
        "20260609101258_AddEntityAndFacilityPlanParticipations",
    };

    private static async Task Run(Action<ApplicationDbContext> check)
    {
        // Turning off the in-memory option makes the context use the SQL Server provider, so
        // scripts and operations come out in that provider's dialect.
        await using var app = TestHost.Create(new Dictionary<string, string?>
        {
            ["UseInMemoryDatabase"] = "false",
            ["ConnectionStrings:DefaultConnection"] = "Server=127.0.0.1,1;Database=MeldaLix;User Id=none;Password=none;TrustServerCertificate=True",
        });
        var (scope, db) = app.Services.OpenDb();
        using (scope) check(db);
    }

    private static Migration Create(ApplicationDbContext db, string id)
    {
        var migrations = db.GetService<IMigrationsAssembly>();
        // Instantiates the migration class for the context's provider, so its Up and Down
        // operations are the SQL Server ones.
        return migrations.CreateMigration(migrations.Migrations[id], db.Database.ProviderName!);
    }

    [Fact]
    public Task Script_applies_every_migration_in_order_and_creates_the_tables_their_Downs_drop() => Run(db =>
    {
        Assert.Equal(Ids, db.Database.GetMigrations());
        Assert.False(db.Database.HasPendingModelChanges());

        var script = db.GetService<IMigrator>().GenerateScript();
        // The script inserts each id into the history table as VALUES (N'id', N'...'), so the
        // captured ids must appear in Ids order.
        Assert.Equal(Ids, Regex.Matches(script, @"VALUES \(N'(\w+)', N'").Select(m => m.Groups[1].Value));
        foreach (var id in Ids)
        {
            // Every Down must drop at least one table, and each dropped table must be created
            // somewhere in the forward script.
            var dropped = Create(db, id).DownOperations.OfType<DropTableOperation>().Select(d => d.Name).ToList();
            Assert.NotEmpty(dropped);
            Assert.All(dropped, t => Assert.Contains($"CREATE TABLE [{t}] (", script));
        }
        // The rename of Entities.DisplayName to Dba must appear in the forward script.
        Assert.Contains("EXEC sp_rename N'[Entities].[DisplayName]', N'Dba', 'COLUMN';", script);
    });

    [Fact]
    public Task Migrations_arrive_at_the_tables_and_columns_of_the_model() => Run(db =>
    {
        var columns = new Dictionary<string, HashSet<string>>();
        // Replays the Up operations into sets of columns per table: Dictionary.Add throws on a
        // table created twice, and Add or Remove returning false fails when a column is added
        // twice or dropped while absent. Other operation kinds are not tracked.
        foreach (var op in Ids.SelectMany(id => Create(db, id).UpOperations))
            switch (op)
            {
                case CreateTableOperation t: columns.Add(t.Name, t.Columns.Select(c => c.Name).ToHashSet()); break;
                case AddColumnOperation c: Assert.True(columns[c.Table].Add(c.Name)); break;
                case DropColumnOperation c: Assert.True(columns[c.Table].Remove(c.Name)); break;
                case RenameColumnOperation c: Assert.True(columns[c.Table].Remove(c.Name) && columns[c.Table].Add(c.NewName)); break;
            }

        var model = db.Model.GetRelationalModel().Tables.ToDictionary(t => t.Name, t => t.Columns.Select(c => c.Name).Order());
        // The replayed tables and their sorted columns must equal those of the relational model
        // exactly.
        Assert.Equal(model.Keys.Order(), columns.Keys.Order());
        Assert.All(model, t => Assert.Equal(t.Value, columns[t.Key].Order()));
    });

    [Fact]
    public Task Reverting_every_migration_drops_every_table_of_the_model() => Run(db =>
    {
        // Scripting from the last migration down to InitialDatabase runs every Down in reverse
        // order.
        var script = db.GetService<IMigrator>().GenerateScript(Ids[^1], Migration.InitialDatabase);

        Assert.All(db.Model.GetRelationalModel().Tables, t => Assert.Contains($"DROP TABLE [{t.Name}];", script));
        // The final revert deletes the initial migration's history row.
        Assert.Contains("WHERE [MigrationId] = N'20260601000000_InitialCreate';", script);
    });

    [Fact]
    public void Other_schema_puts_no_nvarchar_max_column_in_a_primary_key_or_index()
    {
        // SQL Server rejects an nvarchar(max) column as a key column.
        var ops = new OtherSchemaInitialCreate().UpOperations;
        // Maps each created (table, column) pair to its store type so that key and index columns
        // can be looked up.
        var types = ops.OfType<CreateTableOperation>().SelectMany(t => t.Columns).ToDictionary(c => (c.Table, c.Name), c => c.ColumnType);
        var keys = ops.OfType<CreateTableOperation>().Where(t => t.PrimaryKey != null).SelectMany(t => t.PrimaryKey!.Columns.Select(c => (t.Name, c)))
            .Concat(ops.OfType<CreateIndexOperation>().SelectMany(i => i.Columns.Select(c => (i.Table, c))));
        Assert.DoesNotContain(keys, k => types[k] == "nvarchar(max)");
    }
}

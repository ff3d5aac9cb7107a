/*
 * Integration tests that run the MySQL provider against a live server. Each test builds its own
 * database, table and login, reads schema and users through the provider, runs the generated
 * scripts and then queries as the masked login to see what it gets back. Setup drops leftovers
 * first so a test can be rerun. The database name doubles as the login name, so the plan's one
 * selected user is db@localhost.
 */
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.Providers;

namespace StingrayDbMasking.MySql.Tests;

/// <summary>The provider's jobs against the server that MASKING_TEST_CONNECTION names (see .ci/run).</summary>
public class MySqlMaskingProviderTests
{
    /// <summary>
    /// The environment variable wins; otherwise a local server with a masking_test login is
    /// assumed.
    /// </summary>
    private static readonly string Admin = Environment.GetEnvironmentVariable("MASKING_TEST_CONNECTION")
        ?? "Server=localhost;User ID=masking_test;Password=masking_test";

    internal static MaskingProviderBase Provider(Action<MySqlMaskingOptions>? configure = null)
    {
        var services = new ServiceCollection();
        // AddMySql takes the options callback, which is how the suffix and flags used in the rule
        // tests reach the provider.
        new StingrayDbMaskingBuilder(services).AddMySql(configure);
        return services.BuildServiceProvider().GetRequiredService<MaskingProviderBase>();
    }

    /// <summary>The admin's connection string on database, or the test user's when user is given.</summary>
    private static string Connection(string database, string? user = null)
    {
        // The given database replaces any in Admin; an empty name connects without a default
        // database.
        var builder = new MySqlConnectionStringBuilder(Admin) { Database = database };
        if (user is not null)
        {
            builder.UserID = user;
            // pw matches the password Setup gives each test login.
            builder.Password = "pw";
        }

        return builder.ConnectionString;
    }

    private static async Task<List<object[]>> Run(string connectionString, string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            // GetValues fills SQL NULL slots with DBNull.Value, which the row assertions compare
            // against.
            reader.GetValues(row);
            rows.Add(row);
        }

        return rows;
    }

    private static async Task RunScript(string db, MaskingScript script)
    {
        // Each statement runs on its own admin connection to db, in script order and without a
        // transaction, so a failing statement stops the loop with the earlier ones already
        // applied.
        foreach (var statement in script.Statements)
        {
            await Run(Connection(db), statement.Sql);
        }
    }

    private static MaskingRule Rule(string column, MaskFunction function) => new() { Table = "people", Column = column, Function = function };

    /// <summary>A fresh database db with a people table, and a user that may read it.</summary>
    private static async Task<(MaskingProviderBase Provider, DbConnection Connection, MaskingPlan Plan)> Setup(string db)
    {
        // Row 1 fills every column. Row 2 leaves the nullable columns NULL, sets salary to 0
        // because that column is NOT NULL, and gives phone a four-character value shorter than
        // prefix plus suffix.
        await Run(Connection(""),
            $"""
            DROP DATABASE IF EXISTS {db}; DROP DATABASE IF EXISTS {db}_masked; DROP USER IF EXISTS '{db}'@'localhost';
            CREATE DATABASE {db}; CREATE USER '{db}'@'localhost' IDENTIFIED BY @pw; GRANT SELECT ON {db}.* TO '{db}'@'localhost';
            CREATE TABLE {db}.people (id INT PRIMARY KEY, email VARCHAR(100), phone VARCHAR(20), name VARCHAR(50),
                salary DECIMAL(10,2) NOT NULL, born DATE, note TEXT, score INT);
            INSERT INTO {db}.people VALUES (1, @email, @phone, @name, @salary, @born, @note, @score), (2, NULL, @short, NULL, 0, NULL, NULL, NULL)
            """,
            ("@pw", "pw"), ("@email", "alice@example.com"), ("@phone", "5551234567"), ("@name", "Alice"), ("@salary", 1234.5m),
            ("@born", new DateTime(1990, 5, 6)), ("@note", "secret"), ("@score", 99), ("@short", "1234"));
        var provider = Provider();
        var connection = provider.CreateConnection(Connection(db));
        var schema = await provider.GetSchemaAsync(connection);
        // Scope is left at Selected, and each Rule built with new() gets the Default mask, so
        // name, salary and born use the Default function.
        var plan = new MaskingPlan
        {
            Schema = schema,
            AllUsers = await provider.GetUsersAsync(connection),
            Profile = new MaskingProfile
            {
                Users = [db + "@localhost"],
                Rules =
                [
                    Rule("email", new() { Type = MaskFunctionType.Email }),
                    Rule("phone", new() { Type = MaskFunctionType.Partial, Prefix = 2, Suffix = 2, Padding = "XXX" }),
                    Rule("name", new()),
                    Rule("salary", new()),
                    Rule("born", new()),
                    Rule("note", new() { Type = MaskFunctionType.Custom, Padding = "hidden" }),
                    Rule("score", new() { Type = MaskFunctionType.RandomNumber, RandomStart = 10, RandomEnd = 20 })
                ]
            }
        };
        return (provider, connection, plan);
    }

    [Fact]
    public async Task GetSchemaReadsColumnsAndExistingMasks()
    {
        var (provider, connection, plan) = await Setup("mt_schema");
        var table = Assert.Single(plan.Schema.Tables);
        Assert.Equal("mt_schema", plan.Schema.DatabaseName);
        Assert.Equal(["id", "email", "phone", "name", "salary", "born", "note", "score"], table.Columns.Select(c => c.Name));
        // email is varchar(100) and nullable; salary is decimal, NOT NULL, with no MaxLength.
        Assert.Equal(("varchar", ColumnDataCategory.Character, true, (int?)100), (table.Columns[1].DataType, table.Columns[1].Category, table.Columns[1].IsNullable, table.Columns[1].MaxLength));
        Assert.Equal(("decimal", ColumnDataCategory.Numeric, false, (int?)null), (table.Columns[4].DataType, table.Columns[4].Category, table.Columns[4].IsNullable, table.Columns[4].MaxLength));
        Assert.Equal(ColumnDataCategory.DateTime, table.Columns[5].Category);

        await RunScript("mt_schema", provider.BuildApplyScript(plan));
        var columns = (await provider.GetSchemaAsync(connection)).Tables[0].Columns;
        // After the script is applied, every column with a rule reports an existing mask; id has
        // no rule.
        Assert.Equal([false, true, true, true, true, true, true, true], columns.Select(c => c.ExistingMask is not null));

        // A connection string without a database makes GetSchemaAsync fail with the
        // MySqlDatabaseRequired code.
        var error = await Assert.ThrowsAsync<MaskingException>(() => provider.GetSchemaAsync(provider.CreateConnection(Connection(""))));
        Assert.Equal("MySqlDatabaseRequired", error.Code);
    }

    [Fact]
    public async Task GetUsersMarksTheConnectionUser()
    {
        var (_, _, plan) = await Setup("mt_users");
        var user = Assert.Single(plan.AllUsers, u => u.Name == "mt_users@localhost");
        Assert.False(user.IsConnectionUser || user.AlwaysSeesRealData);
        var admin = Assert.Single(plan.AllUsers, u => u.IsConnectionUser);
        // The connection user is listed as its login name plus @localhost and is flagged as always
        // seeing real data.
        Assert.Equal(new MySqlConnectionStringBuilder(Admin).UserID + "@localhost", admin.Name);
        Assert.True(admin.AlwaysSeesRealData);
    }

    [Fact]
    public async Task ApplyScriptMasksEachFunctionAndRevokesTheRealSchema()
    {
        var (provider, _, plan) = await Setup("mt_apply");
        await RunScript("mt_apply", provider.BuildApplyScript(plan));

        var rows = await Run(Connection("mt_apply_masked", "mt_apply"), "SELECT * FROM people ORDER BY id");
        // Traced values: Email keeps the first letter and the .com ending; Partial keeps 55 and 67
        // around XXX; Default gives XXXX for text, 0 for decimal and 1900-01-01 for a date; Custom
        // returns its Padding text. Score is random, so it is only range-checked.
        Assert.Equal([1, "aXXX@XXXX.com", "55XXX67", "XXXX", 0, new DateTime(1900, 1, 1), "hidden"], rows[0][..7]);
        Assert.InRange(Convert.ToInt32(rows[0][7]), 10, 20);
        // NULLs stay NULL under every mask, the short phone 1234 comes out as the bare padding
        // XXX, and salary stays 0.
        Assert.Equal([2, DBNull.Value, "XXX", DBNull.Value, 0, DBNull.Value, DBNull.Value, DBNull.Value], rows[1]);
        // Once the script has revoked access, the masked login can no longer read the base schema.
        await Assert.ThrowsAsync<MySqlException>(() => Run(Connection("mt_apply_masked", "mt_apply"), "SELECT * FROM mt_apply.people"));
    }

    [Fact]
    public async Task RemoveScriptTakesAccessAwayAndDropsTheViews()
    {
        var (provider, _, plan) = await Setup("mt_remove");
        await RunScript("mt_remove", provider.BuildApplyScript(plan));
        await RunScript("mt_remove", provider.BuildRemoveScript(plan));

        // After removal, connecting to the masked database as the test login fails, and no views
        // remain in it.
        await Assert.ThrowsAsync<MySqlException>(() => Run(Connection("mt_remove_masked", "mt_remove"), "SELECT 1"));
        Assert.Empty(await Run(Connection(""), "SELECT * FROM information_schema.VIEWS WHERE TABLE_SCHEMA = @s", ("@s", "mt_remove_masked")));
    }

    [Fact]
    public async Task PreviewMasksOnlyForMaskedUsers()
    {
        var (provider, connection, plan) = await Setup("mt_preview");
        var table = plan.Schema.Tables[0];

        // The login is given in different case and the output is still masked, so user matching
        // ignores case.
        var masked = await provider.PreviewDataAsync(connection, plan, table, "MT_PREVIEW@localhost", 0);
        Assert.Equal("aXXX@XXXX.com", Assert.Single(masked.Rows)[1]);
        Assert.Equal("email", masked.Columns[1]);
        // With no user, or as a login the profile does not list, the preview returns the real
        // email for row 1 and null for row 2.
        foreach (var asUser in new[] { null, "other@localhost" })
        {
            var real = await provider.PreviewDataAsync(connection, plan, table, asUser, 10);
            Assert.Equal(["alice@example.com", null], real.Rows.Select(r => r[1]));
        }
    }
}

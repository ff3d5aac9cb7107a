/*
 * Checks the SQL text that BuildApplyScript and BuildRemoveScript produce for a hand-built plan,
 * without touching a database. The schema name contains a backtick to exercise identifier quoting.
 * The users include one that always sees real data, one whose name holds two @ signs and one with
 * no host. The rules include a case-mismatched column and one that does not exist.
 */
using StingrayDbMasking.Models;

namespace StingrayDbMasking.MySql.Tests;

/// <summary>The script rules, on a plan built in code.</summary>
public class MaskingRuleTests
{
    private static readonly string[] AllUsers = ["admin@localhost", "a@b@localhost", "bob"];

    private static TableInfo Table(string name, string column) =>
        new() { Schema = "sh`op", Name = name, Columns = [new ColumnInfo { Name = column, DataType = "varchar", Category = ColumnDataCategory.Character }] };

    private static MaskingPlan Plan(MaskingScope scope, params string[] users) => new()
    {
        Schema = new DatabaseSchema { DatabaseName = "sh`op", Tables = [Table("customers", "email"), Table("orders", "total")] },
        AllUsers = [.. AllUsers.Select(u => new DatabaseUser { Name = u, AlwaysSeesRealData = u.StartsWith("admin"), Notes = "root" })],
        Profile = new MaskingProfile
        {
            Scope = scope,
            Users = users,
            Rules = [new MaskingRule { Table = "customers", Column = "EMAIL" }, new MaskingRule { Table = "customers", Column = "missing" }]
        }
    };

    private static string[] Sql(MaskingScript script) => [.. script.Statements.Select(s => s.Sql)];

    [Fact]
    public void RegistrationSetsTheMaskedSchemaSuffix()
    {
        var plan = Plan(MaskingScope.Selected);
        // The backtick in sh`op is doubled inside the quoted name, and the suffix lands inside the
        // same quotes; without a callback the suffix is _masked.
        Assert.Equal("CREATE DATABASE IF NOT EXISTS `sh``op_shadow`", Sql(MySqlMaskingProviderTests.Provider(o => o.MaskedSchemaSuffix = "_shadow").BuildApplyScript(plan))[0]);
        Assert.Equal("CREATE DATABASE IF NOT EXISTS `sh``op_masked`", Sql(MySqlMaskingProviderTests.Provider().BuildApplyScript(plan))[0]);
    }

    [Fact]
    public void ApplySkipsMissingColumnsAndUsersThatAlwaysSeeRealData()
    {
        var script = MySqlMaskingProviderTests.Provider().BuildApplyScript(Plan(MaskingScope.Selected, AllUsers));

        // Expected order: the masked database, one view per table with a rule (orders has none, so
        // it gets no view), then a grant and revoke pair for each masked user. a@b@localhost
        // splits at its last @ into 'a@b'@'localhost', and bob, with no host, gets '%'.
        Assert.Equal(
            [
                "CREATE DATABASE IF NOT EXISTS `sh``op_masked`",
                "CREATE OR REPLACE SQL SECURITY DEFINER VIEW `sh``op_masked`.`customers` AS\nSELECT\n  IF(`customers`.`email` IS NULL, NULL, 'XXXX') AS `email`\nFROM `sh``op`.`customers`",
                "GRANT SELECT ON `sh``op_masked`.* TO 'a@b'@'localhost'",
                "REVOKE SELECT ON `sh``op`.* FROM 'a@b'@'localhost'",
                "GRANT SELECT ON `sh``op_masked`.* TO 'bob'@'%'",
                "REVOKE SELECT ON `sh``op`.* FROM 'bob'@'%'"
            ],
            Sql(script));
        Assert.Contains(script.Warnings, w => w.Contains("customers.missing"));
        Assert.Contains(script.Warnings, w => w.StartsWith("admin@localhost (root) was skipped"));
    }

    [Fact]
    public void AllExceptSelectedMasksEveryOtherUserAndWarnsForTheExempt()
    {
        // Excluding BOB leaves admin@localhost and a@b@localhost to mask. Admin is skipped, so a
        // single GRANT remains, and the exempt warning repeats the name as the profile spells it.
        var script = MySqlMaskingProviderTests.Provider().BuildApplyScript(Plan(MaskingScope.AllExceptSelected, "BOB"));

        Assert.Equal(["GRANT SELECT ON `sh``op_masked`.* TO 'a@b'@'localhost'"], Sql(script).Where(s => s.StartsWith("GRANT")));
        Assert.Contains(script.Warnings, w => w.StartsWith("admin@localhost (root) was skipped"));
        Assert.Contains(script.Warnings, w => w.StartsWith("BOB is exempt"));
    }

    [Fact]
    public void OptionsDecideTheRevokeTheViewsAndWhatRemovalDrops()
    {
        var plan = Plan(MaskingScope.Selected, "bob");
        var provider = MySqlMaskingProviderTests.Provider(o =>
        {
            o.RevokeBaseSchemaAccess = false;
            o.IncludeAllTables = true;
        });

        var apply = Sql(provider.BuildApplyScript(plan));
        Assert.DoesNotContain(apply, s => s.StartsWith("REVOKE"));
        Assert.Contains(apply, s => s.StartsWith("CREATE OR REPLACE SQL SECURITY DEFINER VIEW `sh``op_masked`.`orders`"));
        // With IncludeAllTables the removal drops the whole masked database; with defaults it
        // drops only the customers view. Both first take the grant back from bob.
        Assert.Equal(["REVOKE SELECT ON `sh``op_masked`.* FROM 'bob'@'%'", "DROP DATABASE IF EXISTS `sh``op_masked`"], Sql(provider.BuildRemoveScript(plan)));
        Assert.Equal(
            ["REVOKE SELECT ON `sh``op_masked`.* FROM 'bob'@'%'", "DROP VIEW IF EXISTS `sh``op_masked`.`customers`"],
            Sql(MySqlMaskingProviderTests.Provider().BuildRemoveScript(plan)));
    }
}

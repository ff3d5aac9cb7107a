// Usage: dotnet run --project example -- "<connection string>" user@host [user@host ...]
using Microsoft.Extensions.DependencyInjection;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.MySql;
using StingrayDbMasking.Providers;

// AddMySql puts the MySQL provider in the container as MaskingProviderBase, which is resolved
// here.
var services = new ServiceCollection();
new StingrayDbMaskingBuilder(services).AddMySql();
var provider = services.BuildServiceProvider().GetRequiredService<MaskingProviderBase>();

// args[0] is the connection string; the connection is disposed when the program ends.
await using var connection = provider.CreateConnection(args[0]);
var schema = await provider.GetSchemaAsync(connection);
var users = await provider.GetUsersAsync(connection);
foreach (var table in schema.Tables)
{
    Console.WriteLine($"{table.Name}: {string.Join(", ", table.Columns.Select(c => $"{c.Name} {c.DataType} ({c.Category})"))}");
}

Console.WriteLine("Users: " + string.Join(", ", users.Select(u => u.Name)));

// Every Character column gets the Default mask for the users named after the connection string.
var plan = new MaskingPlan
{
    Schema = schema,
    AllUsers = users,
    Profile = new MaskingProfile
    {
        Scope = MaskingScope.Selected,
        Users = args[1..],
        Rules = [.. schema.Tables.SelectMany(t => t.Columns
            .Where(c => c.Category == ColumnDataCategory.Character)
            .Select(c => new MaskingRule { Table = t.Name, Column = c.Name, Function = new MaskFunction { Type = MaskFunctionType.Default } }))]
    }
};
var script = provider.BuildApplyScript(plan);
// The script is only printed, never executed, and each statement is followed by the script's batch
// separator.
foreach (var statement in script.Statements)
{
    Console.WriteLine(statement.Sql + script.BatchSeparator);
}

// Warnings, such as skipped rules or users, are printed as SQL comments.
foreach (var warning in script.Warnings)
{
    Console.WriteLine("-- " + warning);
}

// Previews up to 5 rows of the first table as the first user named on the command line, or with
// null when none is given; an empty schema makes Tables[0] throw.
var preview = await provider.PreviewDataAsync(connection, plan, schema.Tables[0], args.ElementAtOrDefault(1), 5);
Console.WriteLine($"Preview of {schema.Tables[0].Name} as {preview.AsUser}:");
Console.WriteLine(string.Join(" | ", preview.Columns));
foreach (var row in preview.Rows)
{
    // SQL NULL comes back as null and is printed as NULL.
    Console.WriteLine(string.Join(" | ", row.Select(v => v ?? "NULL")));
}

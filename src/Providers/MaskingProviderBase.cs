/*
 * Base contract for a database-specific masking provider: it reads schema and users from a live
 * connection, turns a MaskingPlan into apply and remove scripts, and previews data as a given user
 * would see it. Derived providers build on the protected helpers here for opening connections on
 * demand, mapping rows, converting nullable values, categorising type names, filtering rules
 * against the schema and copying preview results.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Providers;

public abstract class MaskingProviderBase
{
    public abstract DatabaseProviderType Type { get; }

    public abstract string DisplayName { get; }

    public abstract string MaskingTechnology { get; }

    public abstract string Requirements { get; }

    public abstract bool SupportsTransactionalScripts { get; }

    public abstract bool SupportsImpersonatedPreview { get; }

    public abstract DbConnection CreateConnection(string connectionString);

    public abstract Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default);

    public abstract Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default);

    public abstract MaskingScript BuildApplyScript(MaskingPlan plan);

    public abstract MaskingScript BuildRemoveScript(MaskingPlan plan);

    /// <summary>Reads up to maxRows rows of table as asUser would see them once the plan is applied.</summary>
    public abstract Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default);

    protected static async Task EnsureOpenAsync(DbConnection connection, CancellationToken ct)
    {
        // Only an Open connection is left as is; any other state is handed to OpenAsync, so each
        // helper can call this before issuing a command.
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(ct);
        }
    }

    /// <summary>Opens the connection if needed and returns map(reader) for each row.</summary>
    protected static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> map, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await EnsureOpenAsync(connection, ct);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameters are created through the connection's own command, so the same code works for
        // any ADO.NET provider; names are passed through unchanged and must carry that provider's
        // prefix.
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct))
        {
            // map runs while the reader sits on the current row, so it must copy values out rather
            // than keep the reader, which is disposed once the loop ends.
            rows.Add(map(reader));
        }

        return rows;
    }

    /// <summary>
    /// DBNull becomes null; any other value is converted with the invariant culture, so numbers and
    /// dates do not depend on the machine's locale.
    /// </summary>
    protected static string? GetString(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);

    protected static int? GetInt(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>Maps a MySQL/MariaDB DATA_TYPE name to its category.</summary>
    protected static ColumnDataCategory Categorize(string dataType) => dataType.ToLowerInvariant() switch
    {
        "char" or "varchar" or "tinytext" or "text" or "mediumtext" or "longtext" or "enum" or "set" => ColumnDataCategory.Character,
        "tinyint" or "smallint" or "mediumint" or "int" or "integer" or "bigint" or "decimal" or "numeric" or "float" or "double" or "real" => ColumnDataCategory.Numeric,
        "bit" or "bool" or "boolean" => ColumnDataCategory.Boolean,
        "date" or "time" or "datetime" or "timestamp" or "year" => ColumnDataCategory.DateTime,
        _ => ColumnDataCategory.Other
    };

    /// <summary>The profile rules whose table and column exist in the schema; each other rule adds a warning.</summary>
    protected static IEnumerable<(MaskingRule Rule, ColumnInfo Column, MaskFunction Function)> ValidRules(MaskingPlan plan, List<string> warnings)
    {
        // The iterator is lazy: warnings are added only as the caller enumerates, so the list is
        // complete only after a full pass.
        foreach (var rule in plan.Profile.Rules)
        {
            // Table and column names match ignoring case, and the first match wins. An unknown
            // table yields null through ?. and is reported like an unknown column, so
            // customers.EMAIL finds email while customers.missing is warned about and skipped.
            var column = plan.Schema.Tables
                .FirstOrDefault(t => string.Equals(t.Name, rule.Table, StringComparison.OrdinalIgnoreCase))?.Columns
                .FirstOrDefault(c => string.Equals(c.Name, rule.Column, StringComparison.OrdinalIgnoreCase));
            if (column is null)
            {
                warnings.Add($"{rule.Table}.{rule.Column} does not exist; its rule was skipped.");
                continue;
            }

            yield return (rule, column, rule.Function);
        }
    }

    protected static async Task<DataPreview> ReadPreviewAsync(DbCommand command, string? asUser, CancellationToken ct)
    {
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Column names come from the result set itself, in its order, so the preview matches
        // whatever select list the command used.
        var preview = new DataPreview { AsUser = asUser, Columns = [.. Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)] };
        // Every row the command returns is copied, so any row limit must already be in the
        // command's SQL.
        while (await reader.ReadAsync(ct))
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            preview.Rows.Add(row);
        }

        return preview;
    }
}

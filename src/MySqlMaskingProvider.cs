/*
 * Turns a masking plan into MySQL statements that build a parallel schema of views, and reads the
 * catalog and account list that plans are made from. GetSchemaAsync reads base-table columns from
 * information_schema and flags columns whose same-named view in the masked schema already rewrites
 * them, while GetUsersAsync lists accounts as user@host. BuildApplyScript and BuildRemoveScript
 * only return statement lists. PreviewDataAsync executes a query built by the same BuildSelect and
 * Expression helpers as the views, so a preview shows the projection a view would. Rule keys are
 * lowered table and column names, so matching ignores case, and MaskedUsers drops accounts marked
 * as always seeing real data before any grant or revoke is written.
 */
using System.Data.Common;
using Microsoft.Extensions.Options;
using MySqlConnector;
using StingrayDbMasking.Models;
using StingrayDbMasking.Providers;

namespace StingrayDbMasking.MySql;

/// <summary>
/// MySQL has no Dynamic Data Masking feature, so this provider builds a masked
/// schema (same behaviour in MySQL and MariaDB):
/// <list type="number">
///   <item>a <c>&lt;schema&gt;_masked</c> schema of <c>SQL SECURITY DEFINER</c>
///         views, each projecting <c>IF(col IS NULL, NULL, &lt;expr&gt;)</c> for masked columns;</item>
///   <item>the masked users are granted <c>SELECT</c> on the masked schema and
///         their own <c>SELECT</c> on the real schema is revoked.</item>
/// </list>
/// DEFINER views query their base table with the definer's privileges, which is
/// what keeps the base-schema revoke effective.
/// </summary>
public sealed class MySqlMaskingProvider(IOptions<MySqlMaskingOptions>? options = null) : MaskingProviderBase
{
    private const string CurrentUserNote = "connection user";

    /// <summary>
    /// Options are optional; without them a new MySqlMaskingOptions supplies the suffix and the
    /// table and revoke switches.
    /// </summary>
    private readonly MySqlMaskingOptions _options = options?.Value ?? new();

    public override DatabaseProviderType Type => DatabaseProviderType.MySql;

    public override string DisplayName => "MySQL / MariaDB";

    public override string MaskingTechnology => "Masked view schema + privilege redirection";

    public override string Requirements => "MySQL 8.0+ or MariaDB 10.5+. The connection needs CREATE, CREATE VIEW, DROP and GRANT OPTION. Masked users must query the '<database>" + _options.MaskedSchemaSuffix + "' schema; their SELECT on the real schema is revoked.";

    /// <summary>
    /// CREATE, GRANT and REVOKE commit implicitly in MySQL, so the script cannot run as one
    /// rolled-back unit.
    /// </summary>
    public override bool SupportsTransactionalScripts => false;

    public override bool SupportsImpersonatedPreview => true;

    public override DbConnection CreateConnection(string connectionString) => new MySqlConnection(connectionString);

    /// <summary>
    /// With a suffix of "_masked", database "shop" maps to "shop_masked"; the text shown by
    /// Requirements uses the same suffix.
    /// </summary>
    public string MaskedSchemaName(string database) => database + _options.MaskedSchemaSuffix;

    public override async Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        // The masked schema name derives from this, so an empty value cannot be allowed through.
        var database = connection.Database;
        if (string.IsNullOrEmpty(database))
        {
            throw new MaskingException("MySqlDatabaseRequired", "The MySQL connection string must specify a Database.");
        }

        // View definitions are keyed by view name ignoring case, so each base table can be checked
        // against its same-named view below; a null definition becomes empty and then matches no
        // column.
        var views = (await QueryAsync(connection,
            "SELECT TABLE_NAME, VIEW_DEFINITION FROM information_schema.VIEWS WHERE TABLE_SCHEMA = @s",
            r => (Table: GetString(r, 0)!, Definition: GetString(r, 1) ?? ""), ct, ("@s", MaskedSchemaName(database))))
            .ToDictionary(v => v.Table, v => v.Definition, StringComparer.OrdinalIgnoreCase);

        var rows = await QueryAsync(connection,
            """
            SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.IS_NULLABLE, c.ORDINAL_POSITION, c.EXTRA
            FROM information_schema.COLUMNS c
            JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
            WHERE c.TABLE_SCHEMA = DATABASE() AND t.TABLE_TYPE = 'BASE TABLE'
            ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION
            """,
            r =>
            {
                var table = GetString(r, 0)!;
                var column = GetString(r, 1)!;
                var dataType = GetString(r, 2)!;
                string? existing = null;
                // A column counts as masked when the view aliases it but not as the plain
                // `table`.`col` AS `col` pass-through BuildSelect writes for unmasked columns; for
                // table users, IF(`users`.`email` is null, …) AS `email` passes both tests and is
                // flagged.
                if (views.TryGetValue(table, out var definition) &&
                    definition.Contains(" AS `" + column + "`", StringComparison.OrdinalIgnoreCase) &&
                    !definition.Contains($"`{table}`.`{column}` AS `{column}`", StringComparison.OrdinalIgnoreCase))
                {
                    existing = "masked view";
                }

                return (Table: table, Column: new ColumnInfo
                {
                    Name = column,
                    DataType = dataType,
                    MaxLength = r.IsDBNull(3) ? null : (int)Math.Min(Convert.ToInt64(r.GetValue(3)), int.MaxValue),
                    IsNullable = GetString(r, 4) == "YES",
                    Ordinal = GetInt(r, 5) ?? 0,
                    Category = Categorize(dataType),
                    ExistingMask = existing
                });
            }, ct);

        // The query's ORDER BY keeps each group's columns in ordinal order; MySQL has no schema
        // level below the database, so the database name doubles as the schema.
        return new DatabaseSchema
        {
            Provider = Type,
            DatabaseName = database,
            ServerVersion = connection.ServerVersion,
            Properties = { ["MaskedSchema"] = MaskedSchemaName(database) },
            Tables = rows.GroupBy(r => r.Table)
                .Select(g => new TableInfo { Schema = database, Name = g.Key, Columns = [.. g.Select(x => x.Column)] })
                .ToList()
        };
    }

    public override async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default)
    {
        // CURRENT_USER() yields the authenticated account as user@host, the same shape as the
        // names built below, so the two can be compared directly.
        var current = (await QueryAsync(connection, "SELECT CURRENT_USER()", r => GetString(r, 0) ?? "", ct)).FirstOrDefault() ?? "";
        try
        {
            return await QueryAsync(connection,
                "SELECT User, Host FROM mysql.user WHERE User NOT IN ('', 'mysql.sys', 'mysql.session', 'mysql.infoschema', 'mariadb.sys') ORDER BY User, Host",
                r =>
                {
                    // Each user@host row is a separate account, so the same user on two hosts
                    // appears twice.
                    var name = GetString(r, 0) + "@" + GetString(r, 1);
                    var isCurrent = string.Equals(name, current, StringComparison.OrdinalIgnoreCase);
                    // root on any host is treated like the connection user, which makes
                    // MaskedUsers skip it later.
                    var root = GetString(r, 0) == "root";
                    return new DatabaseUser
                    {
                        Name = name,
                        Type = "USER",
                        AlwaysSeesRealData = isCurrent || root,
                        IsConnectionUser = isCurrent,
                        Notes = isCurrent ? CurrentUserNote : root ? "root" : null
                    };
                }, ct);
        }
        catch (MySqlException)
        {
            // Without the SELECT privilege on mysql.user there is nothing to pick
            // from; fall back to the user we are already connected as.
            return [new DatabaseUser { Name = current, Type = "USER", AlwaysSeesRealData = true, IsConnectionUser = true, Notes = CurrentUserNote }];
        }
    }

    public override MaskingScript BuildApplyScript(MaskingPlan plan)
    {
        var script = new MaskingScript { Provider = Type, BatchSeparator = ";" };
        var db = plan.Schema.DatabaseName;
        var masked = MaskedSchemaName(db);
        // Lowered keys let BuildSelect find a rule whatever case the plan or the catalog uses.
        var maskMap = ValidRules(plan, script.Warnings)
            .ToDictionary(r => (Table: r.Rule.Table.ToLowerInvariant(), Column: r.Rule.Column.ToLowerInvariant()), r => r.Function);

        script.Statements.Add(new ScriptStatement(
            $"CREATE DATABASE IF NOT EXISTS {Q(masked)}", $"Create masked schema {masked}"));

        var maskedTables = maskMap.Keys.Select(k => k.Table).ToHashSet();
        // With IncludeAllTables every table gets a view, unmasked columns passing straight
        // through, so masked users keep reading all tables after the base revoke; otherwise only
        // tables with at least one rule get a view.
        foreach (var table in plan.Schema.Tables.Where(t => _options.IncludeAllTables || maskedTables.Contains(t.Name.ToLowerInvariant())))
        {
            // CREATE OR REPLACE lets the script run again and overwrite views from an earlier run.
            script.Statements.Add(new ScriptStatement(
                $"CREATE OR REPLACE SQL SECURITY DEFINER VIEW {Q(masked)}.{Q(table.Name)} AS\n{BuildSelect(table, maskMap)}",
                "Masked view for " + table.Name));
        }

        foreach (var user in MaskedUsers(plan, script.Warnings))
        {
            var subject = User(user);
            // The grant comes before the revoke, so the user is never left without any readable
            // schema between the two statements.
            script.Statements.Add(new ScriptStatement($"GRANT SELECT ON {Q(masked)}.* TO {subject}", $"{user} can read the masked schema"));
            if (_options.RevokeBaseSchemaAccess)
            {
                script.Statements.Add(new ScriptStatement($"REVOKE SELECT ON {Q(db)}.* FROM {subject}", $"{user} can no longer read the real schema", IsDestructive: true));
            }
        }

        // Exempt users produce only warnings, never statements, in the AllExceptSelected scope.
        foreach (var user in plan.Profile.Scope == MaskingScope.AllExceptSelected ? plan.ExemptUsers : [])
        {
            script.Warnings.Add($"{user} is exempt and keeps its current privileges on `{db}`.");
        }

        script.Warnings.Add($"Masked users must connect to / query `{masked}` instead of `{db}`. Table or column level grants on `{db}` are not revoked automatically.");
        return script;
    }

    public override MaskingScript BuildRemoveScript(MaskingPlan plan)
    {
        var script = new MaskingScript { Provider = Type, BatchSeparator = ";" };
        var db = plan.Schema.DatabaseName;
        var masked = MaskedSchemaName(db);

        // Base-schema access is not granted back here; when it was revoked, the user only gets a
        // warning containing the GRANT to run.
        foreach (var user in MaskedUsers(plan, script.Warnings))
        {
            script.Statements.Add(new ScriptStatement($"REVOKE SELECT ON {Q(masked)}.* FROM {User(user)}", $"Remove {user} access to the masked schema", IsDestructive: true));
            if (_options.RevokeBaseSchemaAccess)
            {
                script.Warnings.Add($"Restore access for {user} if required: GRANT SELECT ON {Q(db)}.* TO {User(user)};");
            }
        }

        // The whole schema is dropped only when every table had a view; otherwise each table named
        // by any rule, valid or not, loses its view, and IF EXISTS keeps absent views from
        // failing.
        if (_options.IncludeAllTables)
        {
            script.Statements.Add(new ScriptStatement($"DROP DATABASE IF EXISTS {Q(masked)}", $"Drop masked schema {masked}"));
        }
        else
        {
            foreach (var table in plan.Profile.Rules.Select(r => r.Table).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                script.Statements.Add(new ScriptStatement($"DROP VIEW IF EXISTS {Q(masked)}.{Q(table)}", $"Drop masked view {table}"));
            }
        }

        return script;
    }

    public override async Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        // Masks apply only when asUser is in the masked list; any other user, or none, gets an
        // empty map and so the plain projection, and the rule warnings are discarded.
        Dictionary<(string, string), MaskFunction> rules = asUser is not null && plan.MaskedUsers.Contains(asUser, StringComparer.OrdinalIgnoreCase)
            ? ValidRules(plan, []).ToDictionary(r => (r.Rule.Table.ToLowerInvariant(), r.Rule.Column.ToLowerInvariant()), r => r.Function)
            : new Dictionary<(string, string), MaskFunction>();
        await using var cmd = connection.CreateCommand();
        // The query reads the base table directly with the view's expressions; maxRows 0 gives
        // LIMIT 1 and 5000 gives LIMIT 1000.
        cmd.CommandText = $"{BuildSelect(table, rules)} LIMIT {Math.Clamp(maxRows, 1, 1000)}";
        return await ReadPreviewAsync(cmd, asUser, ct);
    }

    /// <summary>
    /// Runs lazily, so warnings are added only as the caller enumerates; users missing from
    /// AllUsers are kept.
    /// </summary>
    private IEnumerable<string> MaskedUsers(MaskingPlan plan, List<string> warnings)
    {
        var lookup = plan.AllUsers.ToDictionary(u => u.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var user in plan.MaskedUsers)
        {
            if (lookup.TryGetValue(user, out var found) && found.AlwaysSeesRealData)
            {
                warnings.Add($"{user} ({found.Notes}) was skipped: revoking its access would lock out the masking tool or an administrator.");
                continue;
            }

            yield return user;
        }
    }

    /// <summary>
    /// For users(id, email) with only email masked, the output is SELECT `users`.`id` AS `id`,
    /// IF(`users`.`email` IS NULL, NULL, …) AS `email` FROM `shop`.`users`, one column per line.
    /// </summary>
    internal static string BuildSelect(TableInfo table, IReadOnlyDictionary<(string, string), MaskFunction> rules)
    {
        var columns = table.Columns.OrderBy(c => c.Ordinal).Select(c =>
        {
            var col = Q(table.Name) + "." + Q(c.Name);
            if (!rules.TryGetValue((table.Name.ToLowerInvariant(), c.Name.ToLowerInvariant()), out var fn))
            {
                return "  " + col + " AS " + Q(c.Name);
            }

            // Wrapping in IF keeps NULLs NULL instead of replacing them with a mask value.
            return $"  IF({col} IS NULL, NULL, {Expression(col, c, fn)}) AS {Q(c.Name)}";
        });
        return $"SELECT\n{string.Join(",\n", columns)}\nFROM {Q(table.Schema)}.{Q(table.Name)}";
    }

    internal static string Expression(string col, ColumnInfo column, MaskFunction fn) => fn.Type switch
    {
        MaskFunctionType.Email => "CONCAT(LEFT(" + col + ", 1), 'XXX@XXXX.com')",
        MaskFunctionType.Partial => $"CASE WHEN CHAR_LENGTH({col}) > {fn.Prefix + fn.Suffix} THEN CONCAT(LEFT({col}, {fn.Prefix}), {Str(fn.Padding)}, RIGHT({col}, {fn.Suffix})) ELSE {Str(fn.Padding)} END",
        MaskFunctionType.Custom => Str(fn.Padding),
        MaskFunctionType.RandomNumber => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"ROUND({fn.RandomStart} + RAND() * ({fn.RandomEnd} - {fn.RandomStart}), {(column.DataType.Contains("int", StringComparison.OrdinalIgnoreCase) ? 0 : 2)})"),
        _ => DefaultValue(column)
    };

    /// <summary>
    /// Categories with no case here fall back to NULL.
    /// </summary>
    private static string DefaultValue(ColumnInfo column) => column.Category switch
    {
        ColumnDataCategory.Character => "'XXXX'",
        ColumnDataCategory.Numeric or ColumnDataCategory.Boolean => "0",
        ColumnDataCategory.DateTime => column.DataType.ToLowerInvariant() switch
        {
            "date" => "CAST('1900-01-01' AS DATE)",
            "time" => "CAST('00:00:00' AS TIME)",
            "year" => "1901",
            _ => "CAST('1900-01-01 00:00:00' AS DATETIME)"
        },
        _ => "NULL"
    };

    /// <summary>Escape backslashes too: NO_BACKSLASH_ESCAPES may be off.</summary>
    internal static string Str(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";

    /// <summary>
    /// Doubling backticks keeps a name inside the quotes: a`b becomes `a``b`.
    /// </summary>
    public static string Q(string identifier) => "`" + identifier.Replace("`", "``") + "`";

    /// <summary>user@host -> 'user'@'host'</summary>
    internal static string User(string name)
    {
        // Splitting at the last @ keeps an @ inside the user part: "a@b@localhost" becomes
        // 'a@b'@'localhost', and a bare "app" becomes 'app'@'%'.
        var at = name.LastIndexOf('@');
        var user = at < 0 ? name : name[..at];
        var host = at < 0 ? "%" : name[(at + 1)..];
        return Str(user) + "@" + Str(host);
    }
}

/*
 * Plain data types that carry a database's schema, its users and a masking profile into the
 * providers, and carry generated scripts and previews back out. A MaskingPlan ties together the
 * schema, every known user and the profile. Its derived user lists split those users into masked
 * and exempt according to the profile's scope, so callers never work out that split themselves.
 */
namespace StingrayDbMasking.Models;

public enum DatabaseProviderType
{
    MySql
}

public enum ColumnDataCategory
{
    Character,
    Numeric,
    Boolean,
    DateTime,
    Other
}

/// <summary>
/// Default is the zero value, so a MaskFunction or rule created without a Type gets the Default
/// mask.
/// </summary>
public enum MaskFunctionType
{
    Default,
    Email,
    Partial,
    Custom,
    RandomNumber
}

public enum MaskingScope
{
    Selected,
    AllExceptSelected
}

/// <summary>
/// Code carries a short identifier, such as MySqlDatabaseRequired, that callers can test separately
/// from the human-readable message.
/// </summary>
public sealed class MaskingException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class DatabaseSchema
{
    public DatabaseProviderType Provider { get; init; }
    public string DatabaseName { get; init; } = "";
    public string? ServerVersion { get; init; }
    public Dictionary<string, string> Properties { get; } = [];
    public IReadOnlyList<TableInfo> Tables { get; init; } = [];
}

public sealed class TableInfo
{
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<ColumnInfo> Columns { get; init; } = [];
}

public sealed class ColumnInfo
{
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "";
    public int? MaxLength { get; init; }
    public bool IsNullable { get; init; }
    public int Ordinal { get; init; }
    public ColumnDataCategory Category { get; init; }
    public string? ExistingMask { get; init; }
}

public sealed class DatabaseUser
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool AlwaysSeesRealData { get; init; }
    public bool IsConnectionUser { get; init; }
    public string? Notes { get; init; }
}

public sealed class MaskFunction
{
    public MaskFunctionType Type { get; init; }
    public int Prefix { get; init; }
    public int Suffix { get; init; }
    public string Padding { get; init; } = "";
    public decimal RandomStart { get; init; }
    public decimal RandomEnd { get; init; }
}

public sealed class MaskingRule
{
    public string Table { get; init; } = "";
    public string Column { get; init; } = "";
    public MaskFunction Function { get; init; } = new();
}

public sealed class MaskingProfile
{
    public MaskingScope Scope { get; init; }

    /// <summary>user@host names: the masked users under Selected, the exempt ones under AllExceptSelected.</summary>
    public IReadOnlyList<string> Users { get; init; } = [];
    public IReadOnlyList<MaskingRule> Rules { get; init; } = [];
}

public sealed class MaskingPlan
{
    public DatabaseSchema Schema { get; init; } = new();
    public MaskingProfile Profile { get; init; } = new();
    public IReadOnlyList<DatabaseUser> AllUsers { get; init; } = [];

    /// <summary>
    /// Under Selected the masked users are exactly Profile.Users, including names that AllUsers
    /// lacks; under AllExceptSelected they are the other known users. Example: users
    /// admin@localhost, a@b@localhost and bob with scope AllExceptSelected and Users [BOB] give
    /// MaskedUsers [admin@localhost, a@b@localhost] and ExemptUsers [BOB].
    /// </summary>
    public IReadOnlyList<string> MaskedUsers => Profile.Scope == MaskingScope.Selected ? Profile.Users : OtherUsers;

    public IReadOnlyList<string> ExemptUsers => Profile.Scope == MaskingScope.Selected ? OtherUsers : Profile.Users;

    /// <summary>
    /// Recomputed on each access. A user counts as listed when its name matches a profile entry
    /// ignoring case, so BOB excludes bob.
    /// </summary>
    private List<string> OtherUsers => [.. AllUsers.Select(u => u.Name).Where(n => !Profile.Users.Contains(n, StringComparer.OrdinalIgnoreCase))];
}

public sealed class MaskingScript
{
    public DatabaseProviderType Provider { get; init; }
    public string BatchSeparator { get; init; } = "";
    public List<ScriptStatement> Statements { get; } = [];
    public List<string> Warnings { get; } = [];
}

public sealed record ScriptStatement(string Sql, string Description, bool IsDestructive = false);

public sealed class DataPreview
{
    public string? AsUser { get; init; }
    public IReadOnlyList<string> Columns { get; init; } = [];

    /// <summary>The values of each row; null stands for SQL NULL.</summary>
    public List<object?[]> Rows { get; } = [];
}

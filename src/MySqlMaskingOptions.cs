namespace StingrayDbMasking.MySql;

public sealed class MySqlMaskingOptions
{
    public string MaskedSchemaSuffix { get; set; } = "_masked";

    /// <summary>When false, only tables with at least one masking rule get a view.</summary>
    public bool IncludeAllTables { get; set; }

    /// <summary>When true, masked users lose their SELECT on the real schema.</summary>
    public bool RevokeBaseSchemaAccess { get; set; } = true;
}

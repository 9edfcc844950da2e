namespace VelleTia.Contracts.Loads;

/// <summary>
/// Capability names an agent advertises; the server checks for a name before sending work that
/// needs it, so an agent without one is treated as lacking it.
/// </summary>
public static class AgentFeatures
{
    public const string ExtractLoadTypes = "extract_load_types";
    public const string ColumnTypes = "column_types";
    public const string ReverseTunnel = "reverse_tunnel";
    /// <summary>The agent can write its own log, and the console can ask for it. Legacy agents simply do not have it.</summary>
    public const string LocalLog = "local_log";
    /// <summary>The agent can apply a source-row deletion set as an idempotent target upsert.</summary>
    public const string DeletionSync = "deletion_sync";
    /// <summary>The agent will forward an arbitrary replace boundary expression to the target DB.</summary>
    public const string ReplaceBoundaryExpressions = "replace_boundary_expressions";
}

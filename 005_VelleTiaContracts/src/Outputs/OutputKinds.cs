namespace VelleTia.Contracts.Outputs;

/// <summary>
/// Wire names for what a step produces.
/// </summary>
public static class OutputKinds
{
    /// <summary>A DuckDB table. The natural return type for extract steps and SQL queries.</summary>
    public const string Table = "table";

    /// <summary>A file on local disk in the agent's outputs directory.</summary>
    public const string File = "file";
}

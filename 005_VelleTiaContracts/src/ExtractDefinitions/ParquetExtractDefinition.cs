using System.Text.Json.Serialization;

namespace VelleTia.Contracts.ExtractDefinitions;

/// <summary>
/// The column layout of the <c>parquet</c> extract: the named columns of a Parquet file's rows.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ParquetExtractDefinition(
    string? File = null,
    IReadOnlyList<string>? Columns = null)
{
    /// <summary>
    /// The Parquet file to read (optional).
    /// </summary>
    public string? File { get; init; } = File;

    /// <summary>
    /// The columns to read, by name in column order (optional).
    /// </summary>
    public IReadOnlyList<string>? Columns { get; init; } = Columns;
}

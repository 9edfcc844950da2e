using System.Text.Json.Serialization;

namespace VelleTia.Contracts.ExtractDefinitions;

/// <summary>
/// The column layout of the <c>odata</c> extract: one entity set of an OData service.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ODataExtractDefinition(string EntitySet, IReadOnlyList<string>? Columns = null)
{
    /// <summary>
    /// The OData entity set to read.
    /// </summary>
    public string EntitySet { get; init; } = EntitySet;

    /// <summary>
    /// The entity's properties to read as columns, in column order (optional).
    /// </summary>
    public IReadOnlyList<string>? Columns { get; init; } = Columns;
}

/*
 * Asks the agent to run discovery on data source DataSourceId at the given endpoint, with a
 * columns flag and an optional schema list. IncludeDefinitions is not in the primary constructor;
 * each extra constructor chains to the primary one and then sets it.
 */
using System.Text.Json.Serialization;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

[MessageType("DiscoverSource", Direction.ServerToAgent)]
public sealed record DiscoverSource(
    long DataSourceId,
    Endpoint Source,
    bool IncludeColumns,
    IReadOnlyList<string>? Schemas = null) : IMessage
{
    /// <summary>
    /// Schemas comes before includeDefinitions here, while the JSON constructor takes them in the
    /// other order, so the two signatures stay distinct.
    /// </summary>
    public DiscoverSource(
        long dataSourceId,
        Endpoint source,
        bool includeColumns,
        IReadOnlyList<string>? schemas,
        bool includeDefinitions) : this(dataSourceId, source, includeColumns, schemas)
    {
        IncludeDefinitions = includeDefinitions;
    }

    // System.Text.Json needs an explicit constructor to bind among the overloads.
    [JsonConstructor]
    private DiscoverSource(
        long dataSourceId,
        Endpoint source,
        bool includeColumns,
        bool includeDefinitions = false,
        IReadOnlyList<string>? schemas = null) : this(dataSourceId, source, includeColumns, schemas)
    {
        IncludeDefinitions = includeDefinitions;
    }

    // Ship the source relation's definition text with the discovery.
    public bool IncludeDefinitions { get; init; }
}

using System.Collections.Generic;

namespace VelleTia.Contracts.StepConfigs;

/// <summary>
/// Bridge-step config for <c>source.discover</c>.
/// </summary>
/// <param name="DataSourceId">Lineage <c>DataSourceId</c>; required.</param>
/// <param name="IncludeColumns">Whether to include columns.</param>
/// <param name="Schemas">Schemas to request.</param>
/// <param name="IncludeDefinitions">Whether to include definitions.</param>
public sealed record DiscoverConfig(
    long DataSourceId,
    bool IncludeColumns = true,
    IReadOnlyList<string>? Schemas = null,
    bool IncludeDefinitions = false)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, so it stays null
    /// unless a caller or the JSON payload supplies it.
    /// </summary>
    public long? DatabaseId { get; init; }
}

using System.Collections.Generic;

namespace VelleTia.Contracts.StepMetrics;

/// <summary>
/// Result shape for <c>source.test_connection</c> hooks. It carries what the connection test learns
/// about the data source.
/// </summary>
public sealed record TestConnectionMetrics(
    long ElapsedMs,
    string? ServerVersion = null,
    bool? DatabaseExists = null,
    IReadOnlyList<BiWorkspace>? Workspaces = null,
    bool? ObjectExists = null);

/// <summary>
/// Discovered BI workspace from <c>source.test_connection</c>.
/// </summary>
/// <param name="Id">Identifier of the workspace.</param>
/// <param name="Name">Display name of the workspace.</param>
public sealed record BiWorkspace(string Id, string Name);

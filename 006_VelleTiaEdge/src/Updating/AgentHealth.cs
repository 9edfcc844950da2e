namespace VelleTia.Edge.Updating;

/// <summary>
/// An observation of a running agent.
/// </summary>
public sealed record AgentHealth(
    string? Version,
    int ProcessId,
    DateTimeOffset ReportedAt,
    bool Connected);

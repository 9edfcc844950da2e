using System.Text.Json.Serialization;

namespace VelleTia.Bridge.Ipc;

/// <summary>Observation of one release update as the local service reports it.</summary>
public sealed record IpcUpdateInfo
{
    /// <summary>
    /// Starts empty rather than null, so a client that prints it never has to check for null first.
    /// </summary>
    public string Version { get; init; } = "";

    /// <summary>When the update's package was received.</summary>
    public DateTimeOffset? ReceivedAt { get; init; }

    /// <summary>
    /// When the update was asked for; stays null when no request time was reported.
    /// </summary>
    public DateTimeOffset? RequestedAt { get; init; }

    /// <summary>
    /// Drives AwaitsApproval, which is derived here and not serialized, so every client reads
    /// approval the same way.
    /// </summary>
    public IpcUpdateStage Stage { get; init; }

    /// <summary>A displayable message about the update.</summary>
    public string? Detail { get; init; }

    /// <summary>Whether the delivered version is older than the running one.</summary>
    public bool IsOlder { get; init; }

    /// <summary>Whether the update is waiting for approval.</summary>
    [JsonIgnore]
    public bool AwaitsApproval => Stage is IpcUpdateStage.AwaitingApproval;
}

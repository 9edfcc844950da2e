using System.Text.Json.Serialization;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// Describes a failure raised by the local service and delivered to a control client.
/// </summary>
public sealed record IpcError(string Code, string Message);

/// <summary>
/// One snapshot of the bridge's state as the local Bridge process reports it. The ctl client and
/// every UI render this single record, so they never contradict one another.
/// </summary>
/// <remarks>
/// Most properties default to "nothing". <see cref="ConfigurationFile"/> and <see cref="BridgeVersion"/>
/// start empty, <see cref="AutoUpdate"/> starts on and <see cref="Services"/> starts as an empty list.
/// </remarks>
public sealed record BridgeStatusInfo
{
    /// <summary>Semantic version of the running Bridge binary, from its assembly information.</summary>
    public string BridgeVersion { get; init; } = "";

    /// <summary>
    /// The same running version in the canonical <c>W.X.Y.Z</c> shape release artifacts carry, or
    /// <c>null</c> when the binary was built from a non-numeric version (a local development tag).
    /// How a control client compares it against a canonical release.
    /// </summary>
    public string? CanonicalVersion { get; init; }

    /// <summary>Whether the local service process is running.</summary>
    public bool ServiceRunning { get; init; }

    /// <summary>Operating-system process id of the service, or <c>null</c> when it is not running.</summary>
    public int? ProcessId { get; init; }

    /// <summary>
    /// When the service last updated its state. <c>null</c> means the service has never reported since it started.
    /// </summary>
    public DateTimeOffset? StateUpdatedAt { get; init; }

    /// <summary>Where the hub link stands; see <see cref="IpcConnectionState"/>.</summary>
    public IpcConnectionState? Connection { get; init; }

    /// <summary>The server's answer to the latest exchange when it judged the current state.</summary>
    public string? Detail { get; init; }

    /// <summary>When the link reached its current state.</summary>
    public DateTimeOffset? Since { get; init; }

    /// <summary>Stable identity of this Bridge; <c>null</c> until enrolled.</summary>
    public Guid? BridgeId { get; init; }

    /// <summary>The entity this Bridge is enrolled in; <c>null</c> until enrolled.</summary>
    public IpcEntityInfo? Entity { get; init; }

    /// <summary>The server address the Bridge is configured for.</summary>
    public string? ServerUrl { get; init; }

    /// <summary>Whether the Bridge is enrolled.</summary>
    public bool Enrolled { get; init; }

    /// <summary>Path of the configuration file the service read.</summary>
    public string ConfigurationFile { get; init; } = "";

    /// <summary>Why the configuration could not be read, or <c>null</c> when it was read.</summary>
    public string? ConfigurationError { get; init; }

    /// <summary>Whether release updates are applied automatically.</summary>
    public bool AutoUpdate { get; init; } = true;

    /// <summary>The current release update, or <c>null</c> when there is none.</summary>
    public IpcUpdateInfo? Update { get; init; }

    /// <summary>The most recent tunnel refusal, or <c>null</c> when there was none.</summary>
    public IpcTunnelRefusal? LastTunnelRefusal { get; init; }

    /// <summary>Status of each service the Bridge relays.</summary>
    public IReadOnlyList<IpcServiceStatus> Services { get; init; } = Array.Empty<IpcServiceStatus>();

    /// <summary>Number of sessions currently open, or <c>null</c> when unknown.</summary>
    public int? OpenSessions { get; init; }

    /// <summary>
    /// Identifier of the caller of this status command. <c>null</c> never means permission is
    /// granted — the capability is <see cref="CallerCanChange"/>.
    /// </summary>
    public string? Caller { get; init; }

    /// <summary>Whether the caller may change the credential reference.</summary>
    public bool CallerCanChange { get; init; }
}

/// <summary>The entity a Bridge is enrolled in.</summary>
public sealed record IpcEntityInfo
{
    /// <summary>
    /// Numeric identity of the entity; defaults to zero when a reply omits it.
    /// </summary>
    public long EntityId { get; init; }

    /// <summary>
    /// Required, so an entity record is never built without a display name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Required alongside the name; the record cannot be constructed with either one left unset.
    /// </summary>
    public required string Slug { get; init; }
}

/// <summary>One service the Bridge relays, as bridge.json holds it.</summary>
public sealed record IpcService
{
    public Guid ServiceKey { get; init; }

    public string Name { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; }

    public bool Enabled { get; init; }
}

/// <summary>The services in bridge.json.</summary>
public sealed record IpcServiceList(IReadOnlyList<IpcService> Services);

/// <summary>A service with what the server and the tunnels say of it.</summary>
public sealed record IpcServiceStatus
{
    public Guid ServiceKey { get; init; }

    public string Name { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; }

    public bool Enabled { get; init; }

    /// <summary>The server's decision on this service.</summary>
    public IpcApproval Approval { get; init; }

    /// <summary>The server's view of the service, for display.</summary>
    public string PelvoTorStatus { get; init; } = "";

    /// <summary>Why the server rejected the service, when it did.</summary>
    public string? ApprovalReason { get; init; }

    /// <summary>Whether the server routes the service; <c>null</c> until it has said.</summary>
    public bool? ServerEnabled { get; init; }

    public int? PublicPort { get; init; }

    public string? PublicAddress { get; init; }

    public int? OpenSessions { get; init; }

    /// <summary>Whether the last check reached the service's host and port; <c>null</c> when none ran.</summary>
    public bool? TargetReachable { get; init; }

    public DateTimeOffset? TargetCheckedAt { get; init; }

    public string? TargetDetail { get; init; }
}

/// <summary>A service to add to bridge.json.</summary>
public sealed record AddServiceRequest
{
    public string Name { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; }

    public bool Enabled { get; init; } = true;
}

/// <summary>
/// A change to one service, named by its key or name. Host and port are locked: a value that
/// differs from the stored one is refused.
/// </summary>
public sealed record EditServiceRequest
{
    public string Service { get; init; } = "";

    public string? Name { get; init; }

    public string? Host { get; init; }

    public int? Port { get; init; }

    public bool? Enabled { get; init; }
}

/// <summary>Names one service, by key or name.</summary>
public sealed record IpcServiceReference(string Service);

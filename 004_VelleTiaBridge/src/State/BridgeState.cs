using System.Text.Json;
using System.Text.Json.Serialization;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.Common;

namespace VelleTia.Bridge.State;

// The bridge's persisted truth: process memory is only a cache; the service
// re-reads this file on every command and control decides what it means. The
// fields are worded for the client presenter, which reuses the Client tab
// renderers over its own connection state.

public sealed record BridgeState
{
    public BridgeConnectionState Connection { get; init; }

    public string? Detail { get; init; }

    public DateTimeOffset? Since { get; init; }

    public Guid? BridgeId { get; init; }

    public string? ServerUrl { get; init; }

    public string? Version { get; init; }

    public string? CanonicalVersion { get; init; }

    public int? ProcessId { get; init; }

    // Refreshed on every durable change so observers can tell the file is live.
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Defaults to empty so a file without a services list yields no entries rather than null.
    /// </summary>
    public IReadOnlyList<BridgeServiceState> Services { get; init; } = [];

    public DateTimeOffset? ServicesAssignedAt { get; init; }

    public BridgeEntity? Entity { get; init; }

    public BridgeUpdateState? Update { get; init; }

    // Why the channel's last tunnel open was refused, as control put it, after
    // the channel already retried once: the approval window stays the only way
    // to answer a server error. Cleared when a tunnel later opens.
    public BridgeTunnelRefusal? LastTunnelRefusal { get; init; }
}

// What this machine knows about one advertised service. TunnelTargetId is the
// phase-19 identity the PLACEMENT uses; ServiceKey names this machine's own
// copy of the settings.
public sealed record BridgeServiceState
{
    public Guid ServiceKey { get; init; }

    public long TunnelTargetId { get; init; }

    public TunnelApproval Approval { get; init; }

    // "Bridge only" placements publish enabled with no port. A disabled source
    // service forces this false, so the two flags are kept apart.
    public bool ServerEnabled { get; init; }

    public int? PublicPort { get; init; }

    public string? PublicAddress { get; init; }

    public string? ApprovalReason { get; init; }

    /// <summary>
    /// Copies the assignment field by field; any field added to both types must be added here too
    /// or it drops silently on every write.
    /// </summary>
    public static BridgeServiceState From(BridgeServiceAssignment assignment) => new()
    {
        ServiceKey = assignment.ServiceKey,
        TunnelTargetId = assignment.TunnelTargetId,
        Approval = assignment.Approval,
        ServerEnabled = assignment.ServerEnabled,
        PublicPort = assignment.PublicPort,
        PublicAddress = assignment.PublicAddress,
        ApprovalReason = assignment.ApprovalReason
    };

    /// <summary>
    /// Order matters: Rejected and Pending win over the enabled flag, and an address is preferred
    /// over a bare port. A null reason reads as "no reason given".
    /// </summary>
    public string Describe() => Approval switch
    {
        TunnelApproval.Rejected => "Rejected by PelvoTor: " + (ApprovalReason ?? "no reason given"),
        TunnelApproval.Pending => "Waiting for PelvoTor approval",
        _ when !ServerEnabled => "Disabled by PelvoTor",
        _ when PublicAddress is { Length: > 0 } address => "Approved, public address " + address,
        _ when PublicPort is { } port => $"Approved, public port {port}",
        _ => "Approved"
    };
}

// The advertised update progress, worded for the client presenter. An agent in
// its own installer has nothing to advertise, so its state drops on the next
// connect until the service relays its supervisor.
public sealed record BridgeUpdateState
{
    /// <summary>
    /// Defaults to empty so a file missing the version still deserializes with a non-null string.
    /// </summary>
    public string Version { get; init; } = "";

    public AgentUpdateStage Stage { get; init; }

    public DateTimeOffset ReceivedAt { get; init; }

    public DateTimeOffset? RequestedAt { get; init; }

    public string? Detail { get; init; }
}

// One refused tunnel open, kept for the status display.
public sealed record BridgeTunnelRefusal
{
    public DateTimeOffset At { get; init; }

    public string Message { get; init; } = "";
}

public sealed class BridgeStateStore(string path)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) }
    };

    public string Path { get; } = path;

    public BridgeState? Read()
    {
        try
        {
            // A missing file is treated as no state yet, the same as an unreadable one.
            return System.IO.File.Exists(Path)
                ? JsonSerializer.Deserialize<BridgeState>(System.IO.File.ReadAllText(Path), Json)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A half-read file mid-write surfaces as "nothing yet"; a later read
            // sees the whole file.
            return null;
        }
    }

    public void Write(BridgeState state)
    {
        // GetDirectoryName returns null only for a root path; a file path always has a directory
        // here. CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var temp = Path + ".tmp";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        // Write to a sibling temp file, then move it over the target, so a reader sees either the
        // old whole file or the new whole file. The temp must sit in the same directory for the
        // move to replace rather than copy.
        System.IO.File.Move(temp, Path, overwrite: true);
    }
}

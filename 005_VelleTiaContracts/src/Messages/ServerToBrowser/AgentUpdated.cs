using System.Text.Json.Serialization;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToBrowser;

// EntityId is an OPTIONAL correlation hint. Set it when the snapshot pertains
// to a specific coverage row (e.g. the agent's liveness ping enriching the
// inventory list) so the browser can match the inventory row directly instead
// of looking up by Hostname. Remain null for agent-scoped updates (e.g. a
// cert deploy ack) that are not tied to one inventory row; the browser falls
// back to AgentId + Hostname matching in that case.
[MessageType("AgentUpdated", Direction.ServerToBrowser)]
public sealed record AgentUpdated(
    long? EntityId,
    bool Removed,
    Guid AgentId,
    string Name,
    string Hostname,
    AgentOs? Os,
    string Version,
    string Status,
    IReadOnlyList<RunType> Capabilities,
    DateTimeOffset LastSeenAt,
    string Location,
    IReadOnlyList<long> EntityIds,
    int? QueueDepth = null,
    string? Rid = null,
    string? PinnedVersion = null,
    bool AllowsUnsignedUpdates = false,
    // Failed self-update record (null FailedUpdateVersion = no failure).
    string? FailedUpdateVersion = null,
    string? FailedUpdateReason = null,
    DateTimeOffset? FailedUpdateAt = null,
    // "Your agent" ownership: which user owns this agent. Null for
    // org-owned enrollment keys. Powers the indigo band in the inventory.
    long? OwnerEntityId = null,
    // One-time enrollment token's expiry (null once the agent connects or
    // for non-token agents). Drives the shrinking resend countdown bar.
    DateTimeOffset? EnrollmentExpiresAt = null,
    // Self-update progress stage; stale (null) once the agent reports a
    // successful hello on the new version.
    AgentUpdateStage? UpdateStage = null,
    string? UpdateStageVersion = null,
    string? UpdateStageMessage = null,
    DateTimeOffset? UpdateStageAt = null)
    : IMessage
{
    // Deserialization entry point: the optional EntityId and Os come after the
    // required members so a payload may omit them.
    [JsonConstructor]
    private AgentUpdated(
        bool removed,
        Guid agentId,
        string name,
        string hostname,
        string version,
        string status,
        IReadOnlyList<RunType> capabilities,
        DateTimeOffset lastSeenAt,
        string location,
        IReadOnlyList<long> entityIds,
        long? entityId = null,
        AgentOs? os = null,
        int? queueDepth = null,
        string? rid = null,
        string? pinnedVersion = null,
        bool allowsUnsignedUpdates = false,
        string? failedUpdateVersion = null,
        string? failedUpdateReason = null,
        DateTimeOffset? failedUpdateAt = null,
        long? ownerEntityId = null,
        DateTimeOffset? enrollmentExpiresAt = null,
        AgentUpdateStage? updateStage = null,
        string? updateStageVersion = null,
        string? updateStageMessage = null,
        DateTimeOffset? updateStageAt = null)
        : this(
            entityId,
            removed,
            agentId,
            name,
            hostname,
            os,
            version,
            status,
            capabilities,
            lastSeenAt,
            location,
            entityIds,
            queueDepth,
            rid,
            pinnedVersion,
            allowsUnsignedUpdates,
            failedUpdateVersion,
            failedUpdateReason,
            failedUpdateAt,
            ownerEntityId,
            enrollmentExpiresAt,
            updateStage,
            updateStageVersion,
            updateStageMessage,
            updateStageAt)
    {
    }
}

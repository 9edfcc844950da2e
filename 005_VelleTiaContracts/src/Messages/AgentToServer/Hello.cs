using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>
/// First message after connection. Advertises the supported process types and the last sequence
/// number the agent received, so the server can detect gaps and trigger STATE_REQUEST.
/// </summary>
[MessageType("Hello", Direction.AgentToServer)]
public sealed record Hello(
    Guid AgentId,
    string AgentVersion,
    AgentOs Os,
    string Rid,
    string Hostname,
    long LastSeqReceived,
    IReadOnlyList<RunType> Capabilities,
    AgentUpdateFailure? LastUpdateFailure = null,
    bool AllowsUnsignedUpdates = false,
    IReadOnlyList<string>? Features = null,
    bool? UpdatesNeedApproval = null) : IMessage;

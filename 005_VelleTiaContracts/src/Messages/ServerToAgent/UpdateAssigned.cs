using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server tells an already-connected agent that the currently assigned
/// <see cref="AgentUpdate"/> row should be probed now. See
/// docs/features/agent-self-update/server-agent-protocol.md for the full
/// state machine and probe algorithm. The same <see cref="AgentUpdate"/>
/// shape is carried by <see cref="Welcome"/> on connect; this message carries
/// it when an assignment appears in the middle of a session.
/// </summary>
[MessageType("UpdateAssigned", Direction.ServerToAgent)]
public sealed record UpdateAssigned(
    AgentUpdate Update) : IMessage;

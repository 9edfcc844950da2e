using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// The first server-to-agent frame on a successful connection. Establishes the
/// authenticated identity, effective policy values, and any same-connection
/// assignments the agent should process before ordinary operation.
///
/// <c>HeartbeatSeconds</c>, <c>MinAgentVersion</c>, and <c>MinProtocolVersion</c>
/// are intentional **extensions** beyond the canonical AgentGateway protocol
/// spec. <c>HeartbeatSeconds</c> is the seed for the very first heartbeat
/// after welcome. Operator-driven change with online effect is a
/// <c>ConfigUpdate</c> with <c>RestartRequired=false</c> whose JSON sets that
/// scheduler's <c>intervalSeconds</c>.
/// </summary>
/// <param name="Update">
/// If the gateway has an Offered AgentUpdate for this agent at
/// Welcome-time, the server includes it here so the agent can probe
/// AssetUrl immediately on reconnect rather than waiting for the next
/// server push. Null when no Offered row exists or the agent is
/// {Idle, NoPending}.
/// </param>
[MessageType("Welcome", Direction.ServerToAgent)]
public sealed record Welcome(
    DateTimeOffset ServerTime,
    int HeartbeatSeconds,
    long ResendFromSeq,
    string MinAgentVersion,
    int MinProtocolVersion,
    AgentUpdate? Update = null) : IMessage;

using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.GatewayToServer;

/// <summary>
/// Gateway tells the server that an authenticated agent socket has closed.
/// Server uses this to flip IsOnline=0 and close UpdateSession rows for the
/// agent. Gateway writes this after the WebSocket transport has stopped and
/// after the gateway connection registry has deterministically removed the
/// matching live connection object.
/// </summary>
[MessageType("AgentDisconnected", Direction.GatewayToServer)]
public sealed record AgentDisconnected(
    Guid AgentId,
    DateTimeOffset At,
    string Reason) : IMessage;

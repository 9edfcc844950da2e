/*
 * Reports to the server that a tunnel session ended, with its closing time, byte totals each way
 * and close reason.
 */
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.GatewayToServer;

/// <summary>
/// Tags the record with its message name and the gateway-to-server direction.
/// </summary>
[MessageType("TunnelSessionClosed", Direction.GatewayToServer)]
public sealed record TunnelSessionClosed(
    Guid TunnelSessionId,
    DateTimeOffset At,
    long BytesIn,
    long BytesOut,
    TunnelCloseReason Reason) : IMessage;

/*
 * Tells the agent to close tunnel session TunnelSessionId, giving the reason for closing it.
 */
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

[MessageType("CloseTunnel", Direction.ServerToAgent)]
public sealed record CloseTunnel(Guid TunnelSessionId, TunnelCloseReason Reason) : IMessage;

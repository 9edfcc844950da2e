using System;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>Result of a tunnel-target TCP reachability probe.</summary>
[MessageType("TunnelTargetProbed", Direction.AgentToServer)]
public sealed record TunnelTargetProbed(
    Guid RequestId,
    bool Reachable,
    long ElapsedMs,
    ErrorCode? ErrorCode = null,
    string? Message = null) : IMessage;

using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server → Agent: open a tunnel session to the target given by Host and Port, valid until
/// <see cref="ExpiresAt"/>.
/// </summary>
/// <remarks>
/// <para>Legacy form: Host + Port is used when ServiceKey is null.</para>
/// <para>Multi-target form: ServiceKey selects the matching target. Host/Port are still
/// populated as a fallback for agents that do not recognise ServiceKey.</para>
/// </remarks>
[MessageType("OpenTunnel", Direction.ServerToAgent)]
public sealed record OpenTunnel(
    Guid TunnelSessionId,
    long TunnelTargetId,
    string Host,
    int Port,
    DateTimeOffset ExpiresAt,
    Guid? ServiceKey = null) : IMessage;

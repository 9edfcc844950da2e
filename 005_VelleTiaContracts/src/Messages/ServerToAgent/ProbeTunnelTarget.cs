using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.ServerToAgent;

/// <summary>
/// Server → Agent: open a short-lived TCP connection to the configured target and report
/// whether the target accepted it.
/// </summary>
/// <remarks>
/// <para>Host + Port addresses the target; ServiceKey optionally selects it.</para>
/// <para>The server allocates a <see cref="RequestId"/> to pair the response with the
/// request.</para>
/// </remarks>
[MessageType("ProbeTunnelTarget", Direction.ServerToAgent)]
public sealed record ProbeTunnelTarget(
    Guid RequestId,
    string Host,
    int Port,
    Guid? ServiceKey = null) : IMessage;

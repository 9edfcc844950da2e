using VelleTia.Contracts.Serialization;

namespace VelleTia.Contracts.Messages.AgentToServer;

/// <summary>Re-presents the agent JWT on an established session.</summary>
[MessageType("ReAuth", Direction.AgentToServer)]
public sealed record ReAuth(string Jwt) : IMessage
{
    /// <inheritdoc/>
    public override string ToString() => "ReAuth { Jwt = <redacted> }";
}

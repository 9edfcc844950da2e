namespace VelleTia.Contracts.Serialization;

/// <summary>
/// Serialized by name or by ordinal depends on the serializer setup; new values are appended at the
/// end so ordinals stay put.
/// </summary>
public enum Direction
{
    AgentToServer,
    ServerToAgent,
    ServerToBrowser,
    Bidirectional,
    BrowserToServer,
    /// <summary>A gateway service speaking to the server, rather than an agent.</summary>
    GatewayToServer,
}

namespace VelleTia.Edge.Identity;

/// <summary>
/// Surface the connection layer consumes. Persistence and token retrieval live in
/// <see cref="IDeviceCredentialStore"/> and <see cref="IAgentTokenProvider"/>.
/// </summary>
public interface IAgentIdentity
{
    /// <summary>
    /// Identifier of this agent.
    /// </summary>
    Guid AgentId { get; }
}

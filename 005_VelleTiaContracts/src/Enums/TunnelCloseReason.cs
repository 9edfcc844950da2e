namespace VelleTia.Contracts.Enums;

/// <summary>
/// Why a tunnelled connection ended.
/// </summary>
/// <remarks>
/// A blocked target and an unreachable one are different failures with different owners. A block is a
/// policy outcome — nothing is wrong, and the cure is allow-listing.
/// </remarks>
public enum TunnelCloseReason
{
    /// <summary>
    /// Either end closing normally; these two are not failures.
    /// </summary>
    ClientClosed,
    TargetClosed,
    /// <summary>The target is not on the agent's allowed list, or reverse tunnelling has not been enabled.</summary>
    TargetBlocked,
    /// <summary>Nothing was listening, or it refused the connection.</summary>
    TargetUnreachable,
    /// <summary>The target did not answer in time.</summary>
    TargetTimeout,
    /// <summary>The agent did not answer the open request within the server's RPC deadline.</summary>
    AgentTimeout,
    /// <summary>
    /// The agent's connection dropped while the tunnel was open.
    /// </summary>
    AgentDisconnected,
    /// <summary>The agent was disabled while the tunnel was open.</summary>
    Disabled,
    /// <summary>The tunnel was deleted.</summary>
    Deleted,
    /// <summary>The gateway process restarted and the connection with it.</summary>
    GatewayRestart,
}

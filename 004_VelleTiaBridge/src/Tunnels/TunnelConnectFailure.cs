namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// The three failures PelvoTor wants told apart: blocked, unreachable, timeout.
/// </summary>
public enum TunnelConnectFailure
{
    /// <summary>The machine refused the connection, or has no address for the host; retrying will not help.</summary>
    Blocked,

    /// <summary>The network or the host could not be reached.</summary>
    Unreachable,

    /// <summary>The target did not answer within the timeout.</summary>
    Timeout,
}

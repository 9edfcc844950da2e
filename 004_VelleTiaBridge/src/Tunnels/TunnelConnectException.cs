namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// A tunnel destination that could not be connected, with the <see cref="TunnelConnectFailure"/> PelvoTor is told.
/// The message says why, in words an operator can act on.
/// </summary>
public sealed class TunnelConnectException(TunnelConnectFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>Which of the three failures this is.</summary>
    public TunnelConnectFailure Failure { get; } = failure;
}

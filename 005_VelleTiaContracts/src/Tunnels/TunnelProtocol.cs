namespace VelleTia.Contracts.Tunnels;

/// <summary>
/// The http-proxy tunnel's websocket contract: the host pairs an agent's websocket by its tunnel-session id,
/// served on <see cref="Route"/>.
/// </summary>
public static class TunnelProtocol
{
    /// <summary>Route template the host serves the pairing endpoint on.</summary>
    public const string Route = "/tunnel/{tunnelSessionId:guid}";

    /// <summary>How long either side waits for its partner to arrive before the host closes the websocket.</summary>
    public static readonly TimeSpan PairTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Close codes the agent sends back over its websocket (application-defined 4000-4999 range) so the
    /// host can distinguish them without caring about the human-readable close reason string.
    /// </summary>
    public const int CloseTargetBlocked = 4001;
    public const int CloseTargetUnreachable = 4002;
    public const int CloseTargetTimeout = 4003;

    public static string Path(Guid tunnelSessionId)
    {
        return $"/tunnel/{tunnelSessionId:D}";
    }
}

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// The Bridge's own service-tunnel limits.
/// </summary>
public sealed class TunnelOptions
{
    /// <summary>How long dialling a destination may take.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>The most tunnel connections this Bridge serves at once; a connection past it is refused, not queued.</summary>
    public int MaxConcurrent { get; set; } = 50;

    /// <summary>The size of each direction's copy buffer.</summary>
    public int BufferSize { get; set; } = 65536;

    /// <summary>How often the data socket is pinged, so a remote intermediary that drops an idle connection does not.</summary>
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long either side is allowed to end a connection on its own before it is aborted.</summary>
    public TimeSpan CloseGrace { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Whether tunnel destinations are checked before they are dialled; on by default.
    /// </summary>
    public bool CheckTargets { get; set; } = true;
}

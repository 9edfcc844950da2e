namespace VelleTia.Bridge.Ipc;

/// <summary>
/// Tuning of the local named pipe. Every option has a sensible default; they exist so the tests can
/// use a tiny connection cap and a short idle timeout.
/// </summary>
public sealed class BridgeIpcOptions
{
    /// <summary>
    /// Overrides the platform service account as the account allowed past the caller check. Test
    /// use only: it is not settable from appsettings.
    /// </summary>
    internal string? ServiceAccountOverride { get; set; }

    /// <summary>
    /// How long the server waits for the next command after a response on a kept-open connection
    /// before closing it — a command quits with its one connection open, and an open-and-idle line
    /// must not pin the server, or a bounded share of it (MaxConnections).
    /// </summary>
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How many connections the server serves at once; a command arriving while this many are open
    /// waits. Bounds what a misbehaving caller can spend.
    /// </summary>
    public int MaxConnections { get; set; } = 16;
}

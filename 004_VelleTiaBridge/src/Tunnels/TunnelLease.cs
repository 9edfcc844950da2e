namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// One tunnel connection's place in the <see cref="TunnelRegistry"/>: held from the reservation until the
/// connection has ended, and the handle by which it is closed from outside.
/// </summary>
public sealed class TunnelLease : IDisposable
{
    private readonly TunnelRegistry registry;
    private readonly CancellationTokenSource closed = new();
    private string? closeReason;

    internal TunnelLease(TunnelRegistry registry, Guid tunnelSessionId, Guid? serviceKey)
    {
        this.registry = registry;
        TunnelSessionId = tunnelSessionId;
        ServiceKey = serviceKey;
    }

    public Guid TunnelSessionId { get; }

    /// <summary>The service the command named; <see langword="null"/> when it named none.</summary>
    public Guid? ServiceKey { get; }

    /// <summary>Fires when the connection is closed from outside (PelvoTor, a configuration change, shutdown).</summary>
    public CancellationToken Closed => closed.Token;

    /// <summary>Why the connection was closed from outside; <see langword="null"/> while it was not.</summary>
    public string? CloseReason => Volatile.Read(ref closeReason);

    /// <summary>Closes the connection; the first reason given is the one kept.</summary>
    public void Close(string reason)
    {
        Interlocked.CompareExchange(ref closeReason, reason, null);
        // The source is never disposed, so a close that races the end of the connection is harmless.
        closed.Cancel();
    }

    /// <summary>Gives the place back: the connection has ended.</summary>
    public void Dispose() => registry.Release(this);
}

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// The tunnel connections this Bridge serves right now: at most <see cref="TunnelOptions.MaxConcurrent"/>,
/// one per tunnel session id, each held by its <see cref="TunnelLease"/>.
/// </summary>
public sealed class TunnelRegistry(TunnelOptions options)
{
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, TunnelLease> open = [];

    /// <summary>Reserves a place for a tunnel session; <paramref name="lease"/> is set only when it is <see cref="TunnelReservation.Reserved"/>.</summary>
    public TunnelReservation TryReserve(Guid tunnelSessionId, Guid? serviceKey, out TunnelLease? lease)
    {
        lease = null;
        lock (gate)
        {
            if (open.ContainsKey(tunnelSessionId))
                return TunnelReservation.Duplicate;
            if (open.Count >= options.MaxConcurrent)
                return TunnelReservation.Full;

            lease = new TunnelLease(this, tunnelSessionId, serviceKey);
            open.Add(tunnelSessionId, lease);
            return TunnelReservation.Reserved;
        }
    }

    /// <summary>How many tunnel connections are open, per service key.</summary>
    public IReadOnlyDictionary<Guid, int> OpenByService()
    {
        lock (gate)
        {
            return open.Values
                .Where(lease => lease.ServiceKey is { } key && key != Guid.Empty)
                .GroupBy(lease => lease.ServiceKey!.Value)
                .ToDictionary(group => group.Key, group => group.Count());
        }
    }

    /// <summary>Closes one tunnel session; <see langword="false"/> when it is not open.</summary>
    public bool Close(Guid tunnelSessionId, string reason)
    {
        TunnelLease? lease;
        lock (gate)
            open.TryGetValue(tunnelSessionId, out lease);

        // Closed outside the lock: cancelling runs the connection's own callbacks.
        lease?.Close(reason);
        return lease is not null;
    }

    /// <summary>Closes every tunnel connection to one service; returns how many were open.</summary>
    public int CloseService(Guid serviceKey, string reason) => CloseWhere(lease => lease.ServiceKey == serviceKey, reason);

    /// <summary>Closes every tunnel connection.</summary>
    public int CloseAll(string reason) => CloseWhere(_ => true, reason);

    internal void Release(TunnelLease lease)
    {
        lock (gate)
        {
            // Only the lease that holds the place gives it back.
            if (open.TryGetValue(lease.TunnelSessionId, out var held) && ReferenceEquals(held, lease))
                open.Remove(lease.TunnelSessionId);
        }
    }

    private int CloseWhere(Func<TunnelLease, bool> which, string reason)
    {
        List<TunnelLease> closing;
        lock (gate)
            closing = [.. open.Values.Where(which)];

        foreach (var lease in closing)
            lease.Close(reason);
        return closing.Count;
    }
}

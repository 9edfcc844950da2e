using System.Collections.Concurrent;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// The last check of each destination this Bridge dialled (a tunnel, a probe, a test), kept for the status:
/// whether it was reached, when, and why not.
/// </summary>
public sealed class TunnelTargetHealth(TimeProvider time)
{
    private readonly ConcurrentDictionary<(string Host, int Port), TunnelTargetReading> readings = new();

    /// <summary>The last check of <paramref name="host"/>:<paramref name="port"/>, or <see langword="null"/> when none ran.</summary>
    public TunnelTargetReading? Of(string host, int port) =>
        readings.TryGetValue(Key(host, port), out var reading) ? reading : null;

    /// <summary>Records the outcome of one dial.</summary>
    public void Record(string host, int port, bool reachable, string? detail) =>
        readings[Key(host, port)] = new TunnelTargetReading(reachable, time.GetUtcNow(), detail);

    // Host names are compared without case and surrounding blanks, as the configuration compares them.
    private static (string, int) Key(string host, int port) => (host.Trim().ToLowerInvariant(), port);
}

/// <summary>One check of a destination: <paramref name="Detail"/> says why it was not reached.</summary>
public sealed record TunnelTargetReading(bool Reachable, DateTimeOffset CheckedAt, string? Detail);

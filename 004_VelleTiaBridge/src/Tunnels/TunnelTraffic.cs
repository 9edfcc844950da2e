namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// What one tunnel connection carried: bytes from the data socket to the destination (<paramref name="BytesIn"/>),
/// bytes back (<paramref name="BytesOut"/>), and how it ended.
/// </summary>
public sealed record TunnelTraffic(long BytesIn, long BytesOut, TunnelPumpEnd End);

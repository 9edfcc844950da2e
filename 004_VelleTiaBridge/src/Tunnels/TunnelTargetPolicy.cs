using System.Net;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Which resolved addresses a tunnel may be dialled to. A tunnel carries one TCP connection, so only a
/// single machine's address will do: the unspecified address, broadcast and multicast are refused
/// (<see cref="TunnelConnectFailure.Blocked"/>) rather than handed to the network stack.
/// </summary>
public sealed class TunnelTargetPolicy
{
    /// <summary>Why <paramref name="address"/> may not be dialled, or <see langword="null"/> when it may.</summary>
    public string? Refuses(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return $"{address} is the unspecified address, not a machine";
        if (address.Equals(IPAddress.Broadcast))
            return $"{address} is the broadcast address, not a machine";
        if (address.IsIPv6Multicast || (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.GetAddressBytes()[0] is >= 224 and <= 239))
            return $"{address} is a multicast address, not a machine";
        return null;
    }
}

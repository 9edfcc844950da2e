using System.Net;
using System.Net.Sockets;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Opens the TCP connection to a tunnel destination within <see cref="TunnelOptions.ConnectTimeout"/>, and
/// tells its failures apart: refused or unknown host is <see cref="TunnelConnectFailure.Blocked"/>, no
/// route <see cref="TunnelConnectFailure.Unreachable"/>, no answer <see cref="TunnelConnectFailure.Timeout"/>.
/// </summary>
/// <remarks>
/// Each outcome is recorded in <see cref="TunnelTargetHealth"/> when there is one; a dial cancelled by the
/// caller records nothing.
/// </remarks>
public sealed class TunnelTargetDialer(TunnelTargetPolicy policy, TunnelOptions options, TimeProvider time, TunnelTargetHealth? health = null)
{
    /// <summary>The connected socket, owned by the caller; a failure throws <see cref="TunnelConnectException"/>.</summary>
    public async Task<Socket> ConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        try
        {
            var socket = await DialAsync(host, port, cancellationToken).ConfigureAwait(false);
            health?.Record(host, port, reachable: true, detail: null);
            return socket;
        }
        catch (TunnelConnectException ex)
        {
            health?.Record(host, port, reachable: false, ex.Message);
            throw;
        }
    }

    private async Task<Socket> DialAsync(string host, int port, CancellationToken cancellationToken)
    {
        // The timeout covers the name lookup and the connect together.
        using var timeout = new CancellationTokenSource(options.ConnectTimeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

        Socket? socket = null;
        try
        {
            var addresses = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(host, linked.Token).ConfigureAwait(false);

            // Only the addresses the policy refuses are dropped; with none left the first refusal is the reason.
            if (options.CheckTargets && addresses.Length > 0 && addresses.All(address => policy.Refuses(address) is not null))
                throw new TunnelConnectException(TunnelConnectFailure.Blocked, $"{host}:{port} may not be dialled: {policy.Refuses(addresses[0])}.");
            if (options.CheckTargets)
                addresses = [.. addresses.Where(address => policy.Refuses(address) is null)];

            if (addresses.Length == 0)
                throw new TunnelConnectException(TunnelConnectFailure.Blocked, $"{host} has no address.");

            // Dual-mode where the machine has IPv6, so IPv4 and IPv6 addresses are tried in turn.
            socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(addresses, port, linked.Token).ConfigureAwait(false);
            return socket;
        }
        catch (SocketException ex)
        {
            socket?.Dispose();
            throw Failure(ex, host, port);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            socket?.Dispose();
            throw new TunnelConnectException(TunnelConnectFailure.Timeout, $"{host}:{port} did not answer within {options.ConnectTimeout.TotalSeconds:0.#} s.");
        }
        catch
        {
            socket?.Dispose();
            throw;
        }
    }

    private static TunnelConnectException Failure(SocketException ex, string host, int port) => ex.SocketErrorCode switch
    {
        SocketError.ConnectionRefused => new(TunnelConnectFailure.Blocked, $"{host}:{port} refused the connection: nothing listens there, or a firewall turns it away.", ex),
        SocketError.HostNotFound or SocketError.NoData => new(TunnelConnectFailure.Blocked, $"{host} has no address: the name is not known.", ex),
        SocketError.TimedOut => new(TunnelConnectFailure.Timeout, $"{host}:{port} did not answer.", ex),
        _ => new(TunnelConnectFailure.Unreachable, $"{host}:{port} could not be reached: {ex.Message}", ex),
    };
}

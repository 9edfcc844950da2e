using System.Net.WebSockets;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Opens the data socket the Bridge serves a tunnel connection on.
/// </summary>
/// <remarks>
/// A data socket is made once, for one connection, and that connection ends with it.
/// </remarks>
public sealed class TunnelDataSocketFactory(TunnelOptions options)
{
    /// <summary>
    /// Connects the data socket with the agent token in the Authorization header. The URL carries no
    /// credential at all.
    /// </summary>
    public async Task<WebSocket> ConnectAsync(Uri endpoint, string bearerToken, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            // Pings keep intermediaries from dropping an idle tunnel.
            socket.Options.KeepAliveInterval = options.KeepAliveInterval;
            // The token goes in a header so it stays out of the URL.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + bearerToken);
            await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // Disposes a socket that never connected; on success the caller owns it.
            socket.Dispose();
            throw;
        }
    }
}

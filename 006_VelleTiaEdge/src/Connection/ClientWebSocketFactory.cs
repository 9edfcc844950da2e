using System.Net.WebSockets;

namespace VelleTia.Edge.Connection;

/// <summary>
/// Real transport: native .NET client WebSocket.
/// </summary>
public sealed class ClientWebSocketFactory : IWebSocketFactory
{
    public async Task<WebSocket> ConnectAsync(Uri endpoint, string bearerToken, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        try
        {
            // Request header, never a query string: it stays out of reverse-proxy access logs.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + bearerToken);
            await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // The socket is disposed on any failure, including cancellation, so a half-opened
            // connection is never leaked to the caller.
            socket.Dispose();
            throw;
        }
    }
}

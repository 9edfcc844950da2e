using System.Net.WebSockets;

namespace VelleTia.Edge.Connection;

/// <summary>Opens agent WebSocket connections.</summary>
public interface IWebSocketFactory
{
    /// <summary>Opens a connection to <paramref name="endpoint"/> presenting the bearer token.</summary>
    Task<WebSocket> ConnectAsync(Uri endpoint, string bearerToken, CancellationToken cancellationToken);
}

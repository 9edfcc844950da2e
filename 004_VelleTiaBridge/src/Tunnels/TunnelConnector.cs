using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using VelleTia.Bridge.State;
using VelleTia.Edge.Connection;
using VelleTia.Edge.Identity;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.ServerToAgent;
using VelleTia.Contracts.Tunnels;
using Microsoft.Extensions.Logging;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Opens one tunnel connection: dials the destination the operator registered under the service key
/// the user named, opens the data socket the seam asked for, and joins them until either side ends.
/// </summary>
/// <remarks>
/// The destination arrives as a <b>service key</b>, never a host: a Bridge opens nothing a user picks.
/// The sockets are disposed whichever way the connection ends.
/// </remarks>
public sealed class TunnelConnector
{
    /// <summary>
    /// The longest WebSocket close description, in bytes.
    /// A close with a longer reason is refused by the framework.
    /// </summary>
    private const int MaxCloseDescriptionBytes = 123;

    /// <summary>Close status sent when the destination was blocked.</summary>
    private const WebSocketCloseStatus TargetBlockedStatus = (WebSocketCloseStatus)4001;

    /// <summary>Close status sent when the tunnel could not be served.</summary>
    private const WebSocketCloseStatus TunnelFailedStatus = (WebSocketCloseStatus)4002;

    /// <summary>Close status sent when dialling the destination timed out.</summary>
    private const WebSocketCloseStatus TargetTimeoutStatus = (WebSocketCloseStatus)4003;

    private readonly Func<ServerAddress> server;
    private readonly TunnelDataSocketFactory sockets;
    private readonly IAgentTokenProvider tokens;
    private readonly ServiceAllowlist services;
    private readonly TunnelTargetDialer dialer;
    private readonly TunnelPump pump;
    private readonly TunnelOptions options;
    private readonly TimeProvider time;
    private readonly BridgeStatus status;
    private readonly ILogger<TunnelConnector> log;

    public TunnelConnector(
        Func<ServerAddress> server,
        TunnelDataSocketFactory sockets,
        IAgentTokenProvider tokens,
        ServiceAllowlist services,
        TunnelTargetDialer dialer,
        TunnelPump pump,
        TunnelOptions options,
        TimeProvider time,
        BridgeStatus status,
        ILogger<TunnelConnector> logger)
    {
        this.server = server;
        this.sockets = sockets;
        this.tokens = tokens;
        this.services = services;
        this.dialer = dialer;
        this.pump = pump;
        this.options = options;
        this.time = time;
        this.status = status;
        this.log = logger;
    }

    /// <summary>
    /// Serves one tunnel connection the relay asked to open, end to end.
    /// </summary>
    public async Task RunAsync(OpenTunnel open, TunnelLease lease)
    {
        // The lease's Closed token ends the dial and the pump alike, so a lease closed at any
        // point stops the whole connection.
        var closed = lease.Closed;

        // The data socket is opened before the destination is resolved, so a refusal or failed
        // dial can still be reported as a close frame on it.
        WebSocket? socket = await OpenDataSocketAsync(open, closed).ConfigureAwait(false);
        if (socket is null)
            return;

        // Disposing the socket here covers every exit below, including the early returns after a
        // failed dial.
        using (socket)
        {
            TunnelDestination destination;
            Socket target;
            try
            {
                // Only the service key is looked up; the relay never supplies a host or port.
                destination = services.Resolve(open.ServiceKey);
                target = await dialer.ConnectAsync(destination.Host, destination.Port, closed).ConfigureAwait(false);
            }
            catch (TunnelConnectException ex)
            {
                log.LogWarning("Tunnel session {TunnelSessionId} (tunnel {TunnelTargetId}, service {ServiceKey}) did not open: {Reason}", open.TunnelSessionId, open.TunnelTargetId, open.ServiceKey, ex.Message);
                // The reason rides in the data socket's close frame.
                if (ex.Failure == TunnelConnectFailure.Blocked)
                    status.ReportTunnelRefusal("A PelvoTor tunnel connection was refused: " + ex.Message);
                // Maps each failure to its own close code in the 4000 range: blocked 4001, timeout
                // 4003, anything else 4002.
                var status1 = ex.Failure switch
                {
                    TunnelConnectFailure.Blocked => TargetBlockedStatus,
                    TunnelConnectFailure.Timeout => TargetTimeoutStatus,
                    _ => TunnelFailedStatus,
                };
                await CloseAsync(socket, status1, ex.Message).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation here means the lease closed, not a fault, so it ends with a normal
                // closure.
                await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "The Bridge closed the tunnel connection.").ConfigureAwait(false);
                return;
            }

            using (target)
            {
                log.LogInformation("Tunnel session {TunnelSessionId} (tunnel {TunnelTargetId}) open to service '{Service}' at {Host}:{Port}.", open.TunnelSessionId, open.TunnelTargetId, destination.Name, destination.Host, destination.Port);

                // ownsSocket is false because the enclosing using on target already disposes the
                // socket; the stream only wraps it.
                await using (var stream = new NetworkStream(target, ownsSocket: false))
                {
                    // The pump closes the data socket itself before it returns, so no CloseAsync
                    // follows here.
                    var traffic = await pump.RunAsync(socket, stream, closed).ConfigureAwait(false);

                    // The lease's close reason is appended only when it was set, for example ",
                    // reason" after the end kind.
                    log.LogInformation("Tunnel session {TunnelSessionId} to service '{Service}' at {Host}:{Port} ended ({End}{Reason}): {BytesIn} bytes in, {BytesOut} bytes out.", open.TunnelSessionId, destination.Name, destination.Host, destination.Port, traffic.End, lease.CloseReason is { } ended ? $", {ended}" : string.Empty, traffic.BytesIn, traffic.BytesOut);
                }
            }
        }
    }

    /// <summary>
    /// Answers an <c>OpenTunnel</c> the Bridge refuses, by opening the data socket it was asked for and
    /// failing it. The reason rides on that socket.
    /// </summary>
    public async Task RefuseAsync(OpenTunnel open, CancellationToken stopping)
    {
        WebSocket? socket = await OpenDataSocketAsync(open, stopping).ConfigureAwait(false);
        if (socket is null)
            return;

        using (socket)
        {
            // Called when the MaxConcurrent cap is reached; the data socket is still opened so the
            // peer waiting on it hears why.
            var reason = $"The Bridge already carries {options.MaxConcurrent} tunnel connections; try again later.";
            log.LogWarning("Tunnel session {TunnelSessionId} (tunnel {TunnelTargetId}) refused: {Reason}", open.TunnelSessionId, open.TunnelTargetId, reason);
            await CloseAsync(socket, TunnelFailedStatus, reason).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens the data socket the seam asked for. <c>null</c> when it could not.
    /// </summary>
    private async Task<WebSocket?> OpenDataSocketAsync(OpenTunnel open, CancellationToken cancellationToken)
    {
        ServerAddress? location = server();

        if (location is null)
        {
            log.LogError("Tunnel session {TunnelSessionId} cannot open: this Bridge has no server address configured.", open.TunnelSessionId);
            return null;
        }

        // The path is built from the session id, so each session gets its own data socket
        // endpoint.
        var endpoint = location.Socket(TunnelProtocol.Path(open.TunnelSessionId));

        try
        {
            var token = await tokens.GetAsync(cancellationToken).ConfigureAwait(false);
            return await sockets.ConnectAsync(endpoint, token.Jwt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            log.LogWarning("Tunnel session {TunnelSessionId}: the gateway did not accept the data socket at {Endpoint}: {Error}", open.TunnelSessionId, endpoint, ex.Message);
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Closes the socket with a verdict, bounded by <see cref="TunnelOptions.CloseGrace"/> on the
    /// injected time provider; a close that fails or runs out of time aborts the socket.
    /// </summary>
    private async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string description)
    {
        try
        {
            // The grace timer runs on the injected TimeProvider, so tests can advance it without
            // waiting.
            using var grace = new CancellationTokenSource(options.CloseGrace, time);
            await socket.CloseAsync(status, Fit(description), grace.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A close that throws or outruns the grace period leaves the socket unusable, so it is
            // aborted.
            socket.Abort();
        }
    }

    /// <summary>
    /// Clips a close description to what <see cref="WebSocket.CloseAsync(WebSocketCloseStatus, string?, CancellationToken)"/>
    /// will take.
    /// </summary>
    /// <remarks>
    /// The head is kept and the tail is replaced by "...".
    /// </remarks>
    internal static string Fit(string description)
    {
        // The limit counts UTF-8 bytes, not characters: 60 two-byte characters already come to 120
        // bytes.
        if (Encoding.UTF8.GetByteCount(description) <= MaxCloseDescriptionBytes)
            return description;

        // Drop one character at a time until the text and the ellipsis fit.
        var kept = description.Length;
        // Trims until the head fits in 120 bytes, leaving room for the three-byte ASCII "...".
        // Cutting by char count could split a surrogate pair, but the byte count still bounds the
        // result.
        while (Encoding.UTF8.GetByteCount(description.AsSpan(0, kept)) > MaxCloseDescriptionBytes - 3)
            kept--;
        return string.Concat(description.AsSpan(0, kept), "...");
    }
}

using System.Diagnostics;
using System.Net.Sockets;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.AgentToServer;
using VelleTia.Contracts.Messages.ServerToAgent;
using Microsoft.Extensions.Logging;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Answers a <see cref="ProbeTunnelTarget"/> from the service allowlist: resolves one registered
/// service and TCP-connects it, without dialling anything a user names.
/// </summary>
/// <remarks>
/// <para>
/// The same dial and the same allowlist as a real tunnel, so what the browser is told is what a tunnel
/// would do.
/// </para>
/// <para>
/// TCP-connect only: no bytes are sent to the service.
/// </para>
/// </remarks>
public sealed class TunnelProbeRunner(
    ServiceAllowlist services,
    TunnelTargetDialer dialer,
    ITunnelProbePublisher publisher,
    ILogger<TunnelProbeRunner> logger)
{
    /// <summary>
    /// Answers one <see cref="ProbeTunnelTarget"/> and publishes the result.
    /// </summary>
    public async Task RunAsync(ProbeTunnelTarget probe, CancellationToken cancellationToken)
    {
        // Timing starts before the lookup, so a blocked or unknown key still reports an elapsed
        // time.
        var started = Stopwatch.GetTimestamp();

        // A placeholder for the log, used when Resolve throws before the destination is known.
        var target = $"service {probe.ServiceKey?.ToString() ?? "(none)"}";

        TunnelTargetProbed result;
        try
        {
            var destination = services.Resolve(probe.ServiceKey);
            target = $"service '{destination.Name}' at {destination.Host}:{destination.Port}";

            // The socket is disposed at once; reaching it is the whole probe.
            using var socket = await dialer.ConnectAsync(destination.Host, destination.Port, cancellationToken).ConfigureAwait(false);
            result = new TunnelTargetProbed(probe.RequestId, Reachable: true, Elapsed(started));
        }
        catch (TunnelConnectException ex)
        {
            // Blocked maps to TunnelTargetBlocked, and every other dial failure maps to
            // TunnelTargetUnreachable.
            result = new TunnelTargetProbed(probe.RequestId, Reachable: false, Elapsed(started), ex.Failure == TunnelConnectFailure.Blocked ? ErrorCode.TunnelTargetBlocked : ErrorCode.TunnelTargetUnreachable, ex.Message);
        }

        logger.LogInformation("Tunnel probe {RequestId} to {Target}: {Outcome} in {ElapsedMs} ms.", probe.RequestId, target, result.Reachable ? "reachable" : result.Message, result.ElapsedMs);

        // The result is published whether the target was reachable or not.
        await publisher.PublishAsync(result, cancellationToken).ConfigureAwait(false);
    }

    private static long Elapsed(long started) => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
}

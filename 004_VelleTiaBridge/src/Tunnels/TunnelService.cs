using Microsoft.Extensions.Hosting;
using VelleTia.Contracts.Messages.ServerToAgent;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Carries out PelvoTor's tunnel commands. Each returns at once: the connection or the check runs on
/// its own, so the control connection keeps reading while a destination is dialled.
/// </summary>
public sealed class TunnelService
{
    private readonly TunnelRegistry registry;
    private readonly TunnelConnector connector;
    private readonly TunnelProbeRunner probes;
    private readonly CancellationToken stopping;
    private readonly ILogger<TunnelService> log;

    public TunnelService(
        TunnelRegistry registry,
        TunnelConnector connector,
        TunnelProbeRunner probes,
        IHostApplicationLifetime lifetime,
        ILogger<TunnelService> logger)
    {
        this.registry = registry;
        this.connector = connector;
        this.probes = probes;
        this.stopping = lifetime.ApplicationStopping;
        this.log = logger;

        // Open connections end with a close of their own rather than a dropped socket.
        stopping.Register(() => registry.CloseAll("the Bridge is stopping"));
    }

    /// <summary>Serves an <see cref="OpenTunnel"/>, or refuses it past <see cref="TunnelOptions.MaxConcurrent"/>.</summary>
    public void Open(OpenTunnel open)
    {
        switch (registry.TryReserve(open.TunnelSessionId, open.ServiceKey, out var lease))
        {
            case TunnelReservation.Reserved:
                _ = Task.Run(() => RunAsync(open, lease!), CancellationToken.None);
                break;

            case TunnelReservation.Full:
                _ = Task.Run(() => Quietly(connector.RefuseAsync(open, stopping), open.TunnelSessionId), CancellationToken.None);
                break;

            case TunnelReservation.Duplicate:
                // A command delivered again while its connection runs is already being served.
                log.LogInformation("Tunnel session {TunnelSessionId} is already open; the repeated command is ignored.", open.TunnelSessionId);
                break;
        }
    }

    /// <summary>Ends the tunnel session PelvoTor closed.</summary>
    public void Close(CloseTunnel close)
    {
        if (!registry.Close(close.TunnelSessionId, $"PelvoTor closed it ({close.Reason})"))
            log.LogDebug("Tunnel session {TunnelSessionId} to close is not open.", close.TunnelSessionId);
    }

    /// <summary>Checks a service PelvoTor asked about and publishes the answer.</summary>
    public void Probe(ProbeTunnelTarget probe) =>
        _ = Task.Run(() => Quietly(probes.RunAsync(probe, stopping), probe.RequestId), CancellationToken.None);

    private async Task RunAsync(OpenTunnel open, TunnelLease lease)
    {
        // The place is given back however the connection ends.
        using (lease)
            await Quietly(connector.RunAsync(open, lease), open.TunnelSessionId).ConfigureAwait(false);
    }

    private async Task Quietly(Task work, Guid id)
    {
        try
        {
            await work.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Tunnel command {Id} failed.", id);
        }
    }
}

using VelleTia.Contracts.Messages.AgentToServer;

namespace VelleTia.Bridge.Tunnels;

/// <summary>Sends a finished check to the server.</summary>
public interface ITunnelProbePublisher
{
    /// <summary>Report the check.</summary>
    Task PublishAsync(TunnelTargetProbed probed, CancellationToken cancellationToken);
}

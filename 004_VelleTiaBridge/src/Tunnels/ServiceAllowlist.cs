using VelleTia.Bridge.Configuration;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Resolves a PelvoTor tunnel command to a local destination, and refuses to invent one: the Bridge
/// only connects to services in its own configuration file.
/// </summary>
public sealed class ServiceAllowlist(IBridgeConfigurationSource configuration)
{
    /// <summary>
    /// Finds the configuration entry for a command's <c>serviceKey</c>. A command without a service,
    /// for a service that is not configured, or for one that is switched off is refused.
    /// </summary>
    public TunnelDestination Resolve(Guid? serviceKey)
    {
        // Guid.Empty counts as no service, the same as null.
        if (serviceKey is not { } key || key == Guid.Empty)
            throw new TunnelConnectException(
                TunnelConnectFailure.Blocked,
                "The command names no service; this Bridge only connects to services in its configuration file.");

        var current = configuration.Current;
        // With no configuration loaded, every service is refused as not configured.
        var entry = current?.Find(key);
        if (entry is null)
            throw new TunnelConnectException(
                TunnelConnectFailure.Blocked,
                $"Service {key} is not in this Bridge's configuration file.");
        // A configured but switched-off service is refused like a missing one, with the same
        // Blocked failure.
        if (!entry.Enabled)
            throw new TunnelConnectException(
                TunnelConnectFailure.Blocked,
                $"Service '{entry.Name}' is switched off in this Bridge's configuration file.");

        // Host and port come only from the local entry, never from the command.
        return new TunnelDestination(entry.ServiceKey, entry.Name, entry.Host, entry.Port);
    }
}

/// <summary>
/// What a tunnel connects to: the local endpoint, and enough identity to log which service a request
/// was for — <see cref="ServiceKey"/> is authoritative, <see cref="Name"/> is for a person reading a log.
/// </summary>
public sealed record TunnelDestination(Guid ServiceKey, string Name, string Host, int Port);

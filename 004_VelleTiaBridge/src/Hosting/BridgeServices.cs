using Microsoft.Extensions.DependencyInjection;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Connection;
using VelleTia.Bridge.Identity;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.State;
using VelleTia.Bridge.Tunnels;
using VelleTia.Bridge.Updating;
using VelleTia.Edge.Connection;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Identity;
using VelleTia.Edge.Updating;

namespace VelleTia.Bridge.Hosting;

/// <summary>Everything the running Bridge service is made of, and the parts that run.</summary>
public static class BridgeServices
{
    public static IServiceCollection AddBridge(this IServiceCollection services, BridgePaths paths)
    {
        services.AddSingleton(paths);
        services.AddSingleton(paths.Edge);
        services.AddSingleton(TimeProvider.System);
        services.AddHttpClient();
        services.AddOptions<IdentityOptions>();
        services.AddSingleton<ConnectionOptions>();
        services.AddSingleton<TunnelOptions>();
        services.AddSingleton<BridgeIpcOptions>();
        services.AddSingleton<BridgeUpdaterOptions>();

        // Configuration and state.
        services.AddSingleton(_ => new BridgeConfigurationStore(paths.ConfigurationFile!));
        services.AddSingleton<BridgeConfigurationMonitor>();
        services.AddSingleton<IBridgeConfigurationSource>(sp => sp.GetRequiredService<BridgeConfigurationMonitor>());
        services.AddSingleton(_ => new BridgeStateStore(paths.StateFile));
        services.AddSingleton<BridgeStatus>();

        // Identity.
        services.AddSingleton<IDeviceCredentialStore, ProtectedCredentialStore>();
        services.AddSingleton<BridgeSessions>();
        services.AddSingleton<IAgentTokenProvider>(sp => sp.GetRequiredService<BridgeSessions>());
        services.AddSingleton<BridgeEnrollment>();
        services.AddSingleton<IWebSocketFactory, ClientWebSocketFactory>();

        // Tunnels: every tunnel reaches the server the current session connects to.
        services.AddSingleton<Func<ServerAddress>>(sp =>
        {
            var sessions = sp.GetRequiredService<BridgeSessions>();
            return () => sessions.Server ?? throw new InvalidOperationException("This Bridge has no session to open a tunnel with.");
        });
        services.AddSingleton<ControlChannel>();
        services.AddSingleton<ITunnelProbePublisher>(sp => sp.GetRequiredService<ControlChannel>());
        services.AddSingleton<ServiceAllowlist>();
        services.AddSingleton<TunnelTargetPolicy>();
        services.AddSingleton<TunnelTargetDialer>();
        services.AddSingleton<TunnelTargetHealth>();
        services.AddSingleton<TunnelDataSocketFactory>();
        services.AddSingleton<TunnelPump>();
        services.AddSingleton<TunnelRegistry>();
        services.AddSingleton<TunnelConnector>();
        services.AddSingleton<TunnelProbeRunner>();
        services.AddSingleton<TunnelService>();

        // Updating, from the installation this process runs in.
        services.AddSingleton(_ => AgentInstallLayout.ForAgentProcess(BridgePaths.Product));
        services.AddSingleton(sp => AgentLaunchContext.FromEnvironment(sp.GetRequiredService<AgentInstallLayout>()));
        services.AddSingleton<UpdateApproval>();
        services.AddSingleton<UpdateMarkerStore>();
        services.AddSingleton(sp => BridgeUpdateSettings.Read(paths.InstallerConfigurationFile!)
            .ToPolicy(sp.GetRequiredService<ILoggerFactory>().CreateLogger<BridgeUpdater>()));
        services.AddSingleton<BridgeUpdater>();

        services.AddSingleton<BridgeIpcOperations>();

        // The parts that run, started in this order and stopped in the reverse one.
        services.AddHostedService(sp => sp.GetRequiredService<BridgeConfigurationMonitor>());
        services.AddHostedService<BridgeIpcServer>();
        services.AddHostedService<BridgeService>();
        services.AddHostedService<BridgeHealthReporter>();
        services.AddHostedService<StopOnStdinClose>();
        return services;
    }
}

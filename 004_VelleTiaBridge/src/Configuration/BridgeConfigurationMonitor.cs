using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using VelleTia.Bridge.Tunnels;

namespace VelleTia.Bridge.Configuration;

/// <summary>
/// The configuration the running service serves. It watches <c>bridge.json</c>, reloads it on SIGHUP
/// (the launcher forwards it) and when told to (<see cref="Reload"/>), keeps the last valid
/// configuration while the file is broken (<see cref="LastError"/> says why), and closes the tunnels
/// of a service that was removed, switched off or given another destination.
/// </summary>
public sealed class BridgeConfigurationMonitor : IBridgeConfigurationSource, IHostedService, IDisposable
{
    /// <summary>How long the file must stay quiet after a change before it is read again.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(250);

    private readonly BridgeConfigurationStore _store;
    private readonly TunnelRegistry _tunnels;
    private readonly ILogger<BridgeConfigurationMonitor> _logger;
    private readonly Lock _gate = new();
    private readonly Timer _settle;
    private FileSystemWatcher? _watcher;
    private PosixSignalRegistration? _hangup;
    private volatile BridgeConfiguration? _current;

    public BridgeConfigurationMonitor(BridgeConfigurationStore store, TunnelRegistry tunnels, ILogger<BridgeConfigurationMonitor> logger)
    {
        _store = store;
        _tunnels = tunnels;
        _logger = logger;
        _settle = new Timer(_ => Reload());
        // Loaded at once, so whoever is built next already sees the configuration.
        Reload();
    }

    /// <summary>The last valid configuration, or <c>null</c> while there is no file.</summary>
    public BridgeConfiguration? Current => _current;

    /// <summary>Why the file on disk is not the configuration in effect, or <c>null</c> when it is.</summary>
    public string? LastError { get; private set; }

    public event Action<BridgeConfiguration>? Changed;

    /// <summary>Reads the file again and takes it when it is valid.</summary>
    public void Reload()
    {
        lock (_gate)
        {
            BridgeConfiguration? loaded;
            try
            {
                loaded = _store.Load();
            }
            catch (BridgeConfigurationException ex)
            {
                if (LastError != ex.Message)
                    _logger.LogError("{Error} The last valid configuration stays in effect.", ex.Message);
                LastError = ex.Message;
                return;
            }

            LastError = null;
            var previous = _current;
            _current = loaded;
            if (previous is not null)
                CloseInvalidated(previous, loaded);

            if (loaded is null)
                return;

            if (previous is null || !Same(previous, loaded))
                _logger.LogInformation(
                    "Configuration {Path} loaded: server {Server}, {Count} service(s), automatic updates {AutoUpdate}.",
                    _store.Path, loaded.ServerUrl ?? "(none)", loaded.Services.Count, loaded.AutoUpdate ? "on" : "off");
            // A rewrite with the same settings is still raised: enrollment rewrites the file when it
            // replaces the identity beside it, and the service loop then drops the old one.
            Changed?.Invoke(loaded);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var file = Path.GetFullPath(_store.Path);
        var directory = Path.GetDirectoryName(file)!;
        Directory.CreateDirectory(directory);

        _watcher = new FileSystemWatcher(directory, Path.GetFileName(file))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
        };
        // Editors and the store write in several steps; the file is read once they are done.
        _watcher.Changed += (_, _) => _settle.Change(Settle, Timeout.InfiniteTimeSpan);
        _watcher.Created += (_, _) => _settle.Change(Settle, Timeout.InfiniteTimeSpan);
        _watcher.Deleted += (_, _) => _settle.Change(Settle, Timeout.InfiniteTimeSpan);
        _watcher.Renamed += (_, _) => _settle.Change(Settle, Timeout.InfiniteTimeSpan);
        _watcher.EnableRaisingEvents = true;

        if (!OperatingSystem.IsWindows())
        {
            _hangup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context =>
            {
                // Handled here: SIGHUP would otherwise end the process.
                context.Cancel = true;
                _logger.LogInformation("SIGHUP received; reloading {Path}.", _store.Path);
                Reload();
            });
        }

        // A change between the first load and the watch is not lost.
        Reload();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _hangup?.Dispose();
        _settle.Dispose();
    }

    /// <summary>Closes the open tunnels of every service the new configuration no longer lets them reach.</summary>
    private void CloseInvalidated(BridgeConfiguration previous, BridgeConfiguration? next)
    {
        foreach (var old in previous.Services.Where(s => s.Enabled))
        {
            var now = next?.Find(old.ServiceKey);
            var reason = now switch
            {
                null => $"service '{old.Name}' was removed from the configuration",
                { Enabled: false } => $"service '{old.Name}' was switched off",
                _ when now.Port != old.Port || !string.Equals(now.Host, old.Host, StringComparison.OrdinalIgnoreCase) =>
                    $"the destination of service '{old.Name}' changed",
                _ => null,
            };
            if (reason is not null)
            {
                _logger.LogInformation("Closing the tunnels of {ServiceKey}: {Reason}.", old.ServiceKey, reason);
                _tunnels.CloseService(old.ServiceKey, reason);
            }
        }
    }

    private static bool Same(BridgeConfiguration left, BridgeConfiguration right) =>
        left.ServerUrl == right.ServerUrl
        && left.AutoUpdate == right.AutoUpdate
        && left.Services.SequenceEqual(right.Services);
}

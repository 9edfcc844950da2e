using System.Diagnostics;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Hosting;
using VelleTia.Bridge.Identity;
using VelleTia.Bridge.Security;
using VelleTia.Bridge.State;
using VelleTia.Bridge.Tunnels;
using VelleTia.Bridge.Updating;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// What a `pelvotor-bridge` command sees and asks for — the surface the local named pipe serves, and
/// with this build everything the command needs: reading the Bridge's status, looking at and
/// changing its configuration, testing one of its services, and updating the Bridge. The on-disk
/// configuration stays the source of truth throughout — a change is written through the same
/// configuration store the Bridge loads its services from, then the watcher picks it up and the
/// tunnel sockets the change might have invalidated are closed (BridgeConfigurationMonitor), exactly
/// as for an edit of the file by hand. Two callers can race over the one file, so the
/// read-check-write sequence runs under a lock: a second change always applies to the configuration
/// the first one wrote, never to a copy both started from.
/// </summary>
public sealed class BridgeIpcOperations
{
    private readonly BridgePaths paths;
    private readonly BridgeConfigurationStore store;
    private readonly BridgeConfigurationMonitor monitor;
    private readonly BridgeStatus status;
    private readonly TunnelRegistry tunnels;
    private readonly TunnelTargetDialer dialer;
    private readonly BridgeEnrollment enrollment;
    private readonly BridgeUpdater updater;
    private readonly TunnelTargetHealth targets;
    private readonly ILogger<BridgeIpcOperations> logger;
    /// <summary>
    /// Guards only the read, change and write sequence in Change. Status, listing and testing read
    /// the monitor without it.
    /// </summary>
    private readonly Lock _writing = new();

    public BridgeIpcOperations(
        BridgePaths paths,
        BridgeConfigurationStore store,
        BridgeConfigurationMonitor monitor,
        BridgeStatus status,
        TunnelRegistry tunnels,
        TunnelTargetDialer dialer,
        BridgeEnrollment enrollment,
        BridgeUpdater updater,
        TunnelTargetHealth targets,
        ILogger<BridgeIpcOperations> logger)
    {
        this.paths = paths;
        this.store = store;
        this.monitor = monitor;
        this.status = status;
        this.tunnels = tunnels;
        this.dialer = dialer;
        this.enrollment = enrollment;
        this.updater = updater;
        this.targets = targets;
        this.logger = logger;
    }

    public BridgeStatusInfo Status(IpcPeer caller) =>
        BridgeStatusReport.Build(
            status.Current,
            monitor.Current,
            monitor.LastError,
            paths.ConfigurationFile,
            File.Exists(paths.CredentialFile),
            enrolled: true,
            tunnels.OpenByService(),
            caller,
            targets);

    public IpcServiceList ListServices()
    {
        var services = new List<IpcService>();
        services.AddRange((monitor.Current?.Services ?? []).Select(ToIpc));
        return new IpcServiceList([.. services]);
    }

    public IpcService AddService(IpcPeer caller, AddServiceRequest request)
    {
        // Each added service gets a fresh key, so two services may share a name or destination and
        // still be told apart. Name and host are stored trimmed, as EditService compares them.
        var service = new BridgeServiceEntry
        {
            ServiceKey = Guid.CreateVersion7(),
            Name = request.Name.Trim(),
            Host = request.Host.Trim(),
            Port = request.Port,
            Enabled = request.Enabled,
        };

        Change(caller, configuration => configuration with { Services = [.. configuration.Services, service] });
        logger.LogInformation(
            "{Account} added service '{Name}' ({Host}:{Port}, {Enabled}) through the local pipe; key {ServiceKey}.",
            caller.Account, service.Name, service.Host, service.Port, service.Enabled ? "enabled" : "disabled", service.ServiceKey);

        return ToIpc(service);
    }

    public IpcService EditService(IpcPeer caller, EditServiceRequest request)
    {
        // This is assigned inside the lambda, and Change returns only after the lambda has run
        // without throwing. So by the log line below it is always set.
        BridgeServiceEntry? changed = null;
        Change(caller, configuration =>
        {
            var current = Find(configuration, request.Service);

            // A locked destination stays locked.
            if ((request.Host is not null && !string.Equals(request.Host.Trim(), current.Host, StringComparison.OrdinalIgnoreCase))
                || request.Port is { } port && port != current.Port)
            {
                // Only a real change of destination is rejected. The host is compared trimmed and
                // ignoring case, so "DB01 " against "db01" passes through. A request that repeats
                // the current port passes too.
                throw new IpcOperationException("bad_request", DestinationLock.Message(current.Name, current.Host, current.Port));
            }

            changed = current with
            {
                Name = request.Name?.Trim() ?? current.Name,
                Enabled = request.Enabled ?? current.Enabled,
            };

            // Record equality compares every field. An edit whose trimmed name and enabled flag
            // match what is stored is refused rather than rewriting an identical file.
            if (changed == current)
            {
                throw new IpcOperationException("bad_request", "Nothing to change: the service already has these values.");
            }

            return configuration with
            {
                Services = [.. configuration.Services.Select(s => s.ServiceKey == current.ServiceKey ? changed : s)],
            };
        });

        logger.LogInformation(
            "{Account} changed service '{Name}' ({Host}:{Port}, {Enabled}) through the local pipe; key {ServiceKey}.",
            caller.Account, changed!.Name, changed.Host, changed.Port, changed.Enabled ? "enabled" : "disabled", changed.ServiceKey);

        return ToIpc(changed);
    }

    public IpcService RemoveService(IpcPeer caller, string service)
    {
        // This is set the same way as in EditService. If the lookup throws, nothing is logged or
        // returned.
        BridgeServiceEntry? removed = null;

        Change(caller, configuration =>
        {
            removed = Find(configuration, service);
            return configuration with
            {
                Services = [.. configuration.Services.Where(s => s.ServiceKey != removed.ServiceKey)],
            };
        });

        logger.LogInformation(
            "{Account} removed service '{Name}' (key {ServiceKey}) through the local pipe.",
            caller.Account, removed!.Name, removed.ServiceKey);

        return ToIpc(removed);
    }

    /// <summary>
    /// Reachability check: open, immediately close (TunnelTargetDialer). A refused or timed-out
    /// connection comes back as a result with Reachable false and the reason — a failed check is a
    /// finding, not an error.
    /// </summary>
    public async Task<ServiceTestResult> TestServiceAsync(string service, CancellationToken cancellationToken)
    {
        // Testing uses the configuration the Bridge is serving, not the file on disk. With no
        // loaded configuration, every lookup ends in not_found.
        var configuration = monitor.Current ?? new BridgeConfiguration();
        var entry = Find(configuration, service);

        // The timestamp is taken before dialing, so the elapsed time covers the whole connect,
        // including a timeout.
        var started = Stopwatch.GetTimestamp();

        try
        {
            // The connection is disposed as soon as this block ends. The check only opens it and
            // sends nothing.
            using var connection = await dialer.ConnectAsync(entry.Host, entry.Port, cancellationToken).ConfigureAwait(false);
            var elapsed = Elapsed(started);

            return new ServiceTestResult
            {
                Service = ToIpc(entry),
                Reachable = true,
                ElapsedMs = elapsed,
                Message = $"'{entry.Name}' ({entry.Host}:{entry.Port}) is reachable from the PelvoTor Bridge service: connected in {elapsed} ms."
                    + (entry.Enabled ? string.Empty : " The service is switched off, so tunnels do not reach it until it is enabled."),
            };
        }
        catch (TunnelConnectException ex)
        {
            // A refusal or timeout is returned as a result, not thrown. Cancellation and other
            // exceptions still propagate.
            return new ServiceTestResult
            {
                Service = ToIpc(entry),
                Reachable = false,
                ElapsedMs = Elapsed(started),
                Message = $"'{entry.Name}' is not reachable from the PelvoTor Bridge service: {ex.Message}",
            };
        }
    }

    public async Task<EnrollResult> EnrollAsync(IpcPeer caller, EnrollRequest request, CancellationToken cancellationToken)
    {
        EnrollmentOutcome outcome;

        try
        {
            outcome = await enrollment.EnrollAsync(request.ServerUrl, request.Code, cancellationToken).ConfigureAwait(false);
        }
        catch (BridgeEnrollmentException ex)
        {
            logger.LogWarning("Enrollment through the local pipe by {Account} failed: {Reason}", caller.Account, ex.Message);

            // The enrollment failure is mapped onto the pipe's error codes. Any failure kind not
            // listed here is reported as bad_request.
            var errorCode = ex.Failure switch
            {
                EnrollmentFailure.Refused => "enrollment_refused",
                EnrollmentFailure.Unreachable => "server_unreachable",
                _ => "bad_request",
            };

            throw new IpcOperationException(errorCode, ex.Message);
        }
        catch (BridgeConfigurationException ex)
        {
            // Enrollment can fail on the configuration file itself. That is reported the same way
            // as for a service change.
            throw InvalidFile(ex);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw NotWritable(ex);
        }

        // The watcher would notice, but the monitor is told outright which configuration stays in
        // effect from here.
        monitor.Reload();

        logger.LogInformation(
            "{Account} enrolled this Bridge through the local pipe: bridge {BridgeId} on {Server}.",
            caller.Account, outcome.BridgeId, outcome.ServerUrl);

        return new EnrollResult
        {
            BridgeId = Guid.Parse(outcome.BridgeId),
            ServerUrl = outcome.ServerUrl,
            ReplacedBridgeId = outcome.ReplacedBridgeId,
        };
    }

    public AutoUpdateRequest SetAutoUpdate(IpcPeer caller, bool enabled)
    {
        Change(caller, configuration => configuration with { AutoUpdate = enabled });
        logger.LogInformation("{Account} turned automatic updates {State} through the local pipe.", caller.Account, enabled ? "on" : "off");
        return new AutoUpdateRequest(enabled);
    }

    public async Task<UpdateNowResult> UpdateNowAsync(IpcPeer caller, CancellationToken cancellationToken)
    {
        var outcome = await updater.ApproveAsync(caller.Account, cancellationToken).ConfigureAwait(false);

        // A request that is already in progress counts as a success, like a new one. Only the two
        // remaining outcomes become errors.
        return outcome.Status switch
        {
            UpdateNowStatus.Started or UpdateNowStatus.AlreadyInstalling => new UpdateNowResult
            {
                Version = outcome.Version,
                RequestedAt = DateTimeOffset.UtcNow,
                Message = outcome.Message,
            },
            UpdateNowStatus.NothingToInstall => throw new IpcOperationException("not_available", outcome.Message),
            _ => throw new IpcOperationException("update_not_possible", outcome.Message),
        };
    }

    /// <summary>
    /// Read the file as-is (an absent one is an empty configuration), apply the change, write it back
    /// and nudge the Bridge to pick it up — under the writer lock, so two commands racing over the one
    /// file never hand each other a stale copy.
    /// </summary>
    private void Change(IpcPeer caller, Func<BridgeConfiguration, BridgeConfiguration> change)
    {
        lock (_writing)
        {
            BridgeConfiguration current;

            try
            {
                // The change is applied to what is on disk now, not to monitor.Current. A second
                // caller waiting on the lock therefore sees the first caller's write, even before
                // the watcher has noticed it.
                current = store.LoadOrEmpty();
            }
            catch (BridgeConfigurationException ex)
            {
                logger.LogWarning("A change from {Account} through the local pipe was refused: {Error}", caller.Account, ex.Message);
                throw InvalidFile(ex);
            }

            // The change runs inside the lock, so anything it throws (not_found, bad_request)
            // leaves before Save and the file stays exactly as it was read.
            var changed = change(current);
            
            try
            {
                store.Save(changed);
            }
            catch (BridgeConfigurationException ex)
            {
                // A configuration the store refuses to save is reported without the fix-the-file
                // advice, because the file on disk was not touched.
                throw new IpcOperationException("invalid_configuration", ex.Message);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                throw NotWritable(ex);
            }

            // Reload runs while the lock is still held, so the monitor has taken in this write
            // before the next change can save over it.
            monitor.Reload();
        }
    }

    /// <summary>
    /// A null name or key is looked up as the empty string, and the message echoes what was passed.
    /// </summary>
    private static BridgeServiceEntry Find(BridgeConfiguration configuration, string service) =>
        configuration.FindByKeyOrName(service ?? string.Empty)
        ?? throw new IpcOperationException("not_found", $"No service '{service}' in this Bridge's configuration.");

    /// <summary>
    /// A configuration the file cannot be loaded from: say how to deal with this one operation, and
    /// that it is this file that is wrong — the last valid configuration is still serving.
    /// </summary>
    private IpcOperationException InvalidFile(BridgeConfigurationException ex) => new(
        "invalid_configuration",
        $"{ex.Message} Fix or remove the file {store.Path} first; the last valid configuration stays in effect until then.");

    /// <summary>
    /// The Linux hint is given because a command run without elevated rights cannot write the
    /// service's files there.
    /// </summary>
    private IpcOperationException NotWritable(Exception ex) => new(
        "configuration_not_writable",
        OperatingSystem.IsWindows()
            ? $"The PelvoTor Bridge service could not write its files: {ex.Message}"
            : $"The PelvoTor Bridge service could not write its files ({ex.Message}). On Linux the configuration is changed with 'sudo pelvotor-bridge ...'.");

    private static IpcService ToIpc(BridgeServiceEntry service) => new()
    {
        ServiceKey = service.ServiceKey,
        Name = service.Name,
        Host = service.Host,
        Port = service.Port,
        Enabled = service.Enabled,
    };

    /// <summary>
    /// The value is truncated, not rounded: 12.9 ms is reported as 12.
    /// </summary>
    private static long Elapsed(long started) => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
}

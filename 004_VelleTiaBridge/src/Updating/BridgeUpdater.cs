using System.Net.Http;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Connection;
using VelleTia.Bridge.Hosting;
using VelleTia.Bridge.State;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.AgentToServer;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Identity;
using VelleTia.Edge.Updating;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Bridge.Updating;

/// <summary>
/// Installs the versions PelvoTor assigns to this Bridge. <see cref="OfferAsync"/> records each
/// assignment: with automatic updates on it is installed at once, with them off it waits for
/// <see cref="ApproveAsync"/>. A version is staged and checked, PelvoTor is told, and only then does
/// the Bridge stop so that its launcher starts the installed version.
/// </summary>
public sealed class BridgeUpdater
{
    private readonly UpdateApproval _approval;
    private readonly AgentInstallLayout _layout;
    private readonly UpdateMarkerStore _markers;
    private readonly AgentLaunchContext _launch;
    private readonly AuthenticodePolicy _authenticode;
    private readonly IBridgeConfigurationSource _configuration;
    private readonly BridgeStatus _status;
    private readonly ControlChannel _channel;
    private readonly IHttpClientFactory _clients;
    private readonly IAgentTokenProvider _tokens;
    private readonly BridgePaths _paths;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly BridgeUpdaterOptions _options;
    private readonly TimeProvider _time;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<BridgeUpdater> _logger;
    /// <summary>
    /// Zero when no install runs, one while InstallAsync owns the only install; set by
    /// compare-exchange in StartAsync and cleared in InstallAsync's finally.
    /// </summary>
    private int _installing;

    public BridgeUpdater(
        UpdateApproval approval,
        AgentInstallLayout layout,
        UpdateMarkerStore markers,
        AgentLaunchContext launch,
        AuthenticodePolicy authenticode,
        IBridgeConfigurationSource configuration,
        BridgeStatus status,
        ControlChannel channel,
        IHttpClientFactory clients,
        IAgentTokenProvider tokens,
        BridgePaths paths,
        IHostApplicationLifetime lifetime,
        BridgeUpdaterOptions options,
        TimeProvider time,
        ILoggerFactory loggers)
    {
        _approval = approval;
        _layout = layout;
        _markers = markers;
        _launch = launch;
        _authenticode = authenticode;
        _configuration = configuration;
        _status = status;
        _channel = channel;
        _clients = clients;
        _tokens = tokens;
        _paths = paths;
        _lifetime = lifetime;
        _options = options;
        _time = time;
        _loggers = loggers;
        _logger = loggers.CreateLogger<BridgeUpdater>();

        // Subscribed before reading Current so a change between the two is not missed; the updater
        // lives as long as the source, so the handler is never removed.
        _configuration.Changed += OnConfigurationChanged;
        var now = _configuration.Current;
        if (now is not null)
            ShowWaitingFromDisk(now);
    }

    /// <summary>
    /// The version actually running — from the launcher when there is one, else from the assembly.
    /// </summary>
    public string RunningVersion => _launch.RunningVersion ?? AgentBuild.Version;

    /// <summary>
    /// Whether updates without a PelvoTor Authenticode signature are accepted.
    /// </summary>
    public bool AllowsUnsignedUpdates => _authenticode.AcceptsUnsigned;

    /// <summary>The version waiting for approval, if any.</summary>
    public PendingUpdate? Pending => _approval.Pending;

    /// <summary>
    /// With no configuration loaded yet, automatic updates count as on.
    /// </summary>
    private bool AutoUpdate => _configuration.Current?.AutoUpdate ?? true;

    /// <summary>
    /// The failure the launcher recorded for this launcher-managed Bridge. <see langword="null"/> when
    /// there is none, or when this Bridge was not started by its launcher.
    /// </summary>
    public AgentUpdateFailure LastFailure()
    {
        return _launch.LauncherManaged ? _markers.ReadFailure() : null;
    }

    /// <summary>Clears the record of the rolled-back installation once PelvoTor has been told about it.</summary>
    public void FailureReported()
    {
        if (_launch.LauncherManaged)
            _markers.ClearFailure();
    }

    /// <summary>
    /// A version PelvoTor has assigned to this Bridge: it is installed now (when that is possible), or
    /// left waiting for <see cref="ApproveAsync"/> when automatic updates are off.
    /// </summary>
    public async Task OfferAsync(AgentUpdate update, CancellationToken cancellationToken)
    {
        var decision = _approval.Offer(update, RunningVersion, AutoUpdate);

        switch (decision)
        {
            case UpdateApprovalDecision.None:
                // Only clear the banner when nothing is being installed right now.
                if (Volatile.Read(ref _installing) == 0)
                    _status.SetUpdate((BridgeUpdateState?)null);
                return;

            case UpdateApprovalDecision.AwaitingApproval:
                var pending = _approval.Pending!;
                // Keeps the detail already shown for this version, such as the reason the last
                // attempt failed, instead of blanking it.
                ShowAwaiting(pending.Version, pending.ReceivedAt, CurrentDetail(pending.Version));
                // Tell PelvoTor the version is waiting for approval.
                await ReportAsync(
                    pending.Version,
                    AgentUpdateStage.AwaitingApproval,
                    "automatic updates are off on this machine; the version is installed when someone clicks Update now.",
                    cancellationToken).ConfigureAwait(false);
                return;

            case UpdateApprovalDecision.InstallNow:
                await StartAsync(update, approved: false, cancellationToken).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>
    /// An approval given on this machine: installs what PelvoTor assigned, even with automatic
    /// updates off.
    /// </summary>
    public async Task<UpdateNowOutcome> ApproveAsync(string account, CancellationToken cancellationToken)
    {
        var update = _approval.Approve(RunningVersion);
        if (update is null)
            return new UpdateNowOutcome(
                UpdateNowStatus.NothingToInstall,
                null,
                AutoUpdate
                    ? "No update is waiting for approval: automatic updates are on, so the Bridge installs the version PelvoTor assigns by itself."
                    : "No update is available: PelvoTor has not assigned a different version to this Bridge.");

        _logger.LogInformation("{Account} approved version {Version} for installation.", account, update.Version);

        // Record when the operator asked for it.
        _status.ChangeUpdate(current => current is null || !AgentVersions.Same(current.Version, update.Version)
            ? current
            : current with { RequestedAt = _time.GetUtcNow() });

        return await StartAsync(update, approved: true, cancellationToken).ConfigureAwait(false);
    }

    private async Task<UpdateNowOutcome> StartAsync(AgentUpdate update, bool approved, CancellationToken cancellationToken)
    {
        // Checked before the marker and the launcher checks, so an already-running version is
        // never reported as a failure.
        if (AgentVersions.Same(update.Version, RunningVersion))
            return new UpdateNowOutcome(UpdateNowStatus.NothingToInstall, update.Version, "The version PelvoTor assigned is already running.");

        var marker = _markers.Read();
        // A Pending marker for this version means it is staged and the launcher starts it on the
        // next restart; staging again would redo that work.
        if (_launch.LauncherManaged && marker.State == UpdateState.Pending &&
            AgentVersions.Same(marker.Version, update.Version))
            return new UpdateNowOutcome(UpdateNowStatus.AlreadyInstalling, update.Version, "The version PelvoTor assigned is ready; the Bridge restarts on it.");

        var reason = WhyCannotInstall();
        if (reason is not null)
        {
            _logger.LogWarning("Version {Version} cannot be installed: {Reason}", update.Version, reason);
            // Not being able to install is reported to PelvoTor as Failed, even though nothing was
            // downloaded.
            await FailAsync(update.Version, reason, cancellationToken).ConfigureAwait(false);
            return new UpdateNowOutcome(UpdateNowStatus.CannotInstall, update.Version, $"The version PelvoTor assigned cannot be installed: {reason}");
        }

        // Only the caller that moves the flag from zero to one starts an install; a second
        // concurrent offer or approval returns AlreadyInstalling.
        if (Interlocked.CompareExchange(ref _installing, 1, 0) != 0)
            return new UpdateNowOutcome(UpdateNowStatus.AlreadyInstalling, update.Version, "An update is already being installed; the Bridge restarts on the version PelvoTor assigned when it is ready.");

        // Tied to the host's lifetime instead of the request, so the install keeps going if the
        // client goes away.
        var stopping = _lifetime.ApplicationStopping;
        // Fire and forget: the caller gets Started at once, and InstallAsync handles and logs its
        // own failures.
        _ = Task.Run(() => InstallAsync(update, approved, stopping), CancellationToken.None);
        return new UpdateNowOutcome(UpdateNowStatus.Started, update.Version, "Installing the version PelvoTor assigned. The PelvoTor Bridge restarts on it when it is ready; open sessions reconnect.");
    }

    /// <summary>Null when this Bridge can install updates; otherwise why it cannot.</summary>
    private string WhyCannotInstall()
    {
        if (!_launch.LauncherManaged)
            return "this PelvoTor Bridge was not started by its launcher, so it cannot update itself. Run the installed service.";
        if (!_launch.LauncherSupportsVersionFolders)
            return "the launcher of this installation is too old to install versions and does not update itself. Reinstall the PelvoTor Bridge.";
        // RunningVersion from the launcher is null when not in a version folder;
        // AgentBuild.Version is not used here because rollback needs a folder.
        if (_launch.RunningVersion is null)
            return "this PelvoTor Bridge is not running from a version folder, so there would be no version to roll back to. Reinstall the PelvoTor Bridge.";
        return null;
    }

    private async Task InstallAsync(AgentUpdate update, bool approved, CancellationToken stopping)
    {
        var running = _launch.RunningVersion;
        try
        {
            _logger.LogInformation(
                "Installing version {Version} ({How}); the Bridge runs {Running} until it is ready.",
                update.Version,
                approved ? "approved on this machine" : "automatic update", running);

            ShowStage(update.Version, AgentUpdateStage.Downloading, null);
            await ReportAsync(update.Version, AgentUpdateStage.Downloading, null, stopping).ConfigureAwait(false);

            bool downloaded;
            try
            {
                // StageAsync returns false when the version was already on disk and was reused,
                // true when it was downloaded and checked.
                downloaded = await NewStager().StageAsync(update, running, stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Installing version {Version} failed; staying on {Running}.",
                    update.Version, running);
                // Reported with CancellationToken.None so the failure still reaches PelvoTor; an
                // empty message falls back to the exception type name.
                await FailAsync(update.Version, string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            var verified = downloaded
                ? $"downloaded version {update.Version}; its sha256 and signature match and it is unpacked."
                : $"version {update.Version} was already on this machine; using it instead of downloading it again.";
            ShowStage(update.Version, AgentUpdateStage.Verified, verified);
            // From here the version is on disk, so the remaining reports use
            // CancellationToken.None and are not cut short by shutdown.
            await ReportAsync(update.Version, AgentUpdateStage.Verified, verified, CancellationToken.None).ConfigureAwait(false);

            // The version is left on disk, PelvoTor is told, and only then does the Bridge stop. The
            // launcher sees it stop and starts the installed version.
            _logger.LogInformation("Version {Version} is ready; stopping so the launcher starts it.", update.Version);
            ShowStage(update.Version, AgentUpdateStage.Restarting, null);
            await ReportAsync(update.Version, AgentUpdateStage.Restarting, null, CancellationToken.None).ConfigureAwait(false);
            // Gives the queued Restarting report up to ProgressFlushTimeout to leave before the
            // process stops and the channel closes.
            await _channel.FlushAsync(_options.ProgressFlushTimeout).ConfigureAwait(false);
            _lifetime.StopApplication();
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Shutting down before the version could be confirmed on disk.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installing version {Version} failed unexpectedly.", update.Version);
        }
        finally
        {
            // Cleared on every path, including failure and shutdown, so a later offer can start a
            // new install.
            Volatile.Write(ref _installing, 0);
        }
    }

    private UpdateStager NewStager()
    {
        return new UpdateStager(
            _clients,
            _layout,
            _markers,
            new UpdateDownloadPolicy(_configuration.Current?.ServerUrl),
            _tokens,
            _paths.Temp,
            _loggers.CreateLogger<UpdateStager>(),
            _authenticode);
    }

    private async Task FailAsync(string version, string reason, CancellationToken cancellationToken)
    {
        // A waiting offer stays waiting — the operator can retry by approving again once whatever was
        // wrong is fixed.
        var pending = _approval.Pending;
        // Only a waiting offer with automatic updates off stays AwaitingApproval; with them on,
        // the banner shows Failed.
        if (pending is not null && AgentVersions.Same(pending.Version, version) && !AutoUpdate)
            ShowAwaiting(pending.Version, pending.ReceivedAt, $"The last attempt to install it failed: {reason}");
        else
            ShowStage(version, AgentUpdateStage.Failed, reason);

        await ReportAsync(version, AgentUpdateStage.Failed, reason, cancellationToken).ConfigureAwait(false);
    }

    private void ShowWaitingFromDisk(BridgeConfiguration configuration)
    {
        // With automatic updates on, nothing waits for approval, so there is nothing to show.
        if (configuration.AutoUpdate) return;
        // Show the offer, but do not tell the server about it again after every restart: it already
        // knows, it is simply still waiting.
        var pending = _approval.Pending;
        if (pending is null || AgentVersions.Same(pending.Version, RunningVersion))
            return;
        var shown = _status.Current.Update;
        // A banner already showing this version keeps its stage and detail, such as a failure or
        // an install in progress.
        if (shown is not null && AgentVersions.Same(shown.Version, pending.Version))
            return;
        ShowAwaiting(pending.Version, pending.ReceivedAt, null);
    }

    private void OnConfigurationChanged(BridgeConfiguration configuration)
    {
        if (!configuration.AutoUpdate)
        {
            ShowWaitingFromDisk(configuration);
            return;
        }
        var pending = _approval.Pending;
        if (pending is null) return;

        _logger.LogInformation("Automatic updates were turned on with version {Version} waiting; installing it.", pending.Version);
        // Runs off the configuration event's thread, because OfferAsync awaits network sends; the
        // captured pending is the one offered, even if a newer one arrives meanwhile.
        _ = Task.Run(async () =>
        {
            try
            {
                await OfferAsync(pending.ToAgentUpdate(), _lifetime.ApplicationStopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutting down.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Installing version {Version} after automatic updates were turned on failed.", pending.Version);
            }
        }, CancellationToken.None);
    }

    private void ShowAwaiting(string version, DateTimeOffset receivedAt, string detail)
    {
        _status.ChangeUpdate(current => new BridgeUpdateState
        {
            Version = version,
            Stage = AgentUpdateStage.AwaitingApproval,
            ReceivedAt = current is not null && AgentVersions.Same(current.Version, version) ? current.ReceivedAt : receivedAt,
            RequestedAt = current is not null && AgentVersions.Same(current.Version, version) ? current.RequestedAt : null,
            Detail = detail,
        });
    }

    /// <summary>
    /// Moves the banner and the status provider forward.
    /// </summary>
    private void ShowStage(string version, AgentUpdateStage stage, string detail)
    {
        _status.ChangeUpdate(current =>
        {
            // A different or absent version starts a fresh state with ReceivedAt now, dropping
            // RequestedAt from the earlier version.
            if (current is null || !AgentVersions.Same(current.Version, version))
                return new BridgeUpdateState
                {
                    Version = version,
                    Stage = stage,
                    ReceivedAt = _time.GetUtcNow(),
                    Detail = detail,
                };

            // Keep when the offer arrived: the detail names the stage, the receivedAt does not change.
            return current with { Stage = stage, Detail = detail };
        });
    }

    private string CurrentDetail(string version)
    {
        var current = _status.Current.Update;
        return current is not null && AgentVersions.Same(current.Version, version) ? current.Detail : null;
    }

    /// <summary>
    /// Tells PelvoTor about progress over the control channel.
    /// </summary>
    private Task ReportAsync(string version, AgentUpdateStage stage, string message, CancellationToken cancellationToken)
    {
        return _channel.SendProgressAsync(new UpdateProgress(version, stage, message), cancellationToken);
    }
}

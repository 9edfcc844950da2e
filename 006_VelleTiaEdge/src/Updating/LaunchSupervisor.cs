using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Updating;

/// <summary>
/// Runs the agent executable as a child process, reacts to its exit and applies what the update marker says. A failed start or a version
/// that does not report a connection within the deadline rolls back to the previous version or, if there is none, to the baseline
/// copy installed together with the service.
/// </summary>
public sealed class LaunchSupervisor
{
    /// <summary>The variable that tells the agent which health file to write its connection state to.</summary>
    public const string HealthFileVariable = "VELLETIA_HEALTH_FILE";

    /// <summary>The variable that makes the agent stop when its standard input closes.</summary>
    public const string StopOnStdinVariable = "VELLETIA_STOP_ON_STDIN";

    private readonly AgentInstallLayout _layout;
    private readonly UpdateMarkerStore _markers;
    private readonly LaunchPlanner _planner;
    private readonly AgentVersionStore _versions;
    private readonly BaselineSeeder _seeder;
    private readonly LegacyLayoutMigrator _migrator;
    private readonly AgentHealthFile _health;
    private readonly IAgentProcessHost _processes;
    private readonly LaunchSupervisorOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<LaunchSupervisor> _logger;
    private readonly AuthenticodePolicy? _authenticode;

    public LaunchSupervisor(AgentInstallLayout layout, UpdateMarkerStore markers, LaunchPlanner planner, AgentVersionStore versions, BaselineSeeder seeder,
        LegacyLayoutMigrator migrator, AgentHealthFile health, IAgentProcessHost processes, LaunchSupervisorOptions options, TimeProvider clock,
        ILogger<LaunchSupervisor> logger, AuthenticodePolicy? authenticode = null)
    {
        _layout = layout;
        _markers = markers;
        _planner = planner;
        _versions = versions;
        _seeder = seeder;
        _migrator = migrator;
        _health = health;
        _processes = processes;
        _options = options;
        _clock = clock;
        _logger = logger;
        _authenticode = authenticode;
    }

    /// <summary>Runs the loop until <paramref name="stoppingToken" /> is cancelled.</summary>
    public async Task RunAsync(CancellationToken stoppingToken)
    {
        // The install directories must exist before the migrator, planner or marker store touch
        // them.
        _layout.EnsureCreated();

        while (!stoppingToken.IsCancellationRequested)
        {
            // Runs on every pass, not only at startup, so a legacy slot that could not be deleted
            // earlier is retried on the next restart.
            _migrator.MigrateIfNeeded();

            // The plan is recomputed from the marker on each pass, so a rollback written in the
            // previous pass decides what starts now.
            var plan = _planner.PlanStart(_markers.Read(), _versions.Installed());
            if (plan.NeedsBaseline)
            {
                await SeedBaselineAsync(plan, stoppingToken).ConfigureAwait(false);
                // Seeding only writes a marker, so the loop plans again from that marker instead
                // of launching anything here.
                continue;
            }

            var version = plan.Version;

            // The marker is written before the start so that a crash during launch still leaves
            // the chosen version and its attempt count on disk.
            _markers.Write(plan.Marker);
            // Version directories not named by the marker are removed before the start; the marker
            // must therefore be written first, or the version about to run could be removed.
            _versions.RemoveUnlisted(plan.Marker);

            var executable = _layout.AgentExecutable(version);
            if (!File.Exists(executable))
            {
                await HandleUnstartableAsync(plan, $"The agent executable {executable} does not exist.", stoppingToken).ConfigureAwait(false);
                continue;
            }

            // The switch is checked on the file that runs, as close to the start as possible.
            if (plan.WatchForHealth && _authenticode is not null)
            {
                try
                {
                    _authenticode.Enforce(executable, version);
                }
                catch (UpdateVerificationException exception)
                {
                    await HandleUnstartableAsync(plan, exception.Message, stoppingToken).ConfigureAwait(false);
                    continue;
                }
            }

            // The previous run's health file is removed so a stale connected state cannot count
            // for the new child; the process id check below guards the same case.
            _health.Delete();

            using var child = TryStart(executable);
            if (child is null)
            {
                await HandleUnstartableAsync(plan, $"The agent executable {executable} could not be started.", stoppingToken).ConfigureAwait(false);
                continue;
            }

            // The exit task is taken once and shared, so the health watch, the wait and the stop
            // all observe the same exit.
            var exitTask = child.WaitForExitAsync();
            _logger.LogInformation("Started agent version {Version} ({State}) as process {ProcessId}.", version, plan.Marker.State, child.Id);

            // A rolled-back version skips the restart delay: the loop goes straight on to the
            // version the rollback wrote.
            if (plan.WatchForHealth && !await WatchNewVersionAsync(plan, child, exitTask, stoppingToken).ConfigureAwait(false))
            {
                continue;
            }

            await WaitForExitOrStopAsync(child, exitTask, stoppingToken).ConfigureAwait(false);
            // On stop the child has already been stopped by the wait, so the loop ends without a
            // restart.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            // The exit code is reported as -1 when the exit task did not complete successfully.
            _logger.LogWarning("The agent exited with code {ExitCode}; restarting in {Delay}.", exitTask.IsCompletedSuccessfully ? exitTask.Result : -1,
                _options.RestartDelay);
            await SafeDelayAsync(_options.RestartDelay, stoppingToken).ConfigureAwait(false);
        }

        _logger.LogInformation("{Product} launcher stopping.", _layout.Product.Id);
    }

    private async Task SeedBaselineAsync(LaunchPlan plan, CancellationToken stoppingToken)
    {
        var seeded = _seeder.Seed();
        if (seeded is not null)
        {
            _markers.Write(_planner.AfterSeed(plan.Marker, seeded));
            return;
        }

        _logger.LogCritical("No usable agent version in {Versions} and no installer copy in {Baseline} to restore from. The installation is broken; reinstall the package.",
            _layout.Versions, _layout.Baseline);
        await SafeDelayAsync(_options.RestartDelay, stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the freshly started version to either report a connection or fail and rolls back on failure, which restarts the loop and
    /// launches the marker that rollback wrote. Returns <see langword="false" /> when the version was rolled back; <see langword="true" />
    /// otherwise.
    /// </summary>
    private async Task<bool> WatchNewVersionAsync(LaunchPlan plan, IAgentProcessHandle child, Task<int> exitTask, CancellationToken stoppingToken)
    {
        var version = plan.Version;
        var outcome = await WatchHealthAsync(child.Id, exitTask, stoppingToken).ConfigureAwait(false);
        switch (outcome)
        {
            case HealthWatchResult.Healthy:
                MarkProven(version);
                return true;
            case HealthWatchResult.DeadlineExpired:
                var reason = $"Version {version} did not connect within {_options.HealthDeadline}.";
                _logger.LogError("{Reason} Rolling back to version {Previous}.", reason, plan.Marker.PreviousVersion ?? "(none)");
                // The rollback marker is written before the child is stopped, so the version that
                // runs next is settled even if stopping takes the whole grace period.
                _markers.Write(_planner.OnUnhealthy(plan.Marker, reason));
                await StopChildAsync(child, exitTask).ConfigureAwait(false);
                return false;
            case HealthWatchResult.ProcessExited:
                // The child is the reason this task finished, so there is nothing to wait for; the outer loop restarts it.
                _logger.LogWarning("Version {Version} exited before reporting; attempt {Attempt} of {Max}.", version, plan.Marker.Attempts, 2);
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Finishes switching over once the new version proved itself. Re-reads the marker first: the supervisor's poll loop can have moved it
    /// on while this version was starting, and the result must then win, not this one.
    /// </summary>
    private void MarkProven(string version)
    {
        // The marker is re-read rather than reusing the plan's copy, because the plan can be stale
        // by the time the connection is reported.
        var current = _markers.Read();
        var proven = _planner.OnHealthy(current, version);
        // An unchanged marker means the planner had nothing to promote, so nothing is written and
        // no versions are evicted.
        if (proven.Equals(current))
        {
            _logger.LogInformation("Version {Version} reported healthy; the marker already moved on to {Current} ({State}).", version, current.Version ?? "(none)",
                current.State);
            return;
        }

        _logger.LogInformation("Version {Version} reported healthy; it is now the stable version.", version);
        _markers.Write(proven);
        // Only versions that dropped out of the history by this promotion are removed; the new
        // marker is passed so its versions are kept.
        _versions.RemoveEvicted(current.History.Except(proven.History, AgentVersionStore.NameComparer).ToList(), proven);
    }

    /// <summary>
    /// Watches the health file until the child is connected (<see cref="HealthWatchResult.Healthy" />), the deadline passes, the child exits
    /// or the supervisor is stopping.
    /// </summary>
    private async Task<HealthWatchResult> WatchHealthAsync(int processId, Task<int> exitTask, CancellationToken stoppingToken)
    {
        // The deadline is measured from the start of the watch on the injected clock, so tests can
        // advance time without waiting.
        var deadline = _clock.GetUtcNow() + _options.HealthDeadline;

        while (!stoppingToken.IsCancellationRequested)
        {
            var health = _health.TryRead();
            // The process id has to match, so a file written by an earlier child that survived
            // cannot prove the new one healthy.
            if (health is not null && health.ProcessId == processId && health.Connected)
            {
                return HealthWatchResult.Healthy;
            }

            // The health file is checked before the exit, so a child that connected and then
            // exited within one poll still counts as healthy.
            if (exitTask.IsCompleted)
            {
                return HealthWatchResult.ProcessExited;
            }

            if (_clock.GetUtcNow() >= deadline)
            {
                return HealthWatchResult.DeadlineExpired;
            }

            try
            {
                await Task.Delay(_options.HealthPollInterval, _clock, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return HealthWatchResult.Cancelled;
    }

    private IAgentProcessHandle? TryStart(string executable)
    {
        try
        {
            return _processes.Start(executable, AgentEnvironment());
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Starting {Executable} failed.", executable);
            return null;
        }
    }

    private async Task HandleUnstartableAsync(LaunchPlan plan, string reason, CancellationToken stoppingToken)
    {
        // Only a version under health watch has something to roll back to; for a stable version
        // nothing else can be tried, so the loop waits and retries.
        if (plan.WatchForHealth)
        {
            _logger.LogError("{Reason} Rolling back to version {Previous}.", reason, plan.Marker.PreviousVersion ?? "(none)");
            _markers.Write(_planner.OnUnhealthy(plan.Marker, reason));
            return;
        }

        _logger.LogCritical("{Reason} The installation is broken.", reason);
        await SafeDelayAsync(_options.RestartDelay, stoppingToken).ConfigureAwait(false);
    }

    private async Task WaitForExitOrStopAsync(IAgentProcessHandle child, Task<int> exitTask, CancellationToken stoppingToken)
    {
        // Continuations run asynchronously so the token's cancellation callback does not run the
        // rest of this method inline.
        var stopSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (stoppingToken.Register(() => stopSignal.TrySetResult()))
        {
            await Task.WhenAny(exitTask, stopSignal.Task).ConfigureAwait(false);
        }

        if (stoppingToken.IsCancellationRequested && !child.HasExited)
        {
            await StopChildAsync(child, exitTask).ConfigureAwait(false);
        }
    }

    private async Task StopChildAsync(IAgentProcessHandle child, Task<int> exitTask)
    {
        child.RequestStop();
        // The grace delay ignores the stopping token, because this is reached during a stop and
        // the child must still get its grace period.
        var graceTask = Task.Delay(_options.StopGracePeriod, _clock, CancellationToken.None);
        if (await Task.WhenAny(exitTask, graceTask).ConfigureAwait(false) == exitTask)
        {
            return;
        }

        _logger.LogWarning("The agent did not stop within {Grace}; killing the process tree.", _options.StopGracePeriod);
        child.Kill();
        // After the kill the exit is awaited so the handle is not disposed while the process is
        // still going.
        await exitTask.ConfigureAwait(false);
    }

    private Dictionary<string, string> AgentEnvironment()
    {
        return new Dictionary<string, string>
        {
            [HealthFileVariable] = _layout.HealthFile,
            [StopOnStdinVariable] = "1",
            ["VELLETIA_INSTALL_ROOT"] = _layout.InstallRoot,
            ["VELLETIA_INSTALL_LAYOUT"] = 2.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    private async Task SafeDelayAsync(TimeSpan delay, CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(delay, _clock, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stopping is honoured by the loop.
        }
    }
}

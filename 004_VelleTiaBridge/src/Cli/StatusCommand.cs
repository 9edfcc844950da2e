using System.CommandLine;

using System.Diagnostics;

using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.State;

namespace VelleTia.Bridge.Cli;

/// <summary>The <c>status</c> command: the connection, who approved, the open sessions, the update.</summary>
/// <remarks>
/// The service publishes its state over the IPC control plane (<see cref="IIpcClient"/>) — that is
/// what the interactive applications read. The command prefers that live answer, and only when the
/// service cannot be reached does it read the same report the service writes to its data directory
/// (<see cref="BridgeDataPaths.StateFile"/>, served by <see cref="BridgeStatusReport"/>), so
/// <c>status</c> still works with the service down. The handling lives in the command — the host
/// only wires it into the command line.
/// </remarks>
internal sealed partial class StatusCommand(BridgeCommandLine cli)
{
    /// <summary>Build the command tree.</summary>
    public System.CommandLine.Command Build()
    {
        // The name "status" is what users type on the command line; renaming it breaks their
        // scripts and the tray's instructions.
        var command = new System.CommandLine.Command("status", "Show the connection, the services with PelvoTor's approval and open sessions, and any pending update.");

        command.SetAction((parse, token) =>
        {
            var context = cli.Context(parse);
            // GuardAsync wraps the handler so failures come back through the context rather than
            // escaping the action.
            return context.GuardAsync(() => ShowAsync(context, token));
        });

        return command;
    }

    /// <summary>Show the live report from the service, or one read from its state file.</summary>
    private static async Task<int> ShowAsync(CliContext context, CancellationToken cancellationToken)
    {
        // The service may be unreachable; then serviceReport is null and serviceError holds why,
        // and the command falls back to the state file.
        var (serviceReport, serviceError) =
            await context.TryServiceStatusAsync(cancellationToken).ConfigureAwait(false);

        if (serviceError is not null)
        {
            // The note goes to the error stream so the report on standard output stays parseable
            // even when the live answer failed.
            context.Error.WriteLine($"note: {serviceError}");
        }

        Print(context.Output, serviceReport ?? FromFiles(context));
        // Status always exits 0: a stopped or unconfigured service is a state to report, not a
        // failure of the command.
        return 0;
    }

    /// <summary>Read the last known state from the files the service writes.</summary>
    internal static BridgeStatusInfo FromFiles(CliContext context)
    {
        // Read returns null when there is no state yet; every later use of state is null-tolerant
        // for that case.
        var state = new BridgeStateStore(context.Paths.StateFile).Read();

        BridgeConfiguration? configuration = null;
        string? configurationError = null;

        // A broken configuration must not stop status from printing; its message is carried into
        // the report instead.
        try
        {
            configuration = context.Configuration.Load();
        }
        catch (BridgeConfigurationException exception)
        {
            configurationError = exception.Message;
        }

        // The state file is the service's opinion, written as the service; a crashed service
        // leaves its last state behind. The state is reported running only while its process
        // still exists.
        var serviceRunning = state?.Connection is not BridgeConnectionState.Stopped
            && state?.ProcessId is { } pid && IsRunning(pid);

        var report = BridgeStatusReport.Build(
            state, configuration, configurationError, context.Configuration.Path,
            File.Exists(context.Paths.CredentialFile), serviceRunning, null, null);

        // When the service runs, or the state already says stopped or nothing, the file's state
        // stands as written.
        if (serviceRunning || report.Connection is null or IpcConnectionState.Stopped)
        {
            return report;
        }

        // Otherwise the file claims a live state from a process that is gone, so the report is
        // overridden to Stopped and keeps the old state only as a description, e.g. "Last known
        // state: connected since 2024-01-02 10:00:00."
        return report with
        {
            Connection = IpcConnectionState.Stopped, Detail =
                $"The PelvoTor Bridge service is not running. Last known state: " +
                $"{Describe(report.Connection.Value)}{Since(report.Since)}.",
        };
    }

    /// <summary>
    /// Any state not listed, including Starting, is shown as "starting".
    /// </summary>
    private static string Describe(IpcConnectionState connection) => connection switch
    {
        IpcConnectionState.Connected => "connected",
        IpcConnectionState.Connecting => "connecting",
        IpcConnectionState.Disconnected => "disconnected (retrying)",
        IpcConnectionState.NotConfigured => "not configured",
        IpcConnectionState.NotEnrolled => "not enrolled",
        IpcConnectionState.Revoked => "revoked by PelvoTor",
        IpcConnectionState.Stopped => "stopped",
        IpcConnectionState.ServerMismatch => "not connecting: enrolled with another PelvoTor server",
        _ => "starting",
    };

    /// <summary>The "Service:" line of <see cref="Print"/> for a report read from the state file.</summary>
    private static string DescribeProcess(BridgeStatusInfo status)
    {
        // A null connection means no state file was read, so there is no process or timestamp to
        // show.
        if (status.Connection is null)
        {
            return "no state yet (the service has not run, or this user cannot read its data directory)";
        }

        if (!status.ServiceRunning)
        {
            var seen = status.StateUpdatedAt?.ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
            return $"not running (state from {seen})";
        }

        return status.ProcessId is { } processId
            ? $"running (pid {processId}, version {Shown(status)})"
            : $"running (version {Shown(status)})";
    }

    /// <summary>
    /// The version a status report shows: the canonical version with the build's own version
    /// beside it when there is one, and the bare build version otherwise.
    /// </summary>
    private static string Shown(BridgeStatusInfo status) => status.CanonicalVersion is { } canonical
        ? $"{canonical}, build {status.BridgeVersion}"
        : status.BridgeVersion;

    /// <summary>
    /// A stale pid may have been reused by an unrelated process; this check only proves some
    /// process with that id exists.
    /// </summary>
    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException)
        {
            // A missing pid throws ArgumentException, and InvalidOperationException says there is
            // no process to read; both count as not running.
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The process exists but this user may not inspect it, as with a service that runs
            // under another account: it still runs.
            return true;
        }
    }

    private static string Since(DateTimeOffset? since) => since is { } value
        ? " since " + value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
        : string.Empty;
}

using System.CommandLine;

using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Cli;

/// <summary>The <c>update</c> command: <c>--check</c> alone, or the install it ends with.</summary>
internal sealed class UpdateCommand(BridgeCommandLine cli)
{
    /// <summary>Build the command tree.</summary>
    public System.CommandLine.Command Build()
    {
        Option<bool> check = new("--check")
        {
            Description = "Only show the running version and the version PelvoTor assigned; install nothing.",
        };

        var command = new System.CommandLine.Command(
            "update",
            "Install the version PelvoTor assigned, when automatic updates are off (the tray's \"Update now\").");
        command.Options.Add(check);

        command.SetAction((parse, token) =>
        {
            var context = cli.Context(parse);
            // Without --check the command installs; --check is the only read-only path.
            return context.GuardAsync(() => parse.GetValue(check)
                ? CheckAsync(context, token)
                : InstallAsync(context, token));
        });

        return command;
    }

    /// <summary>Show the running version and what the service has heard from PelvoTor, without installing.</summary>
    private static async Task<int> CheckAsync(CliContext context, CancellationToken cancellationToken)
    {
        // Like status, the check falls back to the state file when the service cannot be reached.
        var (serviceStatus, serviceError) =
            await context.TryServiceStatusAsync(cancellationToken).ConfigureAwait(false);

        if (serviceError is not null)
        {
            context.Error.WriteLine($"note: {serviceError}");
        }

        // The state file is the same report, written as the service; a service that is not running
        // leaves its last state behind.
        serviceStatus ??= StatusCommand.FromFiles(context);

        context.Output.WriteLine("Running:      " + serviceStatus.BridgeVersion
            + (serviceStatus.ServiceRunning ? string.Empty : " (the service is not running)"));
        context.Output.WriteLine("Auto-update:  " + (serviceStatus.AutoUpdate ? "on" : "off"));
        context.Output.WriteLine("Update:       " + (IpcUpdateText.Describe(serviceStatus.Update) ?? "none: this Bridge runs the version PelvoTor assigned."));

        if (serviceStatus.Update is { AwaitsApproval: true })
        {
            // The indentation lines this hint up under the value column of the lines above.
            context.Output.WriteLine("              Run 'update' (as an administrator, or with sudo on Linux) to install it.");
        }

        return 0;
    }

    /// <summary>Install what the server has assigned through the service.</summary>
    /// <remarks>
    /// The service installs it, not this process: <c>update</c> asks the service
    /// (<see cref="IIpcClient.UpdateNowAsync"/>) over the caller's own session.
    /// </remarks>
    private static async Task<int> InstallAsync(CliContext context, CancellationToken cancellationToken)
    {
        UpdateNowResult answer;

        try
        {
            // The request goes to the service over IPC; this process installs nothing itself.
            answer = await context.Ipc.UpdateNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (BridgeServiceUnavailableException)
        {
            // An unavailable service cannot install, so this is reported as a failure rather than
            // a note.
            return context.Fail("The PelvoTor Bridge service is not running, and it is the service that installs "
                + "the update. Start it and try again.");
        }
        catch (BridgeIpcException exception) when (exception.Code == "not_available")
        {
            // The service refuses the request; its message says why.
            context.Output.WriteLine(exception.Message);
            // A refusal with code "not_available" is an expected answer, not an error, so the exit
            // code stays 0.
            return 0;
        }
        catch (Exception exception) when (exception is BridgeIpcException or IpcProtocolException
            or UntrustedBridgeEndpointException)
        {
            // Any other IPC, protocol or endpoint trust failure is reported with its message and a
            // failing exit code.
            return context.Fail(exception.Message);
        }

        // The service's own message says what it did, such as started or already installing.
        context.Output.WriteLine(answer.Message);

        // The service installs the version; the command only reports what it answered.
        context.Output.WriteLine("Run 'update --check' or 'status' to follow it.");
        return 0;
    }
}

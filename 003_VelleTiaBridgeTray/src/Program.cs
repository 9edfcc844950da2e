using System.Threading;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// Two processes share this binary. The ordinary one lives in the tray and talks IPC
/// all day with no privilege at all; `--configure` is the window the operator opens to
/// ask for work, and it spawns an elevated copy of this program only for the actions
/// that need the Service's certificate store, registry key, and runtime directory.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var arguments = TrayArguments.Parse(args);
        ApplicationConfiguration.Initialize();
        // Routes UI-thread exceptions to the handler below instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => MessageBox.Show(
            $"The PelvoTor Bridge tray hit an unexpected error: {e.Exception.Message}",
            "PelvoTor Bridge",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);

        var client = new BridgeIpcClient(arguments.Endpoint);
        if (arguments.Configure)
        {
            // The configure window has its own per-endpoint mutex, so a second --configure only
            // brings the first window forward.
            using var window = new Mutex(true, $@"Local\SyvoVo.Window.{arguments.Endpoint.Address}", out var windowFirst);
            if (!windowFirst)
            {
                WindowOpener.ActivateExisting();
                return 0;
            }
            Application.Run(new ConfigurationForm(new Presentation.ConfigurationModel(client), arguments));
            return 0;
        }

        var path = Environment.ProcessPath ?? Application.ExecutablePath;
        // Before claiming the tray mutex, a newer copy matching the service's version may take
        // over and this process exits.
        var replacement = TrayHandover.Candidate(path, VersionOfService(client));
        if (replacement is not null && TrayHandover.Start(replacement, arguments))
        {
            return 0;
        }

        // Named per endpoint address, so trays for different endpoints can run side by side.
        var single = new Mutex(true, $@"Local\SyvoVo.Tray.{arguments.Endpoint.Address}", out var first);
        try
        {
            if (!first)
            {
                // A second launch with --open still shows the window, but never a second tray
                // icon.
                if (arguments.Open)
                {
                    if (WindowOpener.Open(client, arguments) is { } window)
                    {
                        Application.Run(window);
                    }
                }
                return 0;
            }
            Application.Run(new TrayApplicationContext(client, arguments, single));
            return 0;
        }
        finally
        {
            // The mutex is disposed on every exit path, including when the tray context ends.
            single.Dispose();
        }
    }

    /// <summary>
    /// The service's own answer, read once at start: the tray did not know the Bridge's version until a reply
    /// arrived, so ordinarily it could not tell it had already been overtaken.
    /// </summary>
    private static string? VersionOfService(IBridgeIpcClient client)
    {
        try
        {
            // Bounded at three seconds so a stalled service cannot delay tray start.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Run on the thread pool so blocking here does not deadlock on the STA synchronization
            // context.
            return Task.Run(() => client.GetStatusAsync(timeout.Token)).GetAwaiter().GetResult().BridgeVersion;
        }
        catch (Exception error) when (error is BridgeServiceUnavailableException or UntrustedBridgeEndpointException
            or IpcProtocolException or BridgeIpcException or OperationCanceledException
            or IOException or TimeoutException)
        {
            // Any expected IPC or timeout failure means the version is unknown, and no handover is
            // tried.
            return null;
        }
    }
}

using System.Diagnostics;

namespace VelleTia.Bridge.Cli;

/// <summary>Starts the tray, the Bridge's interface beside the tray icon (Windows).</summary>
internal static class TrayLauncher
{
    /// <summary>The tray's executable, in the application's own directory.</summary>
    public const string TrayExecutable = "SyvoVo.Tray.exe";

    /// <summary>Start the tray — the Bridge's interface beside the tray icon.</summary>
    public static int Launch(CliContext context)
    {
        // The tray is a Windows executable, so other platforms fail with a pointer to the
        // command-line alternatives.
        if (!OperatingSystem.IsWindows())
        {
            return context.Fail("The tray is only available on Windows. On Linux use 'status' and the other commands.");
        }

        var path = Path.Combine(AppContext.BaseDirectory, TrayExecutable);
        if (!File.Exists(path))
        {
            return context.Fail($"The tray program {path} is missing. Reinstall the PelvoTor Bridge.");
        }

        var start = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        // Only a non-default endpoint is passed on, so the tray uses its own default otherwise and
        // both sides reach the same service.
        if (!context.Paths.IpcEndpoint.IsDefault)
        {
            start.ArgumentList.Add("--control");
            start.ArgumentList.Add(context.Paths.IpcEndpoint.Address);
        }

        // The tray runs as its own program; this command only starts it and is done.
        using (Process.Start(start))
        {
            // The Process handle is disposed at once; disposing releases the handle without ending
            // the tray, and the command does not wait for it.
            return 0;
        }
    }
}

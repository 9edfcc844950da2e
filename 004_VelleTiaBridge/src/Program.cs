using VelleTia.Bridge.Cli;
using VelleTia.Bridge.Hosting;

namespace VelleTia.Bridge;

/// <summary>
/// <c>pelvotor-bridge</c>: with no arguments the long-running service (as the launcher, the service
/// manager and systemd start it); with arguments the command line operators use.
/// </summary>
public static class Program
{
    public static Task<int> Main(string[] args) =>
        args.Length == 0
            ? new BridgeHost(BridgePaths.Resolve()).RunAsync(CancellationToken.None)
            : BridgeCommandLine.RunAsync(args);
}

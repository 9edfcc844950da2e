using System.Runtime.InteropServices;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// Where the Bridge service listens: a pipe name on Windows, a Unix domain socket path elsewhere.
/// </summary>
public sealed record IpcEndpoint(string Address, bool IsDefault)
{
    /// <summary>The pipe name of the installed service on Windows.</summary>
    public const string DefaultPipeName = "PelvoTorBridge";

    /// <summary>The socket of the installed service on Linux.</summary>
    public const string DefaultSocketPath = "/run/pelvotor-bridge/bridge.sock";

    /// <summary>The given address, or the platform default when none is given.</summary>
    public static IpcEndpoint Resolve(string? address) =>
        string.IsNullOrWhiteSpace(address)
            ? new IpcEndpoint(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? DefaultPipeName : DefaultSocketPath, IsDefault: true)
            : new IpcEndpoint(address!.Trim(), IsDefault: false);

    public override string ToString() =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"\\.\pipe\" + Address : Address;
}

using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Security;

/// <summary>
/// Tells who is at the other end of an IPC connection, from what the operating system reports about
/// it, and whether that user may change the Bridge: on Linux root or the user the service runs as; on
/// Windows LocalSystem, an elevated administrator or the service's own account. Everyone else may
/// read. <see cref="BridgeIpcOptions.ServiceAccountOverride"/> puts one named account in place of
/// that rule.
/// </summary>
internal sealed class IpcCallerCheck(BridgeIpcOptions options)
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    /// <summary>getpwuid answers in one shared buffer, so lookups take turns.</summary>
    private static readonly Lock Lookup = new();

    /// <summary>The peer of a connected Unix domain socket (Linux: SO_PEERCRED).</summary>
    public IpcPeer UnixPeer(Socket socket)
    {
        // struct ucred { pid_t pid; uid_t uid; gid_t gid; }, filled in by the kernel at connect.
        Span<byte> credentials = stackalloc byte[12];
        socket.GetRawSocketOption(SolSocket, SoPeerCred, credentials);
        var uid = MemoryMarshal.Read<uint>(credentials[4..]);
        var account = AccountName(uid);

        return new IpcPeer(
            account,
            options.ServiceAccountOverride is { } allowed
                ? string.Equals(account, allowed, StringComparison.Ordinal)
                : uid == 0 || uid == geteuid());
    }

    /// <summary>The client of a named pipe, as the identity the pipe's client token gives.</summary>
    [SupportedOSPlatform("windows")]
    public IpcPeer WindowsPeer(WindowsIdentity identity)
    {
        var account = identity.Name;
        if (options.ServiceAccountOverride is { } allowed)
        {
            return new IpcPeer(account, string.Equals(account, allowed, StringComparison.OrdinalIgnoreCase));
        }

        using var service = WindowsIdentity.GetCurrent();

        // IsInRole sees the Administrators group only in an elevated token, so an administrator
        // who has not elevated may read but not change.
        return new IpcPeer(
            account,
            identity.IsSystem
            || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
            || identity.User == service.User);
    }

    /// <summary>The user name of a uid, or "uid N" for one without an account entry.</summary>
    private static string AccountName(uint uid)
    {
        lock (Lookup)
        {
            // struct passwd begins with char *pw_name.
            var entry = getpwuid(uid);
            return entry == IntPtr.Zero
                ? $"uid {uid}"
                : Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(entry)) ?? $"uid {uid}";
        }
    }

    [DllImport("libc")]
    private static extern uint geteuid();

    [DllImport("libc")]
    private static extern IntPtr getpwuid(uint uid);
}

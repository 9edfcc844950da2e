#if NETFRAMEWORK
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace VelleTia.Bridge.Ipc;

// The smallest net48 equivalents of what the transport uses from newer frameworks.

internal static class OperatingSystem
{
    public static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}

internal static class NetFrameworkExtensions
{
    public static Task DisposeAsync(this NamedPipeClientStream pipe)
    {
        pipe.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>A local socket connects or is refused at once, so the token is only checked first.</summary>
    public static Task ConnectAsync(this Socket socket, EndPoint endpoint, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, endpoint, null);
    }
}

/// <summary>A Unix domain socket path as a socket address: the family, then the NUL-terminated path.</summary>
internal sealed class UnixDomainSocketEndPoint(string path) : EndPoint
{
    public override AddressFamily AddressFamily => AddressFamily.Unix;

    public override SocketAddress Serialize()
    {
        var bytes = Encoding.UTF8.GetBytes(path);
        var address = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
        for (var i = 0; i < bytes.Length; i++)
        {
            address[2 + i] = bytes[i];
        }

        return address;
    }

    public override EndPoint Create(SocketAddress socketAddress) => this;

    public override string ToString() => path;
}
#endif

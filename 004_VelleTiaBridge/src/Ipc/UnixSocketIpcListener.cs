using System.Net.Sockets;
using System.Runtime.Versioning;
using VelleTia.Bridge.Security;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// The control plane on Linux: a Unix domain socket at the endpoint's path. Any local user may
/// connect (the file is read-write for all); what each may do is decided per request from the
/// peer's uid.
/// </summary>
[UnsupportedOSPlatform("windows")]
internal sealed class UnixSocketIpcListener : IIpcListener
{
    private readonly string path;
    private readonly IpcCallerCheck callers;
    private readonly Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

    public UnixSocketIpcListener(string path, IpcCallerCheck callers)
    {
        this.path = path;
        this.callers = callers;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // A socket file left by a run that did not stop cleanly would make the bind fail.
        File.Delete(path);
        socket.Bind(new UnixDomainSocketEndPoint(path));
        File.SetUnixFileMode(
            path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite
            | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
            | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        socket.Listen();
    }

    public async Task<IIpcConnection> AcceptAsync(CancellationToken cancellationToken) =>
        new Connection(await socket.AcceptAsync(cancellationToken).ConfigureAwait(false), callers);

    public ValueTask DisposeAsync()
    {
        socket.Dispose();
        File.Delete(path);
        return ValueTask.CompletedTask;
    }

    private sealed class Connection(Socket socket, IpcCallerCheck callers) : IIpcConnection
    {
        public Stream Stream { get; } = new NetworkStream(socket, ownsSocket: true);

        public IpcPeer Identify() => callers.UnixPeer(socket);

        public ValueTask DisposeAsync() => Stream.DisposeAsync();
    }
}

namespace VelleTia.Bridge.Ipc;

/// <summary>One accepted (and not yet trusted) client of the IPC control plane.</summary>
internal interface IIpcConnection : IAsyncDisposable
{
    /// <summary>The connection's byte stream.</summary>
    Stream Stream { get; }

    /// <summary>
    /// The operating system user the connection's peer runs as.
    /// </summary>
    IpcPeer Identify();
}

/// <summary>Listens on the control plane's endpoint and accepts its clients one at a time.</summary>
internal interface IIpcListener : IAsyncDisposable
{
    /// <summary>Wait for the next client.</summary>
    Task<IIpcConnection> AcceptAsync(CancellationToken cancellationToken);
}

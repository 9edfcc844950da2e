namespace VelleTia.Bridge.Ipc;

/// <summary>
/// The operating system user at the other end of an IPC connection, as the operating system reports
/// it (never as the caller claims), and whether that user may change the Bridge.
/// </summary>
/// <param name="Account">The user's name, for logs and the status answer.</param>
/// <param name="CanChange">Whether write operations (<see cref="IpcOperations.IsWrite"/>) are allowed.</param>
public sealed record IpcPeer(string Account, bool CanChange);

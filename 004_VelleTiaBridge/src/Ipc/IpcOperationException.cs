namespace VelleTia.Bridge.Ipc;

/// <summary>
/// An operation that failed for a reason the caller is told: the server answers with
/// <see cref="Code"/> (one of <see cref="IpcErrorCodes"/>) and the message.
/// </summary>
public sealed class IpcOperationException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

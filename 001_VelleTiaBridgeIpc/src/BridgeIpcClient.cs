using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace VelleTia.Bridge.Ipc;

/// <summary>A request: the operation and its payload.</summary>
public sealed record IpcRequest(int Version, string Operation, JsonElement? Payload = null);

/// <summary>An answer: a result, or an error.</summary>
public sealed record IpcResponse(int Version, JsonElement? Result = null, IpcError? Error = null);

/// <summary>The service answered with an error.</summary>
public sealed class BridgeIpcException(string code, string message) : Exception(message)
{
    /// <summary>One of <see cref="IpcErrorCodes"/>.</summary>
    public string Code { get; } = code;
}

/// <summary>A frame that breaks the protocol.</summary>
public sealed class IpcProtocolException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Nothing listens on the endpoint, this user may not open it, or the service dropped the connection.</summary>
public sealed class BridgeServiceUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The endpoint belongs to someone other than the Bridge service.</summary>
public sealed class UntrustedBridgeEndpointException(string message) : Exception(message);

/// <summary>
/// The frame: a 4-byte big-endian length, then that many bytes of UTF-8 JSON, at most
/// <see cref="IpcProtocol.MaxMessageBytes"/>.
/// </summary>
public static class IpcFrames
{
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, IpcProtocol.Json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next message, or <c>null</c> when the peer closed the connection between frames.</summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken) where T : class
    {
        var header = new byte[4];
        if (!await FillAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > IpcProtocol.MaxMessageBytes)
        {
            throw new IpcProtocolException($"A message of {length} bytes is outside 1..{IpcProtocol.MaxMessageBytes}.");
        }

        var body = new byte[length];
        if (!await FillAsync(stream, body, cancellationToken).ConfigureAwait(false))
        {
            throw new IpcProtocolException("The connection closed in the middle of a message.");
        }

        try
        {
            return JsonSerializer.Deserialize<T>(body, IpcProtocol.Json)
                ?? throw new IpcProtocolException("The message is empty.");
        }
        catch (JsonException exception)
        {
            throw new IpcProtocolException("The message is not valid: " + exception.Message, exception);
        }
    }

    /// <summary>False when the stream ends before the first byte; a later end is a broken frame.</summary>
    private static async Task<bool> FillAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer, read, buffer.Length - read, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                return read == 0 ? false : throw new IpcProtocolException("The connection closed in the middle of a message.");
            }

            read += count;
        }

        return true;
    }
}

/// <summary>
/// The client of the Bridge service's local IPC: one connection, one request and one response per call.
/// </summary>
public sealed class BridgeIpcClient(IpcEndpoint endpoint) : IBridgeIpcClient
{
    /// <summary>How long a connect may take before the service counts as not answering.</summary>
    private static TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(5);

    public Task<BridgeStatusInfo> GetStatusAsync(CancellationToken cancellationToken = default) =>
        SendAsync<BridgeStatusInfo>(IpcOperations.Status, null, cancellationToken);

    public Task<IpcServiceList> ListServicesAsync(CancellationToken cancellationToken = default) =>
        SendAsync<IpcServiceList>(IpcOperations.ListServices, null, cancellationToken);

    public Task<IpcService> AddServiceAsync(AddServiceRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<IpcService>(IpcOperations.AddService, request, cancellationToken);

    public Task<IpcService> EditServiceAsync(EditServiceRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<IpcService>(IpcOperations.EditService, request, cancellationToken);

    public Task<IpcService> RemoveServiceAsync(string service, CancellationToken cancellationToken = default) =>
        SendAsync<IpcService>(IpcOperations.RemoveService, new IpcServiceReference(service), cancellationToken);

    public Task<ServiceTestResult> TestServiceAsync(string service, CancellationToken cancellationToken = default) =>
        SendAsync<ServiceTestResult>(IpcOperations.TestService, new IpcServiceReference(service), cancellationToken);

    public Task<EnrollResult> EnrollAsync(EnrollRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<EnrollResult>(IpcOperations.Enroll, request, cancellationToken);

    public Task SetAutoUpdateAsync(bool enabled, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement?>(IpcOperations.SetAutoUpdate, new AutoUpdateRequest(enabled), cancellationToken);

    public Task<UpdateNowResult> UpdateNowAsync(CancellationToken cancellationToken = default) =>
        SendAsync<UpdateNowResult>(IpcOperations.UpdateNow, null, cancellationToken);

    private async Task<T> SendAsync<T>(string operation, object? payload, CancellationToken cancellationToken)
    {
        using var stream = await IpcTransport.ConnectAsync(endpoint, ConnectTimeout, cancellationToken).ConfigureAwait(false);
        JsonElement? body = payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), IpcProtocol.Json);
        IpcResponse response;
        try
        {
            await IpcFrames.WriteAsync(stream, new IpcRequest(IpcProtocol.Version, operation, body), cancellationToken).ConfigureAwait(false);
            response = await IpcFrames.ReadAsync<IpcResponse>(stream, cancellationToken).ConfigureAwait(false)
                ?? throw new IpcProtocolException($"The service closed the connection without answering '{operation}'.");
        }
        catch (IOException exception)
        {
            // The connection broke under the exchange: the service went away, as when it stops.
            throw new BridgeServiceUnavailableException($"The PelvoTor Bridge service dropped the connection: {exception.Message}", exception);
        }

        if (response.Error is { } error)
        {
            throw new BridgeIpcException(error.Code, error.Message);
        }

        if (response.Version != IpcProtocol.Version)
        {
            throw new IpcProtocolException($"The service answered with protocol version {response.Version}, not {IpcProtocol.Version}.");
        }

        try
        {
            return response.Result is { } result
                ? result.Deserialize<T>(IpcProtocol.Json)!
                : default(T) is null && typeof(T) == typeof(JsonElement?) ? default! : throw new IpcProtocolException($"The answer to '{operation}' has no result.");
        }
        catch (JsonException exception)
        {
            throw new IpcProtocolException($"The answer to '{operation}' is not valid: " + exception.Message, exception);
        }
    }
}

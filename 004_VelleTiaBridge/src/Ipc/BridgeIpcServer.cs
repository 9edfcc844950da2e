using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using VelleTia.Bridge.Hosting;
using VelleTia.Bridge.Security;

namespace VelleTia.Bridge.Ipc;

/// <summary>
/// Serves the local IPC on the Bridge's endpoint (<see cref="BridgePaths.IpcEndpoint"/>): each
/// connection carries requests one after another, each answered with what
/// <see cref="BridgeIpcOperations"/> returns or with an <see cref="IpcErrorCodes"/> error, until the
/// client closes it or leaves it idle for <see cref="BridgeIpcOptions.IdleTimeout"/>.
/// </summary>
public sealed class BridgeIpcServer(
    BridgePaths paths,
    BridgeIpcOptions options,
    BridgeIpcOperations operations,
    ILogger<BridgeIpcServer> logger) : BackgroundService
{
    private IIpcListener? listener;

    /// <summary>
    /// The endpoint is open once the host has started, so a command run right after finds it; one
    /// that cannot be opened stops the start.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        var callers = new IpcCallerCheck(options);
        listener = OperatingSystem.IsWindows()
            ? new NamedPipeIpcListener(paths.IpcEndpoint.Address, callers)
            : new UnixSocketIpcListener(paths.IpcEndpoint.Address, callers);
        logger.LogInformation("Serving the local IPC on {Endpoint}.", paths.IpcEndpoint);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A slot is taken before each accept, so a connection beyond MaxConnections waits.
        var slots = new SemaphoreSlim(options.MaxConnections);
        try
        {
            while (true)
            {
                await slots.WaitAsync(stoppingToken).ConfigureAwait(false);
                IIpcConnection connection;
                try
                {
                    connection = await listener!.AcceptAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or SocketException)
                {
                    // A client that gave up while being accepted costs only its own connection.
                    logger.LogDebug(exception, "An IPC connection could not be accepted.");
                    slots.Release();
                    continue;
                }
                catch
                {
                    slots.Release();
                    throw;
                }

                _ = ServeAsync(connection, slots, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            await listener!.DisposeAsync().ConfigureAwait(false);

            // The connections still open end with the stopping token; the server stops once each
            // has handed its slot back.
            for (var i = 0; i < options.MaxConnections; i++)
            {
                await slots.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private async Task ServeAsync(IIpcConnection connection, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        try
        {
            await using (connection.ConfigureAwait(false))
            {
                // Asked once the first request is in: a named pipe's client can only be identified
                // after something was read from it.
                IpcPeer? peer = null;
                while (true)
                {
                    IpcRequest? request;
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                    {
                        idle.CancelAfter(options.IdleTimeout);
                        try
                        {
                            request = await IpcFrames.ReadAsync<IpcRequest>(connection.Stream, idle.Token).ConfigureAwait(false);
                        }
                        catch (IpcProtocolException exception) when (exception.InnerException is JsonException)
                        {
                            // The whole frame was read, so the connection can carry the next one.
                            await AnswerAsync(connection, Failure(IpcErrorCodes.BadRequest, exception.Message), stoppingToken).ConfigureAwait(false);
                            continue;
                        }
                        catch (IpcProtocolException exception)
                        {
                            // IpcFrames refuses a length over IpcProtocol.MaxMessageBytes before reading
                            // the body (a frame cut short leaves no one to answer); what follows on the
                            // connection is no longer a frame, so it ends here.
                            await AnswerAsync(connection, Failure(IpcErrorCodes.MessageTooLarge, exception.Message), stoppingToken).ConfigureAwait(false);
                            return;
                        }
                    }

                    if (request is null)
                    {
                        return;
                    }

                    peer ??= connection.Identify();
                    await AnswerAsync(connection, await HandleAsync(peer, request, stoppingToken).ConfigureAwait(false), stoppingToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Idle for too long, or the service is stopping.
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
        {
            logger.LogDebug(exception, "An IPC client left without waiting for its answer.");
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "An IPC connection failed.");
        }
        finally
        {
            slots.Release();
        }
    }

    private async Task<IpcResponse> HandleAsync(IpcPeer peer, IpcRequest request, CancellationToken cancellationToken)
    {
        if (request.Version != IpcProtocol.Version)
        {
            return Failure(
                IpcErrorCodes.UnsupportedVersion,
                $"This PelvoTor Bridge service speaks IPC version {IpcProtocol.Version}, not {request.Version}.");
        }

        if (IpcOperations.IsWrite(request.Operation) && !peer.CanChange)
        {
            logger.LogWarning("{Account} may not use '{Operation}' through the local IPC; refused.", peer.Account, request.Operation);
            return Failure(
                IpcErrorCodes.AccessDenied,
                OperatingSystem.IsWindows()
                    ? $"{peer.Account} may not change the PelvoTor Bridge. Run the command as an administrator (elevated)."
                    : $"{peer.Account} may not change the PelvoTor Bridge. On Linux the configuration is changed with 'sudo pelvotor-bridge ...'.");
        }

        try
        {
            var result = await DispatchAsync(peer, request, cancellationToken).ConfigureAwait(false);
            return new IpcResponse(IpcProtocol.Version, Result: JsonSerializer.SerializeToElement(result, result.GetType(), IpcProtocol.Json));
        }
        catch (IpcOperationException exception)
        {
            return Failure(exception.Code, exception.Message);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(exception, "The IPC operation '{Operation}' from {Account} failed.", request.Operation, peer.Account);
            return Failure(IpcErrorCodes.InternalError, $"The PelvoTor Bridge service could not carry out '{request.Operation}': {exception.Message}");
        }
    }

    private async Task<object> DispatchAsync(IpcPeer peer, IpcRequest request, CancellationToken cancellationToken) =>
        request.Operation switch
        {
            IpcOperations.Status => operations.Status(peer),
            IpcOperations.ListServices => operations.ListServices(),
            IpcOperations.AddService => operations.AddService(peer, Payload<AddServiceRequest>(request)),
            IpcOperations.EditService => operations.EditService(peer, Payload<EditServiceRequest>(request)),
            IpcOperations.RemoveService => operations.RemoveService(peer, Payload<IpcServiceReference>(request).Service),
            IpcOperations.TestService => await operations.TestServiceAsync(Payload<IpcServiceReference>(request).Service, cancellationToken).ConfigureAwait(false),
            IpcOperations.Enroll => await operations.EnrollAsync(peer, Payload<EnrollRequest>(request), cancellationToken).ConfigureAwait(false),
            IpcOperations.SetAutoUpdate => operations.SetAutoUpdate(peer, Payload<AutoUpdateRequest>(request).Enabled),
            IpcOperations.UpdateNow => await operations.UpdateNowAsync(peer, cancellationToken).ConfigureAwait(false),
            _ => throw new IpcOperationException(
                IpcErrorCodes.UnknownOperation, $"'{request.Operation}' is not an operation of this PelvoTor Bridge service."),
        };

    private static T Payload<T>(IpcRequest request) where T : class
    {
        try
        {
            return request.Payload?.Deserialize<T>(IpcProtocol.Json)
                ?? throw new IpcOperationException(IpcErrorCodes.BadRequest, $"'{request.Operation}' needs a payload.");
        }
        catch (JsonException exception)
        {
            throw new IpcOperationException(IpcErrorCodes.BadRequest, $"The payload of '{request.Operation}' is not valid: {exception.Message}");
        }
    }

    private static IpcResponse Failure(string code, string message) =>
        new(IpcProtocol.Version, Error: new IpcError(code, message));

    private static Task AnswerAsync(IIpcConnection connection, IpcResponse response, CancellationToken cancellationToken) =>
        IpcFrames.WriteAsync(connection.Stream, response, cancellationToken);
}

using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using VelleTia.Bridge.Configuration;
using VelleTia.Bridge.State;
using VelleTia.Bridge.Tunnels;
using VelleTia.Bridge.Updating;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages;
using VelleTia.Contracts.Messages.Common;
using VelleTia.Contracts.Messages.AgentToServer;
using VelleTia.Contracts.Messages.ServerToAgent;
using VelleTia.Contracts.Messaging;
using VelleTia.Contracts.Serialization;
using VelleTia.Edge.Connection;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Identity;
using Microsoft.Extensions.Logging;

namespace VelleTia.Bridge.Connection;

/// <summary>One connection to the Now server's bridge endpoint, carrying the §12/§13.2 handshake and steady state.</summary>
public sealed class BridgeConnection : IControlSender
{
    private sealed class MalformedPayloadException(Exception inner) : Exception(inner.Message, inner);

    private readonly Uri _endpoint;
    private readonly IWebSocketFactory _sockets;
    private readonly IAgentTokenProvider _tokens;
    private readonly IAgentIdentity _identity;
    private readonly AgentRevocation _revocation;
    private readonly IBridgeConfigurationSource _configuration;
    private readonly TunnelService _tunnels;
    private readonly ControlChannel _channel;
    private readonly BridgeStatus _status;
    private readonly BridgeUpdater _updates;
    private readonly ConnectionOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// Continuations run asynchronously, so TrySetResult inside HandleAsync does not run the
    /// revocation loop inline on the reader.
    /// </summary>
    private readonly TaskCompletionSource _revoked = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Bounded at 256 with Wait, so senders are held back when the socket is slower than they are,
    /// instead of the queue growing without limit.
    /// </summary>
    private readonly Channel<Outgoing> _toSend = Channel.CreateBounded<Outgoing>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.Wait });

    /// <remarks>
    /// The progress report whose write failed when the connection died; it is handed back with
    /// the rest of the unwritten queue so the next connection can send it.
    /// </remarks>
    private UpdateProgress? _progressCutOff;
    /// <summary>
    /// A capacity of one with DropWrite merges bursts of change signals into one pending announce,
    /// and TryWrite never blocks the caller that raised the event.
    /// </summary>
    private readonly Channel<bool> _announce = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    private long _outboundSeq;
    private long _lastSeqReceived;
    private volatile bool _welcomed;
    private string? _presentedJwt;
    private TimeSpan _heartbeat;

    /// <summary>Whether the server has welcomed this connection.</summary>
    public bool Welcomed => _welcomed;

    /// <summary>
    /// Whether the bridge has told the server that updates need approval, or
    /// <see langword="null"/> before the first connection.
    /// </summary>
    public bool? AnnouncedUpdatesNeedApproval { get; private set; }

    /// <remarks>
    /// This Bridge always talks OUTBOUND to the server, regardless of whether a given service
    /// is reached by tunnelling (<see cref="BridgeAccess.Reverse"/>) or connected to directly
    /// from the public edge (<see cref="BridgeAccess.Direct"/>, §10.1). Either way the same
    /// connection — and so the same firewall rule — carries the announce, the approval
    /// signals and every tunnel that does use it.
    /// </remarks>
    public BridgeConnection(
        Uri endpoint,
        IWebSocketFactory sockets,
        IAgentTokenProvider tokens,
        IAgentIdentity identity,
        AgentRevocation revocation,
        IBridgeConfigurationSource configuration,
        TunnelService tunnels,
        ControlChannel channel,
        BridgeStatus status,
        BridgeUpdater updates,
        ConnectionOptions options,
        TimeProvider time,
        ILogger logger)
    {
        _endpoint = endpoint;
        _sockets = sockets;
        _tokens = tokens;
        _identity = identity;
        _revocation = revocation;
        _configuration = configuration;
        _tunnels = tunnels;
        _channel = channel;
        _status = status;
        _updates = updates;
        _options = options;
        _time = time;
        _logger = logger;
        _heartbeat = options.HeartbeatInterval;
    }

    /// <summary>
    /// Holds the connection until it ends, and until every task it opened has finished.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var token = await _tokens.GetAsync(cancellationToken).ConfigureAwait(false);
        _presentedJwt = token.Jwt;

        using var socket = await _sockets.ConnectAsync(_endpoint, token.Jwt, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Connected to {Endpoint}.", _endpoint);

        using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var hello = BuildHello();
        // GetValueOrDefault turns the Hello's null into false, so after the first connection this
        // property is never null.
        AnnouncedUpdatesNeedApproval = hello.UpdatesNeedApproval.GetValueOrDefault();
        await SendAsync(hello, session.Token).ConfigureAwait(false);

        // Subscribed only after the Hello is queued, so the Hello always takes the first sequence
        // number and a change cannot put an announce ahead of it.
        _configuration.Changed += OnConfigurationChanged;
        _channel.Attach(this);

        var writer = WriteLoopAsync(socket, session.Token);
        var reader = ReadLoopAsync(socket, session.Token);
        var heartbeat = HeartbeatLoopAsync(session.Token);
        var reauth = ReAuthLoopAsync(session.Token);
        var announce = AnnounceLoopAsync(session.Token);
        var revoked = RevocationLoopAsync(session.Token);

        Task first;
        try
        {
            // Whichever loop finishes first ends the session: a close or read error, a failed
            // write, an oversized frame, a token needing reinstall, or revocation after its grace
            // period.
            first = await Task.WhenAny(writer, reader, heartbeat, reauth, announce, revoked).ConfigureAwait(false);
        }
        finally
        {
            _configuration.Changed -= OnConfigurationChanged;
            _channel.Detach(this);
            // The session is cancelled before the queue is completed, so the writer stops instead
            // of draining messages onto a socket that is going away.
            await session.CancelAsync().ConfigureAwait(false);
            // Completing the writer makes later SendAsync and FlushAsync calls fail with
            // ChannelClosedException instead of waiting on a queue nobody reads.
            _toSend.Writer.TryComplete();
            // Every loop is awaited to its end, because the writer may still set _progressCutOff
            // and the reader may still be in the middle of handling a command.
            await Task.WhenAll(Quiet(writer), Quiet(reader), Quiet(heartbeat), Quiet(reauth), Quiet(announce), Quiet(revoked)).ConfigureAwait(false);

            // After the writer has stopped, so nothing else can add what is returned here.
            ReturnUnwrittenProgress();
        }

        _logger.LogInformation("Disconnected from {Endpoint}: {Reason}.", _endpoint, DisconnectReason(socket, first));
    }

    public Task SendAsync<TPayload>(TPayload payload, CancellationToken cancellationToken) where TPayload : IMessage =>
        _toSend.Writer.WriteAsync(
            new Outgoing(RawEnvelope.From(Envelope.Create(payload, Interlocked.Increment(ref _outboundSeq), null, _time.GetUtcNow())), Written: null),
            cancellationToken).AsTask();

    /// <summary>Queues an update progress report, which is handed back if the connection ends before it is written.</summary>
    public Task SendProgressAsync(UpdateProgress progress, CancellationToken cancellationToken) =>
        _toSend.Writer.WriteAsync(
            new Outgoing(RawEnvelope.From(Envelope.Create(progress, Interlocked.Increment(ref _outboundSeq), null, _time.GetUtcNow())), Written: null, Progress: progress),
            cancellationToken).AsTask();

    /// <summary>Completes once everything queued before it has been written to the socket.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        var written = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await _toSend.Writer.WriteAsync(new Outgoing(Envelope: null, written), cancellationToken).ConfigureAwait(false);
        await written.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static string DisconnectReason(WebSocket socket, Task? first)
    {
        // A close frame from the peer is preferred as the reason, for example "closed with 1000
        // NormalClosure", over any exception from the first loop.
        if (socket.CloseStatus is { } status)
        {
            var description = string.IsNullOrWhiteSpace(socket.CloseStatusDescription)
                ? string.Empty
                : " \"" + socket.CloseStatusDescription + "\"";
            return $"closed with {(int)status} {status}{description}";
        }

        // GetBaseException unwraps the AggregateException of a faulted task, so the message names
        // the underlying error.
        var exception = first?.Exception?.GetBaseException();
        if (exception is not null)
        {
            return exception.GetType().Name + ": " + exception.Message;
        }

        return "the connection ended without a close message";
    }

    /// <summary>The Hello this connection opens with.</summary>
    internal Hello BuildHello()
    {
        return new Hello(
            AgentId: _identity.AgentId,
            AgentVersion: AgentBuild.Version,
            Os: OperatingSystem.IsWindows() ? AgentOs.Windows : AgentOs.Linux,
            Rid: System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier,
            Hostname: Environment.MachineName,
            LastSeqReceived: _lastSeqReceived,
            // Deferred until runs and backups exist for the Bridge to report on.
            Capabilities: [],
            LastUpdateFailure: _updates.LastFailure(),
            _updates.AllowsUnsignedUpdates,
            Features: ["reverse_tunnel"],
            UpdatesNeedApproval: _configuration.Current is { AutoUpdate: false } ? true : null);
    }

    private void OnConfigurationChanged(BridgeConfiguration configuration) => _announce.Writer.TryWrite(true);

    /// <summary>Reads server messages until the socket closes, ignoring malformed frames and carrying on.</summary>
    private async Task ReadLoopAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[_options.MaxMessageBytes];
        while (!cancellationToken.IsCancellationRequested)
        {
            var written = 0;
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(written), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                written += result.Count;
                if (result.EndOfMessage)
                {
                    break;
                }

                // A message that fills the buffer without EndOfMessage ends the read loop, which
                // ends the session; no partial frame is ever deserialized.
                if (written >= buffer.Length)
                {
                    _logger.LogError("A server message exceeded {Bytes} bytes; closing the socket.", buffer.Length);
                    return;
                }
            }

            RawEnvelope envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<RawEnvelope>(buffer.AsSpan(0, written), NowContractsJson.Options)!;
            }
            catch (JsonException exception)
            {
                _logger.LogError(exception, "Discarding a malformed frame from the server.");
                continue;
            }

            // Only increases, so an older or repeated seq does not lower the value the next Hello
            // reports as LastSeqReceived.
            if (envelope.Seq > _lastSeqReceived)
            {
                _lastSeqReceived = envelope.Seq;
            }

            try
            {
                await HandleAsync(envelope, cancellationToken).ConfigureAwait(false);
            }
            catch (MalformedPayloadException exception)
            {
                // Not worth killing the connection over: every message this build
                // does understand, queued behind it, is perfectly deliverable. Ack
                // it so it leaves the server's queue — left unacked it is redelivered
                // on every reconnect, where it is skipped at the same cost, forever,
                // and all behind it waiting.
                _logger.LogError(
                    exception.InnerException,
                    "Discarding {Type} {MessageId}: its payload does not match what this Bridge (version {Version}) understands. It was acknowledged so it leaves the queue instead of being delivered again.",
                    envelope.Type,
                    envelope.Id,
                    AgentBuild.Version);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException &&
                                             exception is not ChannelClosedException)
            {
                _logger.LogError(exception, "Handling {Type} {MessageId} failed; it was not acknowledged, so the server will deliver it again.", envelope.Type, envelope.Id);
            }
        }
    }

    /// <remarks>
    /// One case per payload, ending in <c>default</c> rather than in an exhaustive switch: an
    /// envelope the server understood and this build does not is a normal consequence of skew,
    /// and must leave the server's queue too rather than be redelivered at every reconnect.
    /// </remarks>
    private async Task HandleAsync(RawEnvelope envelope, CancellationToken cancellationToken)
    {
        switch (envelope.Type)
        {
            case "Welcome":
                // The payload is bound before the ack, so a malformed Welcome goes through the
                // MalformedPayloadException path and the connection is never marked welcomed.
                var welcome = PayloadOf<Welcome>(envelope);
                // A zero or negative HeartbeatSeconds keeps the configured interval, for example
                // HeartbeatInterval stays in use when the server sends 0.
                if (welcome.HeartbeatSeconds > 0)
                {
                    _heartbeat = TimeSpan.FromSeconds(welcome.HeartbeatSeconds);
                }

                _logger.LogInformation("Welcome received; heartbeat every {Seconds}s.", welcome.HeartbeatSeconds);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                // Set only after the ack is queued; the announce loop skips every signal until
                // this is true, so services are reported only to a welcomed connection.
                _welcomed = true;
                _status.SetConnection(BridgeConnectionState.Connected, bridgeId: _identity.AgentId);
                _updates.FailureReported();

                // After the state settles, so an answer already produced reaches the new server.
                await _channel.ReleaseHeldAsync(this, cancellationToken).ConfigureAwait(false);
                await _updates.OfferAsync(welcome.Update, cancellationToken).ConfigureAwait(false);
                // Forces one announce per welcome, since signals that arrived before the welcome
                // were dropped by the announce loop.
                _announce.Writer.TryWrite(true);
                break;

            case "OpenTunnel":
                var open = PayloadOf<OpenTunnel>(envelope);
                // The ack is queued before the tunnel work runs, so a tunnel that fails afterwards
                // is not redelivered.
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                _tunnels.Open(open);
                break;

            case "CloseTunnel":
                var close = PayloadOf<CloseTunnel>(envelope);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                _tunnels.Close(close);
                break;

            case "ProbeTunnelTarget":
                var probe = PayloadOf<ProbeTunnelTarget>(envelope);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                _tunnels.Probe(probe);
                break;

            case "BridgeServicesAssigned":
                var assigned = PayloadOf<BridgeServicesAssigned>(envelope);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);

                _status.SetAssignments(assigned.Services, assigned.Entity);

                foreach (var service in assigned.Services)
                {
                    _logger.LogInformation(
                        "Service {ServiceKey}: tunnel {TunnelTargetId}, {Approval}, server {ServerState}{Address}.",
                        service.ServiceKey,
                        service.TunnelTargetId,
                        service.Approval,
                        service.ServerEnabled ? "enabled" : "disabled",
                        service.PublicAddress is null ? string.Empty : ", public address " + service.PublicAddress);
                }

                break;

            case "UpdateAssigned":
                var update = PayloadOf<UpdateAssigned>(envelope);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                await _updates.OfferAsync(update.Update, cancellationToken).ConfigureAwait(false);
                break;

            case "RevokeCredential":
                // Nothing to revoke: this bridge presents no per-task credential.
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                break;

            case "AgentRevoked":
                var revoked = PayloadOf<AgentRevoked>(envelope);
                // A revocation for some other agent id is logged and left unacknowledged, so this
                // bridge never revokes itself for another agent's message.
                if (revoked.AgentId != _identity.AgentId)
                {
                    _logger.LogError(
                        "Ignoring AgentRevoked {MessageId} for {Revoked}: this is bridge {BridgeId}.",
                        envelope.Id,
                        revoked.AgentId,
                        _identity.AgentId);
                    break;
                }

                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                _revocation.Revoke($"bridge {revoked.AgentId} was removed at {revoked.RevokedAt:O}.", true);
                // TrySetResult lets a second AgentRevoked on the same connection pass without
                // throwing.
                _revoked.TrySetResult();
                break;

            case "Ack":
                break;

            default:
                _logger.LogError(
                    "Discarding {Type} {MessageId}: this Bridge (version {Version}) does not handle that command type. It was acknowledged so it leaves the queue instead of being delivered again.",
                    envelope.Type,
                    envelope.Id,
                    AgentBuild.Version);
                await AckAsync(envelope.Id, cancellationToken).ConfigureAwait(false);
                break;
        }
    }

    private async Task AnnounceLoopAsync(CancellationToken cancellationToken)
    {
        await foreach (var _ in _announce.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Signals that arrive before the welcome, or while no configuration is loaded, are
            // consumed and dropped rather than kept.
            if (!_welcomed || _configuration.Current is not { } configuration)
            {
                continue;
            }

            var services = configuration.ToReported();
            await SendAsync(new BridgeServicesReported(services), cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Announced {Count} service(s) to the server ({Enabled} enabled).", services.Count, services.Count(s => s.Enabled));
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The interval is read again on every pass, so a value set by the Welcome applies from
            // the next heartbeat onward.
            await Task.Delay(_heartbeat, _time, cancellationToken).ConfigureAwait(false);
            await SendAsync(new Heartbeat(RunningSteps: [], CpuPct: 0, QueueDepth: 0), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <remarks>
    /// Presents a renewed token on the same socket when the provider hands out a new one,
    /// instead of reconnecting.
    /// </remarks>
    private async Task ReAuthLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(_options.ReAuthCheckInterval, _time, cancellationToken).ConfigureAwait(false);

            AccessToken token;
            try
            {
                token = await _tokens.GetAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ReinstallRequiredException)
            {
                // A token that needs reinstalling ends this loop normally, which ends the whole
                // session through WhenAny.
                break;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "Could not renew the token; keeping the current one for now.");
                continue;
            }

            // A token equal to the one already presented is never sent again, so an unchanged
            // provider adds no traffic.
            if (string.Equals(token.Jwt, _presentedJwt, StringComparison.Ordinal))
            {
                continue;
            }

            await SendAsync<ReAuth>(new ReAuth(token.Jwt), cancellationToken).ConfigureAwait(false);
            // Recorded only after the ReAuth is queued; if queuing throws, the next check sees the
            // token as new and tries again.
            _presentedJwt = token.Jwt;
            _logger.LogInformation("Presented a renewed token to the server without dropping the socket.");
        }
    }

    /// <remarks>
    /// Ends the connection once this bridge has been revoked, after the configured grace period
    /// so the acknowledgement of <c>AgentRevoked</c> can still reach the server.
    /// </remarks>
    private async Task RevocationLoopAsync(CancellationToken cancellationToken)
    {
        await _revoked.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The delay gives the writer time to send the AgentRevoked ack before WhenAny cancels the
        // session and the socket is disposed.
        await Task.Delay(_options.RevokedCloseGrace, _time, cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteLoopAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        await foreach (var outgoing in _toSend.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // A flush marker is written nowhere; because the queue is read in order, completing it
            // here means everything queued before it has already been sent.
            if (outgoing.Envelope is null)
            {
                outgoing.Written?.TrySetResult();
                continue;
            }

            var bytes = JsonSerializer.SerializeToUtf8Bytes(outgoing.Envelope, NowContractsJson.Options);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
            }
            catch when (outgoing.Progress is { } progress)
            {
                // Recorded here, then rethrown: once this send has failed nothing else holds
                // the report.
                _progressCutOff = progress;
                throw;
            }
        }
    }

    private void ReturnUnwrittenProgress()
    {
        // The report whose send failed goes first, ahead of the unread ones, so reports are handed
        // back in the order they were queued.
        var leftBehind = new List<UpdateProgress>();

        if (_progressCutOff is { } cutOff)
        {
            leftBehind.Add(cutOff);
        }

        // TryRead still returns items after the writer is completed, so this drains whatever the
        // writer never reached.
        while (_toSend.Reader.TryRead(out var outgoing))
        {
            if (outgoing.Progress is { } progress)
            {
                leftBehind.Add(progress);
            }

            // An abandoned waiter must wake, or FlushAsync holds the disconnect.
            outgoing.Written?.TrySetCanceled();
        }

        _channel.Return(leftBehind);
    }

    private Task AckAsync(Guid messageId, CancellationToken cancellationToken) =>
        SendAsync(new Ack(messageId), cancellationToken);

    /// <summary>
    /// The payload of <paramref name="envelope"/>, with a failure to bind it reported as a
    /// <see cref="MalformedPayloadException"/>.
    /// </summary>
    private static TPayload PayloadOf<TPayload>(RawEnvelope envelope) where TPayload : IMessage
    {
        try
        {
            // A payload that fails to bind is rethrown as MalformedPayloadException, so the read
            // loop acknowledges and drops it instead of leaving it to be redelivered.
            return envelope.Bind<TPayload>().Payload;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or NotSupportedException)
        {
            throw new MalformedPayloadException(exception);
        }
    }

    private static async Task Quiet(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Each loop ends by throwing once the session is cancelled.
        }
    }

    /// <summary>An outgoing message; a <see langword="null"/> envelope is a flush marker that is written nowhere.</summary>
    private sealed record Outgoing(RawEnvelope? Envelope, TaskCompletionSource? Written, UpdateProgress? Progress = null);
}

/*
 * Unit tests for tunnel parts. They cover how TunnelTargetDialer sorts connect failures and what
 * it records in TunnelTargetHealth, how TunnelRegistry counts, caps and closes reservations, and
 * how ControlChannel holds messages until it is released to a sender.
 */
using System.Net;
using System.Net.Sockets;
using VelleTia.Bridge.Connection;
using VelleTia.Bridge.Tunnels;
using VelleTia.Contracts.Enums;
using VelleTia.Contracts.Messages.AgentToServer;
using VelleTia.Contracts.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace VelleTia.Bridge.Tests;

/// <summary>
/// Classes in one xUnit collection never run in parallel with each other. This matters here because
/// the timing-based dialer cases use real loopback sockets.
/// </summary>
[Collection(BridgeFolder.Alone)]
public sealed class TunnelRulesTests
{
    /// <summary>
    /// The kinds of destination the dialer test builds on one loopback port.
    /// </summary>
    public enum Target { Listening, Closed, UnknownHost, NotAnswering }

    /// <summary>
    /// A refused connection and an unresolvable host both count as Blocked. Only a handshake that
    /// gets no answer is a Timeout.
    /// </summary>
    [Theory]
    [InlineData(Target.Listening, null)]
    [InlineData(Target.Closed, TunnelConnectFailure.Blocked)]
    [InlineData(Target.UnknownHost, TunnelConnectFailure.Blocked)]
    [InlineData(Target.NotAnswering, TunnelConnectFailure.Timeout)]
    public async Task Dialer_tells_failures_apart_and_records_the_reading(Target target, TunnelConnectFailure? expected)
    {
        // For Closed the socket is bound but never listens, so connects to its port are refused.
        using var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        // Names in the .invalid domain are reserved and do not resolve.
        var host = target == Target.UnknownHost ? "no-such-host.invalid" : "127.0.0.1";
        var fillers = new List<Socket>();
        if (target != Target.Closed)
            listener.Listen(0);
        if (target == Target.NotAnswering)
        {
            // A backlog that is full and never accepted drops further handshakes unanswered.
            for (var i = 0; i < 3; i++)
            {
                var filler = new Socket(SocketType.Stream, ProtocolType.Tcp);
                fillers.Add(filler);
                _ = filler.ConnectAsync(IPAddress.Loopback, port);
            }
            await Task.Delay(200);
        }

        var health = new TunnelTargetHealth(TimeProvider.System);
        // The 500 ms connect timeout bounds how long the NotAnswering case waits.
        var dialer = new TunnelTargetDialer(new TunnelTargetPolicy(), new TunnelOptions { ConnectTimeout = TimeSpan.FromMilliseconds(500) }, TimeProvider.System, health);
        try
        {
            using var socket = await dialer.ConnectAsync(host, port, CancellationToken.None);
            Assert.Null(expected);
            // A successful dial records the destination as reachable.
            Assert.True(health.Of(host, port)!.Reachable);
        }
        catch (TunnelConnectException ex)
        {
            Assert.Equal(expected, ex.Failure);
            // A failed dial records the destination as unreachable, with the exception's message
            // as the detail.
            Assert.Equal(new { Reachable = false, Detail = (string?)ex.Message }, new { health.Of(host, port)!.Reachable, health.Of(host, port)!.Detail });
        }
        finally
        {
            // Fillers are disposed in every case, including a failed assertion.
            fillers.ForEach(filler => filler.Dispose());
        }
    }

    [Fact]
    public void Registry_caps_refuses_repeats_counts_per_service_and_closes_a_service()
    {
        // A cap of two open tunnels across all services.
        var registry = new TunnelRegistry(new TunnelOptions { MaxConcurrent = 2 });
        var service = Guid.NewGuid();
        var first = Guid.NewGuid();

        // The trace runs as follows. The first tunnel is reserved, with one open. The same tunnel
        // id again is Duplicate. A tunnel for another service makes two. A fourth reservation hits
        // the cap and is Full, so the first service still counts once.
        Assert.Equal(TunnelReservation.Reserved, registry.TryReserve(first, service, out var lease));
        Assert.Equal(TunnelReservation.Duplicate, registry.TryReserve(first, service, out _));
        Assert.Equal(TunnelReservation.Reserved, registry.TryReserve(Guid.NewGuid(), Guid.NewGuid(), out _));
        Assert.Equal(TunnelReservation.Full, registry.TryReserve(Guid.NewGuid(), service, out _));
        Assert.Equal(1, registry.OpenByService()[service]);

        // CloseService returns how many tunnels it closed, here 1. It cancels the lease's Closed
        // token and stores the reason on the lease.
        Assert.Equal(1, registry.CloseService(service, "removed from bridge.json"));
        Assert.True(lease!.Closed.IsCancellationRequested);
        Assert.Equal("removed from bridge.json", lease.CloseReason);

        // Disposing the lease releases its slot: the service leaves the counts and a new
        // reservation fits under the cap again.
        lease.Dispose();
        Assert.False(registry.OpenByService().ContainsKey(service));
        Assert.Equal(TunnelReservation.Reserved, registry.TryReserve(Guid.NewGuid(), service, out _));
    }

    [Fact]
    public async Task Channel_holds_until_welcomed_and_sends_returned_progress_first()
    {
        // No sender is attached yet, so whatever is published is held.
        var channel = new ControlChannel(NullLogger<ControlChannel>.Instance);
        var connection = new RecordingSender();
        var probed = new TunnelTargetProbed(Guid.NewGuid(), Reachable: true, ElapsedMs: 1);

        await channel.PublishAsync(probed, CancellationToken.None);
        // Return puts back progress that was not sent, and it must go out before anything held
        // after it.
        channel.Return([new UpdateProgress("2.0.0", AgentUpdateStage.Downloading, null)]);
        channel.Attach(connection);
        // Even after Attach, nothing is sent until ReleaseHeldAsync, and progress sent in between
        // is held too.
        await channel.SendProgressAsync(new UpdateProgress("2.0.0", AgentUpdateStage.Verified, null), CancellationToken.None);
        Assert.Empty(connection.Sent);

        // The release sends in this order: returned progress first, then held messages, then
        // progress queued before the release. Progress after the release goes straight out.
        await channel.ReleaseHeldAsync(connection, CancellationToken.None);
        await channel.SendProgressAsync(new UpdateProgress("2.0.0", AgentUpdateStage.Restarting, null), CancellationToken.None);

        Assert.Equal(
            ["Downloading", probed.ToString(), "Verified", "Restarting"],
            connection.Sent.Select(sent => sent is UpdateProgress progress ? progress.Stage.ToString() : sent.ToString()));
    }

    /// <summary>
    /// Records every payload in the order it is sent, without sending anything.
    /// </summary>
    private sealed class RecordingSender : IControlSender
    {
        public List<object> Sent { get; } = [];

        public Task SendAsync<TPayload>(TPayload payload, CancellationToken cancellationToken) where TPayload : IMessage
        {
            Sent.Add(payload);
            return Task.CompletedTask;
        }

        public Task SendProgressAsync(UpdateProgress progress, CancellationToken cancellationToken)
        {
            Sent.Add(progress);
            return Task.CompletedTask;
        }

        public Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

using System.Threading.Channels;
using VelleTia.Bridge.Tunnels;
using VelleTia.Contracts.Messages.AgentToServer;

namespace VelleTia.Bridge.Connection;

/// <summary>
/// The one way to the server for what is not part of a connection itself (update progress, probe
/// answers): it sends through the connection attached now, and holds what is produced while none is
/// welcomed, to release it, in order, to the next one.
/// </summary>
public sealed class ControlChannel(ILogger<ControlChannel> logger) : ITunnelProbePublisher
{
    private readonly Lock gate = new();
    private readonly List<Held> held = [];
    private IControlSender? attached;
    /// <summary>Whether the attached connection was welcomed and has taken what was held.</summary>
    private bool live;

    /// <summary>A connection starts: it is sent to once <see cref="ReleaseHeldAsync"/> has run for it.</summary>
    public void Attach(IControlSender connection)
    {
        lock (gate)
        {
            attached = connection;
            live = false;
        }
    }

    /// <summary>A connection ends: from now on everything is held.</summary>
    public void Detach(IControlSender connection)
    {
        lock (gate)
        {
            if (!ReferenceEquals(attached, connection))
                return;
            attached = null;
            live = false;
        }
    }

    /// <summary>The connection was welcomed: sends it what was held, then everything new.</summary>
    public async Task ReleaseHeldAsync(IControlSender connection, CancellationToken cancellationToken)
    {
        while (true)
        {
            List<Held> release;
            lock (gate)
            {
                if (!ReferenceEquals(attached, connection))
                    return;
                if (held.Count == 0)
                {
                    live = true;
                    return;
                }

                release = [.. held];
                held.Clear();
            }

            logger.LogInformation("Sending {Count} message(s) held while there was no connection.", release.Count);
            for (var i = 0; i < release.Count; i++)
            {
                try
                {
                    await release[i].SendAsync(connection, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is ChannelClosedException or OperationCanceledException)
                {
                    // The connection went away meanwhile: the rest waits for the next one.
                    Hold(release.Skip(i), first: true);
                    throw;
                }
            }
        }
    }

    /// <summary>Update progress the connection could not write before it ended; it goes first next time.</summary>
    public void Return(IReadOnlyList<UpdateProgress> unwritten) =>
        Hold(unwritten.Select(progress => new Held(progress, null)), first: true);

    /// <summary>Sends a progress report for the Bridge's own update, or holds it until a connection is welcomed.</summary>
    public Task SendProgressAsync(UpdateProgress progress, CancellationToken cancellationToken) =>
        SendOrHoldAsync(new Held(progress, null), cancellationToken);

    /// <summary>Sends a probe's answer, or holds it until a connection is welcomed.</summary>
    public Task PublishAsync(TunnelTargetProbed probed, CancellationToken cancellationToken) =>
        SendOrHoldAsync(new Held(null, probed), cancellationToken);

    /// <summary>Waits up to <paramref name="timeout"/> until what was sent has been written to the socket.</summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        IControlSender? connection;
        lock (gate)
            connection = live ? attached : null;
        if (connection is null)
            return;

        using var limit = new CancellationTokenSource(timeout);
        try
        {
            await connection.FlushAsync(limit.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ChannelClosedException or OperationCanceledException)
        {
            logger.LogWarning("Not everything queued for the server was written within {Timeout}.", timeout);
        }
    }

    private async Task SendOrHoldAsync(Held message, CancellationToken cancellationToken)
    {
        IControlSender? connection;
        lock (gate)
        {
            connection = live ? attached : null;
            if (connection is null)
            {
                held.Add(message);
                return;
            }
        }

        try
        {
            await message.SendAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // The connection ended between the look and the send.
            Hold([message], first: false);
        }
    }

    private void Hold(IEnumerable<Held> messages, bool first)
    {
        lock (gate)
            held.InsertRange(first ? 0 : held.Count, messages);
    }

    /// <summary>One message waiting for a connection: a progress report or a probe answer.</summary>
    private sealed record Held(UpdateProgress? Progress, TunnelTargetProbed? Probed)
    {
        public Task SendAsync(IControlSender connection, CancellationToken cancellationToken) =>
            Progress is not null
                ? connection.SendProgressAsync(Progress, cancellationToken)
                : connection.SendAsync(Probed!, cancellationToken);
    }
}

using System.Buffers;
using System.Net.WebSockets;

namespace VelleTia.Bridge.Tunnels;

/// <summary>
/// Copies bytes both ways between a tunnel's data socket and the destination it was opened to —
/// nothing else. It neither authenticates, decrypts nor interprets what flows through.
/// </summary>
/// <remarks>
/// The two directions run as two tasks, each a loop of reads and writes.
/// </remarks>
public sealed class TunnelPump(TunnelOptions options, TimeProvider time)
{
    /// <summary>Copies until either side ends, then closes the data socket with a verdict.</summary>
    /// <remarks>
    /// The data socket is closed before this returns.
    /// </remarks>
    public async Task<TunnelTraffic> RunAsync(WebSocket socket, Stream target, CancellationToken closed)
    {
        var counters = new Counters();

        // Lets the outbound loop's reads from the destination, and a send the data socket does not
        // take, be stopped once the connection has ended.
        using var stopReading = new CancellationTokenSource();

        // Inbound uses no cancellation token; it ends only when the peer closes or the socket is
        // aborted during close.
        var inbound = InboundAsync(socket, target, counters);
        var outbound = OutboundAsync(target, socket, counters, stopReading.Token);

        // A Delay of -1 never finishes on its own, so it completes only when the closed token
        // fires and marks the end as Stopped.
        var ended = await Task.WhenAny(inbound, outbound, Task.Delay(-1, closed)).ConfigureAwait(false);

        // The first task to finish decides the verdict; a task that threw counts as Broken, not as
        // a clean close.
        var end = ReferenceEquals(ended, outbound)
            ? (outbound.IsCompletedSuccessfully ? TunnelPumpEnd.TargetClosed : TunnelPumpEnd.Broken)
            : ReferenceEquals(ended, inbound)
                ? (inbound.IsCompletedSuccessfully ? TunnelPumpEnd.ClientClosed : TunnelPumpEnd.Broken)
                : TunnelPumpEnd.Stopped;

        // Stop the outbound loop, reading or sending, and wait for it before closing the data socket;
        // a send cut short this way aborts the socket.
        await stopReading.CancelAsync().ConfigureAwait(false);
        // Outbound must stop before the close so no SendAsync races CloseOutputAsync on the same
        // socket.
        await Quiet(outbound).ConfigureAwait(false);
        await CloseAsync(socket, end, inbound).ConfigureAwait(false);

        // Interlocked.Read gives a complete 64-bit read of counters the loops wrote from other
        // threads.
        return new TunnelTraffic(Interlocked.Read(ref counters.In), Interlocked.Read(ref counters.Out), end);
    }

    /// <summary>Data socket → destination, until the socket closes.</summary>
    private async Task InboundAsync(WebSocket socket, Stream target, Counters counters)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(options.BufferSize);
        try
        {
            while (true)
            {
                // The message boundary is ignored; each received chunk is written straight to the
                // destination as raw bytes.
                var result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;

                await target.WriteAsync(buffer.AsMemory(0, result.Count), CancellationToken.None).ConfigureAwait(false);
                Interlocked.Add(ref counters.In, result.Count);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Destination → data socket, until the destination closes or stopReading fires.</summary>
    private async Task OutboundAsync(Stream target, WebSocket socket, Counters counters, CancellationToken stopReading)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(options.BufferSize);
        try
        {
            while (true)
            {
                var read = await target.ReadAsync(buffer.AsMemory(), stopReading).ConfigureAwait(false);
                // A read of zero means the destination closed its side.
                if (read == 0)
                    return;

                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, endOfMessage: true, stopReading).ConfigureAwait(false);
                Interlocked.Add(ref counters.Out, read);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Ends the connection with a statement of why, then refuses to hold a worker while it waits for
    /// the far side to agree.
    /// </summary>
    private async Task CloseAsync(WebSocket socket, TunnelPumpEnd end, Task inbound)
    {
        // Once our own close has been sent, or the socket has closed or aborted, sending another
        // close would throw, so it is skipped.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            // Broken and ClientClosed send an empty description.
            var statement = end switch
            {
                TunnelPumpEnd.TargetClosed => "The destination closed the connection.",
                TunnelPumpEnd.Stopped => "The Bridge closed the tunnel connection.",
                _ => string.Empty,
            };

            try
            {
                // Only the output half is closed here; the inbound loop still owns the socket's receive.
                using var grace = new CancellationTokenSource(options.CloseGrace, time);
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, statement, grace.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Raced the peer, or the peer vanished: nobody is left to read it.
            }
        }

        // The far side usually echoes a close straight back and `inbound` is already done. When it does
        // not within the grace period, the socket is aborted.
        var drained = await Task.WhenAny(inbound, Task.Delay(options.CloseGrace, time)).ConfigureAwait(false);
        // If the peer does not answer within CloseGrace, aborting the socket makes the pending
        // receive fail so inbound finishes.
        if (!ReferenceEquals(drained, inbound))
            socket.Abort();

        await Quiet(inbound).ConfigureAwait(false);
    }

    private static async Task Quiet(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Either side failing is an ending, not a report.
        }
    }

    /// <summary>
    /// Fields rather than properties, because Interlocked needs a ref to the field.
    /// </summary>
    private sealed class Counters
    {
        public long In;
        public long Out;
    }
}

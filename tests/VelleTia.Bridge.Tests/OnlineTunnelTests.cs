/*
 * End-to-end tunnels through the server's public ports to local services. An enabled echo service
 * answers a client, and a disabled one is refused with a recorded reason. Switching a service off
 * must end its open session even while the bridge is stuck sending to a client that reads nothing.
 */
using System.Net;
using System.Net.Sockets;

namespace VelleTia.Bridge.Tests;

public sealed class OnlineTunnelTests
{
    [Fact]
    public async Task A_client_reaches_the_service_through_the_bridge_and_a_disabled_service_is_refused()
    {
        await using var bridge = new OnlineBridge();
        await bridge.StartServerAsync("--codes B1");
        await bridge.EnrollAsync("B1");
        // One echo listener serves both services, so a refusal on 'off' can only come from its
        // disabled flag.
        var echo = bridge.StartEcho().ToString();
        await bridge.RunAsync("services", "add", "--name", "echo", "--host", "127.0.0.1", "--port", echo);
        await bridge.RunAsync("services", "add", "--name", "off", "--host", "127.0.0.1", "--port", echo, "--disabled");
        bridge.StartProcess(stopOnStdin: false);
        // Public ports follow the order of the services, so ports[0] is echo and ports[1] is off.
        var ports = (await bridge.StatusAsync(s => s.Services.All(x => x.PublicPort is not null))).Services.Select(s => s.PublicPort!.Value).ToArray();

        // The session counts while the client stays open. Disposing the client at the end of the
        // using block starts the close.
        using (var client = await EchoedAsync(ports[0]))
            Assert.Equal(1, (await bridge.StatusAsync(s => s.OpenSessions == 1)).Services[0].OpenSessions);
        // The client left: the stand-in sends CloseTunnel and the bridge ends its side.
        await bridge.StatusAsync(s => s.OpenSessions == 0);

        // The connection to the public port succeeds, but the tunnel behind it must end without
        // echoing anything.
        await RefusedAsync(ports[1]);
        Assert.Contains("'off' is switched off", (await bridge.StatusAsync(s => s.LastTunnelRefusal is not null)).LastTunnelRefusal!.Message);
        // Close codes of the tunnels' data sockets: ended by CloseTunnel, refused as disabled.
        static int?[] Ends(System.Text.Json.Nodes.JsonNode d) => [.. d["tunnels"]!.AsArray().Select(t => (int?)t!["close_status"]).Where(s => s is not null).Distinct().Order()];
        await bridge.DeviceAsync(d => Ends(d) is [1000, 4001]);

        // A destination that keeps sending to a client that reads nothing: switching its service
        // off still ends the session, though the send to that client never completes.
        var flood = new TcpListener(IPAddress.Loopback, 0);
        flood.Start();
        _ = Task.Run(async () => { using var source = await flood.AcceptTcpClientAsync(); while (true) await source.GetStream().WriteAsync(new byte[65536]); });
        await bridge.RunAsync("services", "add", "--name", "flood", "--host", "127.0.0.1", "--port", ((IPEndPoint)flood.LocalEndpoint).Port.ToString());
        // A small receive buffer and no reads, so the data piles up and the bridge's send toward
        // this client stalls.
        using var stalled = new TcpClient { ReceiveBufferSize = 4096 };
        // Waits until the third service, flood, has a public port.
        await stalled.ConnectAsync(IPAddress.Loopback, (await bridge.StatusAsync(s => s.Services is [_, _, { PublicPort: not null }])).Services[2].PublicPort!.Value);
        await bridge.StatusAsync(s => s.OpenSessions == 1);
        await bridge.RunAsync("services", "edit", "flood", "--disable");
        await bridge.StatusAsync(s => s.OpenSessions == 0);
    }

    /// <summary>
    /// Returns the client still open, so the caller decides when it leaves.
    /// </summary>
    private static async Task<TcpClient> EchoedAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        var back = new byte[4];
        await client.GetStream().ReadExactlyAsync(back);
        Assert.Equal("ping"u8.ToArray(), back);
        return client;
    }

    private static async Task RefusedAsync(int port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        // A read of 0 is an orderly close, and an IOException is a reset; either counts as
        // refused.
        try { Assert.Equal(0, await client.GetStream().ReadAsync(new byte[4])); }
        catch (IOException) { }
    }
}

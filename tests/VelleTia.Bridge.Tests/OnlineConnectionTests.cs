/*
 * Follows one bridge through a first connection, token renewal, loss and return of the server, and
 * a server URL changed under it. At each stage it checks both the bridge's IPC status and what the
 * server recorded for the device.
 */
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

public sealed class OnlineConnectionTests
{
    [Fact]
    public async Task The_service_connects_renews_its_token_on_the_socket_reconnects_and_refuses_another_server()
    {
        await using var bridge = new OnlineBridge();
        // 30-second tokens and 1-second heartbeats make a renewal and several heartbeats happen
        // well inside the 30-second polling window.
        await bridge.StartServerAsync("--codes B1 --token-seconds 30 --heartbeat-seconds 1");
        await bridge.EnrollAsync("B1");
        bridge.StartProcess(stopOnStdin: false);

        var status = await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Connected);
        // The bridge looks at its token every 15 s (a renewed one is presented with ReAuth); the Welcome's heartbeat applies after the first.
        var device = await bridge.DeviceAsync(d => (int?)d["received"]!["re_auth"] >= 1 && (int?)d["received"]!["heartbeat"] >= 2);
        Assert.Equal((string)device["id"]!, status.BridgeId.ToString());
        Assert.Equal(bridge.ServerUrl, status.ServerUrl);
        // A single hello shows that the renewal went over the open socket, without reconnecting.
        Assert.Single(device["hellos"]!.AsArray());

        bridge.StopServer();
        Assert.Contains("Retrying", (await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Disconnected)).Detail);
        // With no arguments the server comes back on the same URL and state, so the bridge can
        // resume as the same device.
        await bridge.StartServerAsync();
        await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Connected);

        // Points bridge.json at a different server, which must be reported as a mismatch naming
        // the server the bridge enrolled with.
        File.WriteAllText(bridge.Config, File.ReadAllText(bridge.Config).Replace(bridge.ServerUrl, "http://127.0.0.1:1"));
        Assert.Contains($"enrolled with {bridge.ServerUrl}", (await bridge.StatusAsync(s => s.Connection == IpcConnectionState.ServerMismatch)).Detail);
    }
}

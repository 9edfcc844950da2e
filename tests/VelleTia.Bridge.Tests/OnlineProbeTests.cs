/*
 * Probes requested through the server's control endpoint make the enrolled bridge dial its local
 * services: a listening echo service must read as reachable, and a port with no listener as
 * refused.
 */
using System.Net;
using System.Net.Sockets;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

public sealed class OnlineProbeTests
{
    [Fact]
    public async Task A_probe_finds_a_listening_service_reachable_and_a_closed_port_unreachable()
    {
        await using var bridge = new OnlineBridge();
        await bridge.StartServerAsync("--codes B1");
        await bridge.EnrollAsync("B1");
        // Takes a free port and closes its listener again, so nothing listens on closedPort.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await bridge.RunAsync("services", "add", "--name", "up", "--host", "127.0.0.1", "--port", bridge.StartEcho().ToString());
        await bridge.RunAsync("services", "add", "--name", "down", "--host", "127.0.0.1", "--port", closedPort.ToString());
        bridge.StartProcess(stopOnStdin: false);

        // Waits until the server has approved both services. The test relies on Status listing
        // them in the order they were added: up first, down second.
        var services = (await bridge.StatusAsync(s => s.Services.All(x => x.Approval == IpcApproval.Approved))).Services;
        var up = await bridge.ControlAsync($"/control/probe?service={services[0].ServiceKey}");
        var down = await bridge.ControlAsync($"/control/probe?service={services[1].ServiceKey}");

        Assert.True((bool)up!["reachable"]!);
        Assert.False((bool)down!["reachable"]!);
        // The refusal is reported in the probe's message, not only as reachable false.
        Assert.Contains("refused the connection", (string)down["message"]!);
    }
}

/*
 * Services known before the connection and services added while it runs both reach the server. The
 * public port and enabled flag that the server assigns show up in the bridge's status.
 */
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

public sealed class OnlineServicesTests
{
    [Fact]
    public async Task Services_are_announced_on_welcome_and_on_each_change_and_their_assignment_shows_in_status()
    {
        await using var bridge = new OnlineBridge();
        await bridge.StartServerAsync("--codes B1");
        await bridge.EnrollAsync("B1");
        // Added through the command line before the service starts, so the server learns of it
        // during the first connection.
        await bridge.RunAsync("services", "add", "--name", "web", "--host", "127.0.0.1", "--port", "8080");
        bridge.StartProcess(stopOnStdin: false);

        var web = Assert.Single((await bridge.StatusAsync(s => s.Services.All(x => x.Approval == IpcApproval.Approved))).Services);
        // The public port in status is the one the server assigned.
        Assert.Equal((int)(await bridge.DeviceAsync())["services"]![0]!["public_port"]!, web.PublicPort);

        // Added while connected and locally disabled, which must cause a second report of the
        // service list to the server.
        await bridge.RunAsync("services", "add", "--name", "db", "--host", "127.0.0.1", "--port", "5432", "--disabled");
        var status = await bridge.StatusAsync(s => s.Services.Count == 2 && s.Services.All(x => x.PublicPort is not null));
        var device = await bridge.DeviceAsync();
        Assert.True((int)device["received"]!["bridge_services_reported"]! >= 2);
        Assert.Equal(device["services"]!.AsArray().Select(s => (int?)s!["public_port"]), status.Services.Select(s => s.PublicPort));
        // Enabled is the local flag and ServerEnabled is the server's: the locally disabled db
        // still reads as enabled on the server.
        Assert.Equal([(true, true), (false, true)], status.Services.Select(s => (s.Enabled, s.ServerEnabled == true)));
    }
}

/*
 * Enrollment through the command line and through the service's IPC, against a server started with
 * bridge codes B1 and B2 and agent code A1. On the command line each refusal exits with 1 and
 * gives its reason on standard error. Over IPC a refusal arrives as a BridgeIpcException carrying
 * an error code.
 */
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

public sealed class OnlineEnrollTests
{
    // Each after B1 was spent: a spent code, an unknown one, an agent's, a malformed one, an unreachable server.
    private static readonly (string Code, string? Server, string Message)[] Refusals =
    [
        ("B1", null, "it expired, was already used, or was mistyped"),
        ("NEVER-ISSUED", null, "it expired, was already used, or was mistyped"),
        ("A1", null, "it was generated for an agent"),
        ("bad code!", null, "characters an enrollment code never has"),
        ("B2", "http://127.0.0.1:1", "Could not enroll with http://127.0.0.1:1"),
    ];

    [Fact]
    public async Task Enroll_on_the_command_line_writes_the_credential_and_each_refusal_says_why()
    {
        await using var bridge = new OnlineBridge();
        await bridge.StartServerAsync("--codes B1,B2 --agent-codes A1");

        // Enrolling with B1 exits with 0, names the device id that the server recorded, and leaves
        // device.credential in the data folder.
        var (exit, output, _) = await bridge.EnrollAsync("B1");
        Assert.Equal(0, exit);
        Assert.Contains($"this Bridge is {(await bridge.DeviceAsync())["id"]}", output);
        Assert.True(File.Exists(Path.Combine(bridge.Data, "device.credential")));

        // B1 has been spent by now, so the refusal list starts with a used code.
        foreach (var (code, server, message) in Refusals)
        {
            (exit, _, var error) = await bridge.EnrollAsync(code, server);
            Assert.Equal(1, exit);
            Assert.Contains(message, error);
        }
    }

    [Fact]
    public async Task Enroll_through_the_service_ipc_connects_and_a_refusal_carries_its_code()
    {
        await using var bridge = new OnlineBridge();
        await bridge.StartServerAsync("--codes B1,B2");
        bridge.StartProcess(stopOnStdin: false);
        // With no credential yet, the running service reports NotConfigured.
        Assert.Equal(IpcConnectionState.NotConfigured, (await bridge.StatusAsync(_ => true)).Connection);

        var enrolled = await bridge.Client.EnrollAsync(new() { ServerUrl = bridge.ServerUrl, Code = "B1" });
        // The id returned by the enroll call must be the one the service connects with.
        Assert.Equal(enrolled.BridgeId, (await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Connected)).BridgeId);

        var spent = await Assert.ThrowsAsync<BridgeIpcException>(() => bridge.Client.EnrollAsync(new() { ServerUrl = bridge.ServerUrl, Code = "B1" }));
        var unreachable = await Assert.ThrowsAsync<BridgeIpcException>(() => bridge.Client.EnrollAsync(new() { ServerUrl = "http://127.0.0.1:1", Code = "B2" }));
        // A spent code maps to EnrollmentRefused, and a loopback port where nothing answers maps
        // to ServerUnreachable.
        Assert.Equal((IpcErrorCodes.EnrollmentRefused, IpcErrorCodes.ServerUnreachable), (spent.Code, unreachable.Code));
    }
}

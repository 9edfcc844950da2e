/*
 * A server-side revocation must end the bridge's identity, and enrolling again must recover it
 * while the service keeps running.
 */
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tests;

public sealed class OnlineRevocationTests
{
    [Fact]
    public async Task A_revoked_bridge_clears_its_credential_and_a_new_enroll_recovers()
    {
        await using var bridge = new OnlineBridge();
        await bridge.StartServerAsync("--codes B1,B2,B3");
        await bridge.EnrollAsync("B1");
        bridge.StartProcess(stopOnStdin: false);
        var first = (await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Connected)).BridgeId;

        // After the server revokes the connected bridge by its id, status shows Revoked and not
        // enrolled, and the credential file is deleted.
        await bridge.ControlAsync($"/control/revoke?bridge={first}");
        Assert.False((await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Revoked)).Enrolled);
        Assert.False(File.Exists(Path.Combine(bridge.Data, "device.credential")));

        // Enrolling with B2 while the service runs gives a new connection under an id different
        // from the revoked one, with no restart.
        Assert.Equal(0, (await bridge.EnrollAsync("B2")).Exit);
        var second = (await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Connected && s.BridgeId != first)).BridgeId;

        // Enrolling again while connected replaces the identity on the running connection too.
        Assert.Equal(0, (await bridge.EnrollAsync("B3")).Exit);
        await bridge.StatusAsync(s => s.Connection == IpcConnectionState.Connected && s.BridgeId != second);
    }
}

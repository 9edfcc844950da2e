/*
 * Tests how bridge status becomes what the tray shows: icon, headline, tooltip, each tunnel's text
 * and balloon notices. A null status means the service did not answer. Present builds the whole
 * view from one status. Of rates a single service. BalloonFor compares the previous view with the
 * next one, so only a change gives a balloon.
 */
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray.Tests;

public class TrayPresenterTests
{
    /// <summary>
    /// Builds one service called db on a fixed host and port; optional flags left null mean nothing
    /// has been reported for them.
    /// </summary>
    private static IpcServiceStatus Service(IpcApproval approval, bool enabled = true, bool? serverEnabled = null,
        bool? reachable = null, string? reason = null) =>
        new() { Name = "db", Host = "127.0.0.1", Port = 5432, Enabled = enabled, Approval = approval,
            ServerEnabled = serverEnabled, TargetReachable = reachable, ApprovalReason = reason };

    [Fact]
    public void No_answer_is_service_not_running_with_nothing_to_change()
    {
        var view = TrayPresenter.Present(null);

        // The tooltip is the headline after the product name and a colon.
        Assert.Equal((TrayIconKind.ServiceDown, "Service not running", "PelvoTor Bridge: Service not running"),
            (view.Icon, view.Headline, view.Tooltip));
        // With no answer there is nothing to change and no update offer.
        Assert.False(view.CanChange);
        Assert.Null(view.UpdateVersion);
    }

    [Theory]
    [InlineData(IpcConnectionState.NotEnrolled, TrayIconKind.Attention, "Not enrolled with PelvoTor")]
    [InlineData(IpcConnectionState.Revoked, TrayIconKind.Error, "Revoked by PelvoTor: enroll again")]
    [InlineData(IpcConnectionState.ServerMismatch, TrayIconKind.Error, "Enrolled with another PelvoTor server")]
    [InlineData(IpcConnectionState.Disconnected, TrayIconKind.Attention, "Disconnected from PelvoTor; retrying")]
    [InlineData(IpcConnectionState.Stopped, TrayIconKind.Error, "Stopped")]
    [InlineData(IpcConnectionState.Starting, TrayIconKind.Attention, "Connecting to PelvoTor")]
    public void Each_connection_state_has_its_icon_and_headline(IpcConnectionState state, TrayIconKind icon, string headline)
    {
        // Only the connection state is set, so the headline depends on the state alone.
        var view = TrayPresenter.Present(new BridgeStatusInfo { Connection = state });

        Assert.Equal((icon, headline), (view.Icon, view.Headline));
    }

    /// <summary>
    /// With a configuration error, a rejected tunnel gives Attention instead of Error, and the
    /// suffix names the file instead of counting tunnels with a problem.
    /// </summary>
    [Theory]
    [InlineData(IpcApproval.Approved, null, TrayIconKind.Connected, "Connected: 1 service, 0 open sessions")]
    [InlineData(IpcApproval.Pending, null, TrayIconKind.Attention, "Connected: 1 service, 0 open sessions; 1 pending approval")]
    [InlineData(IpcApproval.Rejected, null, TrayIconKind.Error, "Connected: 1 service, 0 open sessions; 1 tunnel with a problem")]
    [InlineData(IpcApproval.Rejected, "broken", TrayIconKind.Attention, "Connected: 1 service, 0 open sessions; configuration file not valid")]
    public void Connected_headline_counts_tunnels_unless_the_configuration_is_not_valid(
        IpcApproval approval, string? configurationError, TrayIconKind icon, string headline)
    {
        var view = TrayPresenter.Present(new BridgeStatusInfo
        {
            Connection = IpcConnectionState.Connected,
            Services = [Service(approval)],
            ConfigurationError = configurationError,
        });

        Assert.Equal((icon, headline), (view.Icon, view.Headline));
    }

    [Fact]
    public void Tooltip_fits_what_NotifyIcon_takes_on_net48()
    {
        // Two services and twelve sessions make a headline too long for the tooltip, so it is cut
        // to exactly MaxTooltip characters, ending in three dots.
        var view = TrayPresenter.Present(new BridgeStatusInfo
        {
            Connection = IpcConnectionState.Connected,
            Services = [Service(IpcApproval.Approved), Service(IpcApproval.Pending)],
            OpenSessions = 12,
        });

        // Setting NotifyIcon.Text afterwards is the real check: the assignment throws if the text
        // is too long.
        Assert.Equal(TrayPresenter.MaxTooltip, view.Tooltip.Length);
        Assert.EndsWith("...", view.Tooltip);
        // The tray's own NotifyIcon refuses 64 characters or more on .NET Framework and Mono.
        using var icon = new NotifyIcon { Text = view.Tooltip };
    }

    /// <summary>
    /// The checks run in order: the local switch, then approval, then the server's switch, then
    /// whether the target is reachable. So a locally disabled tunnel reads Disabled even when
    /// approved, and a rejection shows its reason after a colon.
    /// </summary>
    [Theory]
    [InlineData(false, IpcApproval.Approved, null, null, null, "Disabled", TrayIconKind.ServiceDown)]
    [InlineData(true, IpcApproval.NotAnnounced, null, null, null, "Not announced yet", TrayIconKind.ServiceDown)]
    [InlineData(true, IpcApproval.Rejected, null, null, "port not allowed", "Rejected: port not allowed", TrayIconKind.Error)]
    [InlineData(true, IpcApproval.Pending, null, null, null, "Pending approval", TrayIconKind.Attention)]
    [InlineData(true, IpcApproval.Approved, false, null, null, "Disabled by PelvoTor", TrayIconKind.ServiceDown)]
    [InlineData(true, IpcApproval.Approved, true, false, null, "Target unreachable", TrayIconKind.Error)]
    [InlineData(true, IpcApproval.Approved, true, true, null, "Active", TrayIconKind.Connected)]
    public void Tunnel_status_follows_the_local_switch_then_the_server_then_the_target(
        bool enabled, IpcApproval approval, bool? serverEnabled, bool? reachable, string? reason, string text, TrayIconKind kind)
    {
        // The service is built with the row's values and rated without a full status.
        var status = TrayPresenter.Of(Service(approval, enabled, serverEnabled, reachable, reason));

        Assert.Equal((text, kind), (status.Text, status.Kind));
    }

    [Fact]
    public void Balloons_speak_of_transitions_only()
    {
        // A null status on both sides and a null previous view give no balloon; the first view
        // seen stays silent.
        var down = TrayPresenter.Present(null);
        var connected = TrayPresenter.Present(new BridgeStatusInfo { Connection = IpcConnectionState.Connected });
        // Same connected view with an update offer added, so the only change is the offer.
        var offer = connected with { UpdateVersion = "1.5.0" };

        Assert.Null(TrayPresenter.BalloonFor(null, down));
        Assert.Null(TrayPresenter.BalloonFor(down, down));
        // Coming up shows the new headline, going down shows the service-down text, a new offer
        // shows the update text, and an older assigned version shows its own fixed text.
        Assert.Equal(connected.Headline, TrayPresenter.BalloonFor(down, connected));
        Assert.Equal("Service not running", TrayPresenter.BalloonFor(connected, down));
        Assert.Equal("A new version of the PelvoTor Bridge is available.", TrayPresenter.BalloonFor(connected, offer));
        Assert.Equal(TrayPresenter.OlderVersionAssigned, TrayPresenter.BalloonFor(connected, offer with { UpdateIsOlder = true }));
        // An unchanged offer is not announced twice.
        Assert.Null(TrayPresenter.BalloonFor(offer, offer));
    }
}

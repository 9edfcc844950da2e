using System.Linq;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tray.Presentation;

/// <summary>
/// Turns the service's answer into plain data, so the tray window only puts it on
/// screen.
/// </summary>
public static class TrayPresenter
{
    public const string ServiceNotRunning = "Service not running";
    public const string OlderVersionAssigned = "PelvoTor assigned an older version of the PelvoTor Bridge.";
    /// <summary>
    /// Upper length for the tooltip text, which Tooltip cuts down to with a trailing ellipsis: the most
    /// NotifyIcon.Text takes on .NET Framework and Mono (a longer text throws).
    /// </summary>
    public const int MaxTooltip = 63;

    /// <summary>
    /// What the tray should show for this answer. A null status is the service
    /// being unreachable.
    /// </summary>
    public static TrayView Present(BridgeStatusInfo? status)
    {
        // With no answer, changes are not offered and no update is shown.
        if (status is null)
        {
            return new TrayView(TrayIconKind.ServiceDown, ServiceNotRunning,
                Tooltip(ServiceNotRunning), UpdateVersion: null, CanChange: false);
        }

        (TrayIconKind Icon, string Headline) state = status.Connection switch
        {
            IpcConnectionState.Connected => (TrayIconKind.Connected, Connected(status)),
            IpcConnectionState.NotConfigured or IpcConnectionState.NotEnrolled
                => (TrayIconKind.Attention, "Not enrolled with PelvoTor"),
            IpcConnectionState.Revoked => (TrayIconKind.Error, "Revoked by PelvoTor: enroll again"),
            IpcConnectionState.ServerMismatch => (TrayIconKind.Error, "Enrolled with another PelvoTor server"),
            IpcConnectionState.Disconnected => (TrayIconKind.Attention, "Disconnected from PelvoTor; retrying"),
            IpcConnectionState.Stopped => (TrayIconKind.Error, "Stopped"),
            _ => (TrayIconKind.Attention, "Connecting to PelvoTor"),
        };

        var (icon, headline) = state;
        // A configuration error takes precedence, so tunnel counts are left out of the headline
        // then.
        if (status.ConfigurationError is not null)
        {
            icon = Worst(icon, TrayIconKind.Attention);
            headline += "; configuration file not valid";
        }
        else if (status.Connection == IpcConnectionState.Connected)
        {
            // A tunnel that stops working must not let the icon say ready.
            var tunnels = status.Services.Select(Of).ToList();
            // A tunnel counts as failed only where Of gives Error, such as a rejection or an
            // unreachable target.
            var failed = tunnels.Count(t => t.Kind == TrayIconKind.Error);
            var pending = tunnels.Count(t => t.Kind == TrayIconKind.Attention);
            if (failed > 0)
            {
                // Set outright rather than through Worst, since Error already ranks highest.
                icon = TrayIconKind.Error;
                headline += $"; {failed} tunnel{(failed == 1 ? "" : "s")} with a problem";
            }
            else if (pending > 0)
            {
                // Pending tunnels raise the icon to at least Attention but never lower it.
                icon = Worst(icon, TrayIconKind.Attention);
                headline += $"; {pending} pending approval";
            }
        }

        // Only an update awaiting approval reaches the view; otherwise UpdateVersion stays null.
        var awaiting = status.Update is { AwaitsApproval: true } ? status.Update.Version : null;
        return new TrayView(icon, headline, Tooltip(headline), awaiting, status.CallerCanChange,
            status.BridgeVersion,
            UpdateIsOlder: status.Update is { AwaitsApproval: true, IsOlder: true });
    }

    /// <summary>
    /// One tunnel's condition - what the tunnels table and the tip window both
    /// say.
    /// </summary>
    public static TunnelStatus Of(IpcServiceStatus service)
    {
        // A switch on this machine outranks anything the server says about the tunnel.
        if (!service.Enabled)
        {
            return new TunnelStatus("Disabled", TrayIconKind.ServiceDown,
                "Switched off on this machine: no connection reaches it.");
        }

        return service.Approval switch
        {
            IpcApproval.NotAnnounced => new TunnelStatus("Not announced yet", TrayIconKind.ServiceDown,
                "PelvoTor has not answered for this service yet."),
            IpcApproval.Rejected => new TunnelStatus(
                string.IsNullOrEmpty(service.ApprovalReason) ? "Rejected by PelvoTor" : $"Rejected: {service.ApprovalReason}",
                TrayIconKind.Error, service.ApprovalReason),
            IpcApproval.Pending => new TunnelStatus("Pending approval", TrayIconKind.Attention,
                "Waiting for PelvoTor to approve this service."),
            _ when service.ServerEnabled == false => new TunnelStatus("Disabled by PelvoTor", TrayIconKind.ServiceDown,
                "PelvoTor switched this tunnel off."),
            _ when service.TargetReachable == false => new TunnelStatus("Target unreachable", TrayIconKind.Error,
                service.TargetDetail),
            _ => new TunnelStatus("Active", TrayIconKind.Connected, null),
        };
    }

    /// <summary>
    /// Whether the balloon should speak about this answer, and what it should say.
    /// Balloons are for transitions, not for repeating what the icon and the
    /// tooltip already show.
    /// </summary>
    public static string? BalloonFor(TrayView? previous, TrayView current)
    {
        if (previous is null)
        {
            return null; // first answer: nothing to compare with
        }

        // A newly published update is worth a balloon, and an older version
        // says so, never as an update.
        if (current.UpdateVersion is { } awaiting && previous.UpdateVersion != awaiting)
        {
            return current.UpdateIsOlder
                ? OlderVersionAssigned
                : "A new version of the PelvoTor Bridge is available.";
        }

        return previous.Headline == current.Headline || previous.Icon == current.Icon
            ? null
            : current.Headline;
    }

    /// <summary>
    /// On equal rank the first argument wins.
    /// </summary>
    static TrayIconKind Worst(TrayIconKind a, TrayIconKind b) =>
        Rank(a) >= Rank(b) ? a : b;

    /// <summary>
    /// Severity order Error &gt; Attention &gt; ServiceDown &gt; Connected; any other kind ranks
    /// with Connected.
    /// </summary>
    static int Rank(TrayIconKind kind) => kind switch
    {
        TrayIconKind.Error => 3,
        TrayIconKind.Attention => 2,
        TrayIconKind.ServiceDown => 1,
        _ => 0,
    };

    static string Connected(BridgeStatusInfo status)
    {
        var services = status.Services.Count;
        // A missing session count reads as zero, for example "Connected: 1 service, 0 open
        // sessions".
        var sessions = status.OpenSessions ?? 0;
        return $"Connected: {services} service{(services == 1 ? "" : "s")}, " +
               $"{sessions} open session{(sessions == 1 ? "" : "s")}";
    }

    static string Tooltip(string headline)
    {
        var tip = $"PelvoTor Bridge: {headline}";
        // Keeps the tooltip within MaxTooltip: a 200-character tip becomes its first 60
        // characters plus "...", exactly 63 in all.
        return tip.Length > MaxTooltip ? tip[..(MaxTooltip - 3)] + "..." : tip;
    }
}

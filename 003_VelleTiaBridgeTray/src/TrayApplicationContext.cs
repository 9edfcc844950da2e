/*
 * Keeps the tray icon, its menu and the configuration window alive for the single tray process,
 * polling the service's status every three seconds on the UI thread. Each poll goes through
 * TrayPresenter, which turns the status into a view; BalloonFor compares that view with the
 * previous one, and Show applies it to the icon, tooltip and menu. Before showing anything, a poll
 * checks whether a newer binary should replace this tray. If so, the tray gives up the
 * single-instance mutex it received from Program and exits once the replacement has started. The
 * previous view, the open window and the polling flag are shared between the timer, the menu
 * handlers and the window's events.
 */
using System.Threading;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// The tray's whole presence: an icon, a one-line status, and the update command - everything else is one
/// window. The status is polled, and a change worth the operator's attention is announced in a balloon.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly IBridgeIpcClient _client;
    private readonly TrayArguments _arguments;
    /// <summary>
    /// Owned by Program, which disposes it; this class only releases and reacquires it during a
    /// handover.
    /// </summary>
    private readonly Mutex _single;
    private readonly TrayIcons _icons;
    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _statusItem = new() { Enabled = false };
    private readonly ToolStripMenuItem _updateItem = new() { Visible = false };
    private readonly System.Windows.Forms.Timer _timer;
    private readonly TrayCloseListener _closeListener;
    /// <summary>
    /// Null until a real poll has been shown, so the first balloon is judged against no earlier
    /// state.
    /// </summary>
    private TrayView? _view;
    private ConfigurationForm? _window;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread and the awaits resume there, so a plain flag is
    /// enough to stop a tick from starting a second poll while one is still waiting on IPC.
    /// </summary>
    private bool _polling;

    public TrayApplicationContext(IBridgeIpcClient client, TrayArguments arguments, Mutex single)
    {
        _client = client;
        _arguments = arguments;
        _single = single;

        _closeListener = new TrayCloseListener(ExitThread);

        ToolStripMenuItem open = new("Open PelvoTor Bridge") { Font = new Font(SystemFonts.MenuFont, FontStyle.Bold) };
        open.Click += (_, _) => OpenWindow();
        ToolStripMenuItem exit = new("Exit");
        exit.Click += (_, _) => ExitThread();
        _updateItem.Click += async (_, _) => await UpdateNowAsync();

        ContextMenuStrip menu = new();
        menu.Items.AddRange(new ToolStripItem[]
        {
            open,
            new ToolStripSeparator(),
            _statusItem,
            _updateItem,
            new ToolStripSeparator(),
            exit,
        });

        _notifyIcon = new NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _notifyIcon.DoubleClick += (_, _) => OpenWindow();
        _icons = new TrayIcons();
        // A placeholder view shown until the first poll answers; Show does not keep it as the
        // previous view.
        Show(TrayPresenter.Present(null) with { Headline = "Starting", Tooltip = "PelvoTor Bridge" });

        _timer = new System.Windows.Forms.Timer { Interval = (int)PollInterval.TotalMilliseconds };
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        // Polls at once rather than waiting three seconds for the first tick.
        _ = PollAsync();

        if (arguments.Open)
        {
            OpenWindow();
        }
    }

    protected override void ExitThreadCore()
    {
        _timer.Stop();
        // Hides the icon before the message loop ends, so it is not left in the notification area.
        _notifyIcon.Visible = false;
        _window?.Close();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _closeListener.Dispose();
            _notifyIcon.Dispose();
            _icons.Dispose();
        }
        base.Dispose(disposing);
    }

    private async Task PollAsync()
    {
        if (_polling)
        {
            return;
        }
        _polling = true;
        try
        {
            BridgeStatusInfo? status;
            try
            {
                status = await _client.GetStatusAsync();
            }
            catch (Exception error) when (error is BridgeServiceUnavailableException or UntrustedBridgeEndpointException
                or IpcProtocolException or BridgeIpcException)
            {
                status = null;
            }

            var view = TrayPresenter.Present(status);
            // Handover is checked before the balloon, so a tray that is about to exit announces
            // nothing.
            if (HandOver(view))
            {
                return;
            }
            var balloon = TrayPresenter.BalloonFor(_view, view);
            if (balloon is not null)
            {
                _notifyIcon.ShowBalloonTip(
                    5000,
                    "PelvoTor Bridge",
                    balloon,
                    view.Icon == TrayIconKind.Connected ? ToolTipIcon.Info : ToolTipIcon.Warning);
            }
            Show(view);
        }
        finally
        {
            _polling = false;
        }
    }

    private void Show(TrayView view)
    {
        // Matches the placeholder's headline, so any view with the headline "Starting" is never
        // kept as the previous view.
        _view = view.Headline == "Starting" ? null : view;
        _notifyIcon.Icon = _icons.For(view.Icon);
        _notifyIcon.Text = view.Tooltip;
        _statusItem.Text = view.Headline;
        _updateItem.Visible = view.UpdateVersion is not null;
        _updateItem.Text = view.UpdateIsOlder ? "Install the older version PelvoTor assigned" : "Update now";
    }

    private void OpenWindow()
    {
        // Reuses a live window and restores it if minimized, rather than opening a second one.
        if (_window is { IsDisposed: false })
        {
            _window.WindowState = FormWindowState.Normal;
            _window.Activate();
            return;
        }
        if (WindowOpener.Open(_client, _arguments) is not { } window)
        {
            return;
        }
        _window = window;
        // Clears the reference so that the next Open creates a new window.
        _window.FormClosed += (_, _) => _window = null;
        _window.Show();
    }

    private bool HandOver(TrayView view)
    {
        var path = Environment.ProcessPath ?? Application.ExecutablePath;
        var replacement = TrayHandover.Candidate(path, view.BridgeVersion);
        if (replacement is null)
        {
            return false;
        }
        _timer.Stop();
        // Released before starting the replacement so it can take the mutex; if the start fails,
        // WaitOne(0) takes it back without blocking and polling resumes.
        _single.ReleaseMutex();
        // Open is cleared so the new tray does not open the window again.
        if (!TrayHandover.Start(replacement, _arguments with { Open = false }))
        {
            _ = _single.WaitOne(0);
            _timer.Start();
            return false;
        }
        ExitThread();
        return true;
    }

    private async Task UpdateNowAsync()
    {
        // "is false" matches only a known view that cannot change; with no view yet, CanChange
        // reads as null and the update goes through IPC below.
        if (_view?.CanChange is false)
        {
            _ = Elevation.TryStart(_arguments, new ElevatedAction(ElevatedActionKind.UpdateNow));
            return;
        }
        var outcome = await new ConfigurationModel(_client).UpdateNowAsync();
        _notifyIcon.ShowBalloonTip(
            5000,
            "PelvoTor Bridge",
            outcome.Message,
            outcome.Succeeded ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }
}

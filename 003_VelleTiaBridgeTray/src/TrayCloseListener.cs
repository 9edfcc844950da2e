using System.Threading;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// Closes the tray when something outside asks it to, such as an installer about to replace the files: it
/// sets the named event <see cref="EventName"/>. Named events are per session on Windows; under Mono they
/// are process-local, so there only this process can ask.
/// </summary>
internal sealed class TrayCloseListener : IDisposable
{
    public const string EventName = @"Local\SyvoVo.Tray.Close";

    private readonly EventWaitHandle _request = new(false, EventResetMode.AutoReset, EventName);
    private readonly WindowsFormsSynchronizationContext _ui = new();
    private readonly RegisteredWaitHandle _wait;

    /// <summary>Created on the UI thread; <paramref name="close"/> runs there when the request comes.</summary>
    public TrayCloseListener(Action close)
    {
        _wait = ThreadPool.RegisterWaitForSingleObject(
            _request, (_, _) => _ui.Post(_ => close(), null), null, Timeout.Infinite, executeOnlyOnce: true);
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _request.Dispose();
        _ui.Dispose();
    }
}

using System.Threading;
using VelleTia.Bridge.Ipc;
using VelleTia.Bridge.Tray.Presentation;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// One configuration window per endpoint, whichever process opens it: the tray's menu, a second start with
/// <c>--open</c>, or <c>--configure</c>. They share the per-endpoint window mutex that Program also takes;
/// a window already open elsewhere is brought forward instead.
/// </summary>
internal static class WindowOpener
{
    /// <summary>The event an open window waits on to come to the front.</summary>
    public const string ActivateEventName = @"Local\SyvoVo.Window.Activate";

    /// <summary>The new window, or null when one is already open and was asked to come forward.</summary>
    public static ConfigurationForm? Open(IBridgeIpcClient client, TrayArguments arguments)
    {
        var window = new Mutex(true, $@"Local\SyvoVo.Window.{arguments.Endpoint.Address}", out var first);
        if (!first)
        {
            window.Dispose();
            ActivateExisting();
            return null;
        }
        var form = new ConfigurationForm(new ConfigurationModel(client), arguments);
        // Released on the UI thread that took it, when the window closes, so the next open gets a new one.
        form.FormClosed += (_, _) =>
        {
            window.ReleaseMutex();
            window.Dispose();
        };
        return form;
    }

    /// <summary>Asks the open window to come to the front; with none listening there is nothing to do.</summary>
    public static void ActivateExisting()
    {
        if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var request))
        {
            using (request)
            {
                request.Set();
            }
        }
    }
}

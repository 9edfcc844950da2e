using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using VelleTia.Bridge.Ipc;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// What the tray asks its elevated child to do. Edit and Remove name their service by Guid (`Service`);
/// only enrollment carries the server's URL.
/// </summary>
internal sealed record ElevatedAction(
    ElevatedActionKind Kind,
    Guid? Service = null,
    string? ServerUrl = null)
{
    /// <summary>The command-line names of each action.</summary>
    private static readonly Dictionary<ElevatedActionKind, string> Names = new()
    {
        [ElevatedActionKind.Add] = "add",
        [ElevatedActionKind.Edit] = "edit",
        [ElevatedActionKind.Remove] = "remove",
        [ElevatedActionKind.AutoUpdateOn] = "auto-update-on",
        [ElevatedActionKind.AutoUpdateOff] = "auto-update-off",
        [ElevatedActionKind.UpdateNow] = "update-now",
        [ElevatedActionKind.Enroll] = "enroll",
    };

    /// <summary>
    /// Reads an action from its command-line name. Returns null for an unknown name, or when Edit or Remove
    /// lacks a valid service Guid.
    /// </summary>
    public static ElevatedAction? Parse(string? name, string? service, string? serverUrl)
    {
        // Matches on the command-line name, not the enum, so an unknown or misspelled name yields
        // null instead of throwing.
        if (name is null || Names.FirstOrDefault(pair => pair.Value == name) is not { Value: not null } match)
        {
            return null;
        }
        // An unparsable or missing Guid becomes null rather than failing, so only Edit and Remove
        // reject it below.
        Guid? guid = Guid.TryParse(service, out var value) ? value : null;
        // Only Edit and Remove need a service; other kinds keep a Guid if one was given but do not
        // require it.
        bool wantsService = match.Key is ElevatedActionKind.Edit or ElevatedActionKind.Remove;
        if (wantsService && guid is null)
        {
            return null;
        }
        // The server URL is dropped for every kind but Enroll, so a stray --server never reaches
        // other actions.
        return new ElevatedAction(
            match.Key,
            guid,
            match.Key == ElevatedActionKind.Enroll ? serverUrl : null);
    }

    /// <summary>The inverse of <see cref="Parse"/>, for relaunching elevated.</summary>
    public IReadOnlyList<string> ToArguments()
    {
        // Names[Kind] throws for a kind not in the table; every kind that can be parsed is
        // present, so round trips hold.
        var result = new List<string> { "--action", Names[Kind] };
        if (Service is { } guid)
        {
            result.Add("--service");
            result.Add(guid.ToString());
        }
        // A blank URL is left out entirely, which Parse then reads back as a null ServerUrl.
        if (Kind == ElevatedActionKind.Enroll && !string.IsNullOrWhiteSpace(ServerUrl))
        {
            result.Add("--server");
            result.Add(ServerUrl.Trim());
        }
        return result;
    }
}

/// <summary>
/// Relaunching this same program elevated, for the few actions that need the Service's certificate store,
/// registry key, and runtime directory.
/// </summary>
internal static class Elevation
{
    /// <summary>
    /// The Win32 error raised when the operator declines the UAC prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    /// <summary>`BCM_SETSHIELD`: puts the UAC shield icon on a button without font glyphs or image resources.</summary>
    private const int BcmSetShield = 0x160C;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    public static ProcessStartInfo StartInfo(string executable, TrayArguments arguments, ElevatedAction? action = null)
    {
        // The runas verb works only through the shell, so UseShellExecute must stay true for the
        // elevation prompt to appear.
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(executable) ?? AppContext.BaseDirectory,
        };
        foreach (var argument in arguments.ForElevatedWindow(action))
        {
            start.ArgumentList.Add(argument);
        }
        return start;
    }

    /// <summary>
    /// Starts the elevated window. Returns false when the operator dismisses UAC, which is not an error.
    /// </summary>
    public static bool TryStart(TrayArguments arguments, ElevatedAction? action = null)
    {
        try
        {
            var path = Environment.ProcessPath ?? Application.ExecutablePath;
            // The child is not awaited; the handle is disposed at once and the tray keeps running
            // independently.
            using var running = Process.Start(StartInfo(path, arguments, action));
            return true;
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
        {
            return false;
        }
    }

    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Puts the UAC shield icon on a button, for buttons whose action asks for elevation. The button uses the
    /// system style, since only a natively drawn button shows the shield.
    /// </summary>
    public static void SetShield(Button button, bool shield)
    {
        // Set before any handle exists, since only a natively drawn button shows the shield.
        button.FlatStyle = FlatStyle.System;
        if (button.IsHandleCreated)
        {
            _ = SendMessage(button.Handle, BcmSetShield, 0, shield ? 1 : 0);
        }
        else
        {
            // The message needs a window handle, so it is deferred until the handle is created.
            button.HandleCreated += (_, _) => _ = SendMessage(button.Handle, BcmSetShield, 0, shield ? 1 : 0);
        }
    }
}

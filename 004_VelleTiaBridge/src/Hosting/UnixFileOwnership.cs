using System.Diagnostics;

namespace VelleTia.Bridge.Hosting;

/// <summary>
/// Makes a file take over the owner of another.
///
/// On Linux a privileged run leaves everything it writes owned by root. Copying the owner of a
/// reference path moves such files to that path's owner instead. The group is taken over as well.
/// </summary>
public static class UnixFileOwnership
{
    /// <summary>
    /// Changes <paramref name="target"/> to take over <paramref name="reference"/>'s owner and
    /// group.
    ///
    /// Does nothing when not running as root on Linux, or when the reference does not exist.
    /// </summary>
    public static void CopyFrom(string reference, string target)
    {
        // Without root, chown could not hand the file to another user.
        if (!OperatingSystem.IsLinux() || !Environment.IsPrivilegedProcess || !Path.Exists(reference))
        {
            return;
        }

        var psi = new ProcessStartInfo("chown")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Each argument goes to chown as given, without a shell, so spaces or quotes in either
        // path need no escaping.
        psi.ArgumentList.Add("--reference=" + reference);
        psi.ArgumentList.Add(target);

        using var chown = Process.Start(psi)
            ?? throw new IOException($"Could not start chown to fix the owner of {target}.");
        // Standard error is read to its end before waiting, so a full error pipe cannot leave
        // chown blocked while this waits for it to exit.
        var error = chown.StandardError.ReadToEnd();
        chown.WaitForExit();
        if (chown.ExitCode != 0)
        {
            // The error text is trimmed so its trailing newline stays out of the message.
            throw new IOException($"chown --reference={reference} {target} failed: {error.Trim()}");
        }
    }
}

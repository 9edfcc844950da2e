using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace VelleTia.Bridge.Tray;

/// <summary>
/// After an update the service runs from <c>app/versions/&lt;version&gt;/</c>, which holds its own copy of
/// the tray. A tray started from <c>baseline/</c> or an older version's folder hands over to that copy, so
/// the tray always matches the service it talks to.
/// </summary>
internal static class TrayHandover
{
    /// <summary>
    /// The tray of the service's version in the same install, or null: the version is unknown or is this
    /// copy's own, this copy is not in an install layout, or that version holds no tray.
    /// </summary>
    public static string? Candidate(string path, string? serviceVersion)
    {
        var version = serviceVersion?.Split('+')[0].Trim();
        // A version names one folder: nothing that could step out of versions/.
        if (string.IsNullOrEmpty(version) || version is "." or ".." || version!.IndexOfAny(['/', '\\']) >= 0
            || version == OwnVersion())
        {
            return null;
        }
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        var parent = Path.GetDirectoryName(folder);
        // baseline/ sits in the install root; a version folder sits in root/app/versions/.
        var root = Path.GetFileName(folder) == "baseline" ? parent
            : Path.GetFileName(parent) == "versions" && Path.GetFileName(Path.GetDirectoryName(parent)) == "app"
                ? Path.GetDirectoryName(Path.GetDirectoryName(parent))
                : null;
        if (root is null)
        {
            return null;
        }
        var candidate = Path.Combine(root, "app", "versions", version, Path.GetFileName(path));
        return File.Exists(candidate) && !string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
            ? candidate
            : null;
    }

    /// <summary>Starts the replacement with the same endpoint (and --open when asked); false when it did not start.</summary>
    public static bool Start(string replacement, TrayArguments arguments)
    {
        var start = new ProcessStartInfo(replacement)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(replacement) ?? AppContext.BaseDirectory,
        };
        foreach (var argument in arguments.ForEndpoint())
        {
            start.ArgumentList.Add(argument);
        }
        if (arguments.Open)
        {
            start.ArgumentList.Add("--open");
        }
        try
        {
            using var started = Process.Start(start);
            return started is not null;
        }
        catch (Exception error) when (error is Win32Exception or IOException)
        {
            return false;
        }
    }

    /// <summary>This copy's version, as the service reports its own: the informational version without build metadata.</summary>
    private static string? OwnVersion() =>
        typeof(TrayHandover).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
}

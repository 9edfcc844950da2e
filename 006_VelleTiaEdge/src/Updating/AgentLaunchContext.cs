using VelleTia.Edge.Hosting;

namespace VelleTia.Edge.Updating;

/// <summary>
/// What the launcher told this process about how it was started.
/// </summary>
public sealed record AgentLaunchContext(
    /// <summary>True when a launcher named a health file for this process.</summary>
    bool LauncherManaged,

    /// <summary>The layout code the launcher declared, or null for one that did not say.</summary>
    int? LauncherLayout,

    /// <summary>The version this process runs from, or null when that is not known.</summary>
    string? RunningVersion)
{
    /// <summary>
    /// Reads what the launcher put in the environment; a variable that is missing or unparsable
    /// leaves the matching field false or null rather than failing the start.
    /// </summary>
    public static AgentLaunchContext FromEnvironment(AgentInstallLayout layout)
    {
        var healthOutside = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELLETIA_HEALTH_FILE"));
        // NumberStyles.None accepts only plain digits, so a sign, spaces or a separator make the
        // layout null instead of a guessed code.
        var launcherLayout = int.TryParse(
            Environment.GetEnvironmentVariable("VELLETIA_INSTALL_LAYOUT"),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var code)
            ? code
            : (int?)null;

        // RunningVersion comes from the folder this process was loaded from, not from the
        // launcher, so it is null when that folder is not a version folder.
        return new AgentLaunchContext(
            LauncherManaged: healthOutside,
            LauncherLayout: launcherLayout,
            RunningVersion: layout.VersionOf(AppContext.BaseDirectory));
    }

    /// <summary>True when the launcher declared the layout that keeps each version in its own folder.</summary>
    public bool LauncherSupportsVersionFolders => LauncherLayout == 2;
}

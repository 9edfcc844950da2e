using NuGet.Versioning;

namespace VelleTia.Bridge.Updating;

/// <summary>
/// Whether a version PelvoTor assigned to this Bridge is older than the one it is running.
/// </summary>
public static class VersionOrder
{
    public static bool IsOlder(string assigned, string running)
    {
        // Either version that NuGet cannot parse makes the result false, so unparseable versions
        // are never treated as older. With SemVer order, 1.2.0-beta is older than 1.2.0.
        return NuGetVersion.TryParse(assigned, out var next) &&
               NuGetVersion.TryParse(running, out var current) &&
               VersionComparer.Default.Compare(next, current) < 0;
    }
}

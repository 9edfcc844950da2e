using VelleTia.Edge.Hosting;

using Microsoft.Extensions.Logging;

using NuGet.Versioning;

namespace VelleTia.Edge.Updating;

/// <summary>How two version strings are compared. NuGet semantic versioning, because that is what the server
/// produces, and a string comparison as a fallback for anything that is not a valid one.</summary>
public static class AgentVersions
{
    /// <summary>
    /// Null on either side is never the same, not even null against null.
    /// </summary>
    public static bool Same(string? left, string? right)
    {
        if (left is null || right is null)
            return false;

        // Both must parse for the semantic comparison, where build metadata is ignored; if either
        // fails, the strings are compared without anything after '+', ignoring case.
        if (NuGetVersion.TryParse(left, out var a) && NuGetVersion.TryParse(right, out var b))
            return a == b;

        return string.Equals(WithoutMetadata(left), WithoutMetadata(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The first entry of <paramref name="versions"/> that means the same as
    /// <paramref name="version"/>.</summary>
    public static string? Find(IEnumerable<string> versions, string version)
        => versions.FirstOrDefault(candidate => Same(candidate, version));

    private static string WithoutMetadata(string version)
    {
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? version : version[..plus];
    }
}

/// <summary>
/// Knows and removes the version directories under <c>app/versions</c>.
/// </summary>
public sealed class AgentVersionStore(AgentInstallLayout layout, ILogger<AgentVersionStore> logger)
{
    /// <summary>
    /// Matches the file system: folder names differ only by case on Windows, so '1.0.0-RC' and
    /// '1.0.0-rc' are one version there.
    /// </summary>
    public static StringComparer NameComparer { get; } =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>Installed versions, by folder name. Folders that are not a valid version, or whose executable
    /// is missing, are not versions.</summary>
    public IReadOnlySet<string> Installed()
    {
        HashSet<string> found = new(NameComparer);
        if (!Directory.Exists(layout.Versions))
            return found;

        foreach (var directory in Directory.EnumerateDirectories(layout.Versions))
        {
            var name = Path.GetFileName(directory);
            if (AgentInstallLayout.IsValidVersionName(name) && File.Exists(layout.AgentExecutable(name)))
                found.Add(name);
        }

        return found;
    }

    /// <summary>
    /// The set every removal keeps: the history, the marker's version and, while pending, the
    /// version a rollback would return to.
    /// </summary>
    private static HashSet<string> Protected(UpdateMarker marker)
    {
        HashSet<string> kept = new(marker.History, NameComparer);

        // The version the marker points at is started next, so it survives even before it is proven healthy.
        if (marker.Version is { } pointed)
            kept.Add(pointed);

        if (marker.State == UpdateState.Pending)
        {
            // The version that would be restored if the pending one failed.
            if (marker.PreviousVersion is { } previous)
                kept.Add(previous);
        }

        return kept;
    }

    /// <summary>Removes every version folder the marker does not protect, and returns the names removed.</summary>
    public IReadOnlyList<string> RemoveUnlisted(UpdateMarker marker)
    {
        if (!Directory.Exists(layout.Versions))
            return [];

        // Any folder outside the protected set goes, including ones that are not valid version
        // names, such as a stale '.seed-' staging folder.
        var keep = Protected(marker);
        List<string> removed = [];
        foreach (var directory in Directory.EnumerateDirectories(layout.Versions))
        {
            var name = Path.GetFileName(directory);
            if (!keep.Contains(name) && TryDelete(directory))
                removed.Add(name);
        }

        return removed;
    }

    /// <summary>Removes the named version folders the marker does not protect, and returns the names
    /// removed.</summary>
    public IReadOnlyList<string> RemoveEvicted(IEnumerable<string> evicted, UpdateMarker marker)
    {
        var keep = Protected(marker);
        List<string> removed = [];
        foreach (var version in evicted)
        {
            // Invalid names are skipped before building a path, so an evicted entry cannot turn
            // into a directory outside the versions folder.
            if (keep.Contains(version) || !AgentInstallLayout.IsValidVersionName(version))
                continue;

            var directory = layout.VersionDirectory(version);
            if (Directory.Exists(directory) && TryDelete(directory))
                removed.Add(version);
        }

        return removed;
    }

    /// <summary>
    /// A failed delete is logged and left, so one locked file does not stop cleanup of the other
    /// folders.
    /// </summary>
    private bool TryDelete(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
            logger.LogInformation("Removed the agent version folder {Directory}.", directory);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not remove {Directory}; trying again on the next start.", directory);
            return false;
        }
    }
}

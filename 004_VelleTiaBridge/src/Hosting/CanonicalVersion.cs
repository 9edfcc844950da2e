using VelleTia.Edge.Hosting;

namespace VelleTia.Bridge.Hosting;

/// <summary>
/// The running version in the canonical <c>W.X.Y.Z</c> shape release artifacts carry.
/// </summary>
public static class CanonicalVersion
{
    /// <summary>
    /// This build's version as <c>W.X.Y.Z</c>, or <c>null</c> when it was built from a version that
    /// is not purely numeric (a local development or prerelease tag).
    /// </summary>
    public static string? Current { get; } = Of(AgentBuild.Version);

    /// <summary>
    /// Build metadata after '+' is dropped and missing parts count as zero: "1.4.2+abc" gives
    /// "1.4.2.0"; "1.5.0-rc1" gives <c>null</c>.
    /// </summary>
    private static string? Of(string version)
    {
        var core = version.Split('+')[0];
        var parts = core.Split('.');
        if (parts.Length is < 1 or > 4 || !parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)))
            return null;
        return string.Join('.', parts.Concat(Enumerable.Repeat("0", 4 - parts.Length)));
    }
}

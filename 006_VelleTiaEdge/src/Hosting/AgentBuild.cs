using System.Reflection;

namespace VelleTia.Edge.Hosting;

/// <summary>
/// Version identity burned in at build time by declarations in the project
/// file.
/// </summary>
/// <remarks>
/// Reading the version off the assembly means the number shown by <c>--version</c>
/// and in the startup log can never drift away from the build that actually
/// produced this binary.
/// 
/// The informational version (not the assembly version) is the source of truth
/// because only it carries the prerelease tag; the assembly version is clamped
/// to 4 numeric segments and drops "-rc1" and "+sha".
/// </remarks>
public static class AgentBuild
{
    /// <summary>
    /// Evaluated once at type load; a value such as "1.5.0-rc1+sha" keeps its prerelease and build
    /// suffixes.
    /// </summary>
    public static string Version { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        // Without an entry assembly or the attribute, fall back to a clearly
        // non-release marker.
        ?? "0.0.0-dev";
}

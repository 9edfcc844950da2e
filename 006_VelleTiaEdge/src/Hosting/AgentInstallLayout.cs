using System.Text.RegularExpressions;

namespace VelleTia.Edge.Hosting;

/// <summary>
/// File system layout of an installed agent or bridge: one protected baseline
/// plus a side-by-side set of self-updated releases.
/// </summary>
/// <remarks>
/// Layout (default install root "C:\Program Files\PelvoTor ETL Plus Now" on
/// Windows, "/opt/velletia-agent" on Linux):
/// <code>
/// &lt;install-root&gt;/
///   baseline/   shipped build
///   app/
///     target.json
///     health.json
///     versions/
///       1.4.2/         release 1.4.2
///       1.5.0/         release 1.5.0
/// </code>
/// Each version directory holds a complete release with the product
/// executable inside it.
/// </remarks>
public sealed partial class AgentInstallLayout
{
    public const string VersionFileName = "version.txt";
    public const string InstallRootVariable = "VELLETIA_INSTALL_ROOT";
    public const string LayoutVariable = "VELLETIA_INSTALL_LAYOUT";
    public const int CurrentLayoutVersion = 2;
    /// <summary>
    /// Names starting with this prefix can never be valid version names, since the pattern requires
    /// a leading letter or digit.
    /// </summary>
    public const string WorkDirectoryPrefix = ".";

    private AgentInstallLayout(EdgeProduct product, string installRoot)
    {
        Product = product;
        InstallRoot = installRoot;
        App = Path.Combine(installRoot, "app");
        Baseline = Path.Combine(installRoot, "baseline");
        Versions = Path.Combine(App, "versions");
        MarkerFile = Path.Combine(App, "target.json");
        HealthFile = Path.Combine(App, "health.json");
        LegacyCurrent = Path.Combine(App, "current");
        LegacyNext = Path.Combine(App, "next");
    }

    public EdgeProduct Product { get; }
    public string InstallRoot { get; }
    public string App { get; }
    public string Baseline { get; }
    public string Versions { get; }
    public string MarkerFile { get; }
    public string HealthFile { get; }
    public string LegacyCurrent { get; }
    public string LegacyNext { get; }

    public string BaselineVersionFile => Path.Combine(Baseline, VersionFileName);

    public string ExecutableName => Product.ExecutableFileName;

    public string BaselineExecutable => Path.Combine(Baseline, ExecutableName);

    /// <summary>
    /// The pattern requires a letter or digit at both ends, so "..", ".tmp" and names holding path
    /// separators are rejected and a version cannot escape the versions directory; "1.5.0-rc1"
    /// passes.
    /// </summary>
    public static bool IsValidVersionName(string version) =>
        version is { Length: > 0 and <= 128 } && VersionNamePattern().IsMatch(version);

    /// <summary>
    /// Every version path goes through this check, so a name read from target.json or the network
    /// cannot point outside versions.
    /// </summary>
    public string VersionDirectory(string version) =>
        IsValidVersionName(version)
            ? Path.Combine(Versions, version)
            : throw new ArgumentException($"'{version}' is not a valid agent version name.", nameof(version));

    public string AgentExecutable(string version) =>
        Path.Combine(VersionDirectory(version), ExecutableName);

    /// <summary>
    /// The agent version installed in a directory, or null if the directory is
    /// not under versions or is not a valid version name.
    /// </summary>
    public string? VersionOf(string directory)
    {
        // Windows paths compare case-insensitively, Linux paths case-sensitively, matching each
        // file system.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Trailing separators are trimmed so "versions/1.4.2/" and "versions/1.4.2" compare equal.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var versionsRoot = Path.TrimEndingDirectorySeparator(Versions);
        // Only a direct child of versions counts; "versions/1.4.2/sub" has parent "1.4.2" and
        // yields null.
        if (!string.Equals(Path.GetDirectoryName(fullPath), versionsRoot, comparison))
        {
            return null;
        }

        var name = Path.GetFileName(fullPath);
        return IsValidVersionName(name) ? name : null;
    }

    public void EnsureCreated()
    {
        // Creating App first is not required by CreateDirectory but keeps the intent clear; both
        // calls succeed when the directories exist.
        Directory.CreateDirectory(App);
        Directory.CreateDirectory(Versions);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9A-Za-z](?:[0-9A-Za-z.\-+_]*[0-9A-Za-z])?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex VersionNamePattern();

    /// <summary>
    /// The layout rooted at the directory of the current executable.
    /// </summary>
    /// <remarks>
    /// The install root is an input of this type, not something it infers, so
    /// the same code serves the Windows installer, Linux scripts, and tests
    /// pointed at a temporary directory.
    /// </remarks>
    public static AgentInstallLayout ForCurrentProcess(EdgeProduct product)
    {
        return At(product, AppContext.BaseDirectory);
    }

    /// <summary>
    /// The runtime layout, with the install root given by the
    /// <see cref="InstallRootVariable"/> environment variable when set, else
    /// the root above app/versions/&lt;version&gt; when the process runs from
    /// a version directory, else computed via <see cref="ForCurrentProcess"/>.
    /// </summary>
    public static AgentInstallLayout ForAgentProcess(EdgeProduct product)
    {
        // The environment variable wins over any path inference, which lets installers and tests
        // fix the root explicitly.
        var configured = Environment.GetEnvironmentVariable(InstallRootVariable);
        if (!string.IsNullOrEmpty(configured))
        {
            return At(product, configured);
        }

        var versionDirectory = new DirectoryInfo(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)));
        var versionsDirectory = versionDirectory.Parent;
        // Only an exact "app/versions/<version>" shape is recognised; for
        // "/opt/velletia-agent/app/versions/1.5.0" the root becomes "/opt/velletia-agent".
        var appDirectory = versionsDirectory?.Name == "versions" ? versionsDirectory.Parent : null;
        var root = appDirectory?.Name == "app" ? appDirectory.Parent : null;
        // A process running from baseline or any other layout falls back to its own directory as
        // the root.
        return root is null ? ForCurrentProcess(product) : At(product, root.FullName);
    }

    public static AgentInstallLayout At(EdgeProduct product, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(product);
        // The root is made absolute once so every derived path and the comparisons in VersionOf
        // use full paths.
        return new AgentInstallLayout(product, Path.GetFullPath(installRoot));
    }

    /// <summary>
    /// The conventional root: "C:\Program Files\PelvoTor ETL Plus Now" on
    /// Windows, "/opt/velletia-agent" on Linux.
    /// </summary>
    public static string DefaultInstallRoot(EdgeProduct product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolderOption.DoNotVerify),
                product.WindowsInstallDirectoryName)
            : product.LinuxInstallDirectory;
    }

    /// <summary>
    /// Executable name for a given assembly name, with ".exe" appended on
    /// Windows.
    /// </summary>
    public static string ExecutableFileName(string assemblyName) =>
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows)
            ? assemblyName + ".exe"
            : assemblyName;
}

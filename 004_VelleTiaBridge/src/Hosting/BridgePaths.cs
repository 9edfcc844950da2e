using VelleTia.Bridge.Ipc;
using VelleTia.Edge.Hosting;

namespace VelleTia.Bridge.Hosting;

/// <summary>
/// Where the bridging agent keeps its configuration and its own state.
/// </summary>
/// <remarks>
/// <para>
/// Data defaults to the system data directory, so the installed service finds it
/// without depending on where its own executable happens to live.
/// </para>
/// <para>
/// The configuration file defaults to the platform's location (see
/// <see cref="AgentPaths.ConfigurationFile"/>); the installer's file sits beside it
/// (see <see cref="InstallerConfigurationFile"/>).
/// </para>
/// </remarks>
public sealed class BridgePaths
{
    public const string ConfigurationFileName = "bridge.json";

    public const string StateFileName = "state.json";

    /// <summary>Overrides the configuration file's location.</summary>
    public const string ConfigurationFileVariable = "PELVOTOR_BRIDGE_CONFIG";

    /// <summary>Overrides the data directory itself.</summary>
    public const string DataRootVariable = "PELVOTOR_BRIDGE_DATA";

    /// <summary>
    /// This product's operating-system registration names: the Windows service and its
    /// data directory, and the Linux identifier.
    /// </summary>
    public static EdgeProduct Product => EdgeProduct.Bridge;

    public static string WindowsDirectoryName => Product.WindowsDataDirectoryName;

    public static string LinuxName => Product.Id;

    private BridgePaths(
        string configurationFile,
        AgentPaths edge,
        IpcEndpoint ipcEndpoint )
    {
        ConfigurationFile = configurationFile;
        Edge = edge;
        IpcEndpoint = ipcEndpoint;
    }

    /// <summary>
    /// The configuration file resolved for this run.
    /// </summary>
    public string? ConfigurationFile { get; }

    /// <summary>The data root, log directory and temporary directory, under the common agent naming.</summary>
    public AgentPaths Edge { get; }

    public string DataRoot => Edge.DataRoot;

    public string Logs => Edge.Logs;

    public string Temp => Edge.Temp;

    /// <summary>The enrollment token a packaged install wrote, beside the configuration.</summary>
    public string? InstallerConfigurationFile =>
        Path.Combine( Path.GetDirectoryName( ConfigurationFile )!, Product.InstallerConfigurationFileName );

    public IpcEndpoint IpcEndpoint { get; }

    public string StateFile => Path.Combine( DataRoot, StateFileName );

    /// <summary>
    /// The per-device credential, written by enrollment.
    /// </summary>
    public string CredentialFile => Path.Combine( DataRoot, "device.credential" );

    /// <summary>
    /// The URL the credential was issued by (<c>device.server</c>), beside it.
    /// </summary>
    public string CredentialServerFile => Path.Combine( DataRoot, "device.server" );

    public static BridgePaths Resolve(
        string? configurationFile = null,
        string? dataRoot = null,
        string? ipcEndpoint = null )
    {
        // Explicit arguments win; otherwise these variables supply the values.
        // An empty value is "not set": a launcher exports an absent option as an empty
        // variable, which Path.GetFullPath("") would reject.
        configurationFile = FirstOf( configurationFile, Environment.GetEnvironmentVariable( ConfigurationFileVariable ) );
        // The rule is the same as for the configuration file: an explicit argument wins, then the
        // variable, and empty or whitespace values count as not set.
        dataRoot = FirstOf( dataRoot, Environment.GetEnvironmentVariable( DataRootVariable ) );

        // A null dataRoot is passed through, leaving AgentPaths to choose the platform's data
        // directory.
        var edge = AgentPaths.ForCurrentPlatform( Product, dataRoot );

        // Without a configured path, the platform's default file is used. A relative path is made
        // absolute against the current directory once, here, so a later change of working
        // directory does not move it.
        configurationFile = configurationFile is null
            ? AgentPaths.ForCurrentPlatform( Product ).ConfigurationFile
            : Path.GetFullPath( configurationFile );

        return new BridgePaths(
            configurationFile,
            edge,
            IpcEndpoint.Resolve( ipcEndpoint ) );
    }

    public void EnsureDataDirectories()
    {
        // Directory.CreateDirectory does nothing for a directory that already exists, so this is
        // safe to call on every start.
        Directory.CreateDirectory( DataRoot );
        Directory.CreateDirectory( Logs );
        Directory.CreateDirectory( Temp );
    }

    /// <summary>The first non-empty value; an empty string is treated as not set.</summary>
    private static string? FirstOf( string? explicitValue, string? environmentValue )
    {
        // An explicit value is used even when the variable is also set. For example, ("",
        // "/srv/data") gives "/srv/data", and (null, " ") gives null.
        return string.IsNullOrWhiteSpace( explicitValue )
            ? string.IsNullOrWhiteSpace( environmentValue ) ? null : environmentValue
            : explicitValue;
    }
}

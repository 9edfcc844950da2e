using System.Runtime.InteropServices;
using System.Text;

namespace VelleTia.Edge.Hosting;

/// <summary>
/// The identity of one installable local edge product.
/// </summary>
/// <remarks>
/// The ETL+ Now agent and the PelvoTor ETL+ bridge share a launcher,
/// credential store and updater, but their deployment identity is
/// different and must stay distinct: separate Windows services, machine-data
/// directories, configuration files and log names, so the two cannot overwrite
/// each other's state or read each other's configuration. Everything that
/// names a path, service or file takes the product instead of hard-coding one.
/// </remarks>
public sealed class EdgeProduct
{
    /// <summary>Local log file prefix of the launcher.</summary>
    public const string LauncherLogName = "launcher";

    /// <summary>Short, stable identifier ("velletia-agent", "pelvotor-bridge").</summary>
    public required string Id { get; init; }

    /// <summary>Product name shown in service displays, UI and setup messages.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Windows install directory name under the Program Files folder
    /// ("PelvoTor ETL Plus Now" / "PelvoTor Bridge").
    /// </summary>
    public required string WindowsInstallDirectoryName { get; init; }

    /// <summary>Windows machine-data directory name under ProgramData.</summary>
    public required string WindowsDataDirectoryName { get; init; }

    /// <summary>Windows service name and executable name ("velletia-agent" / "PelvoTorBridge").</summary>
    public required string WindowsServiceName { get; init; }
    /// <summary>
    /// The launcher and updater find the binary inside a version directory by this name, so it must
    /// match the file a release ships.
    /// </summary>
    public required string WindowsExecutableName { get; init; }

    /// <summary>Executable name for a Linux install.</summary>
    public required string LinuxExecutableName { get; init; }

    /// <summary>
    /// Derived from Id, so changing Id moves install, data and service names together on Linux.
    /// </summary>
    public string LinuxInstallDirectory => "/opt/" + Id;

    public string LinuxDataDirectory => "/var/lib/" + Id;

    /// <summary>Linux log directory; null means the logs directory under the data directory.</summary>
    public string? LinuxLogDirectory { get; init; }

    /// <summary>Linux configuration directory; defaults to the data directory.</summary>
    public string? LinuxConfigurationDirectory { get; init; }

    /// <summary>
    /// The systemd unit shares the product Id, for example "pelvotor-bridge".
    /// </summary>
    public string LinuxServiceName => Id;

    /// <summary>Configuration file name inside the configuration directory.</summary>
    public required string ConfigurationFileName { get; init; }

    /// <summary>Installer/provisioning file name inside the configuration directory.</summary>
    public required string InstallerConfigurationFileName { get; init; }

    /// <summary>Rolling local log file prefix ("agent" / "bridge").</summary>
    public required string LogName { get; init; }

    /// <summary>
    /// Entropy mixed into the DPAPI protection of the device credential. It
    /// still scopes decryption to this machine, but keeps one product's
    /// credential from unlocking as any other. Changing it invalidates stored
    /// credentials.
    /// </summary>
    public required string CredentialEntropyLabel { get; init; }

    /// <summary>Entropy bytes for <see cref="CredentialEntropyLabel"/>.</summary>
    public byte[] CredentialEntropy => Encoding.UTF8.GetBytes(CredentialEntropyLabel);

    /// <summary>Current OS service name (systemd unit on Linux, SCM service on Windows).</summary>
    public string ServiceName => IsWindows ? WindowsServiceName : LinuxServiceName;

    /// <summary>
    /// Executable file name of this product for the current OS
    /// ("VelleTia.Agent.exe" / "PelvoTorBridge.exe" on Windows,
    /// "VelleTia.Agent" / "pelvotor-bridge" on Linux).
    /// </summary>
    public string ExecutableFileName => IsWindows ? WindowsExecutableName : LinuxExecutableName;

    /// <summary>
    /// Log file name prefixes owned by this product: its own rolling logs plus
    /// the launcher log.
    /// </summary>
    public IReadOnlyList<string> LogFilePrefixes => [LogName + "-", LauncherLogName + "-"];

    /// <summary>Prefix of this product's temporary files, keyed by product id.</summary>
    public string TemporaryFilePrefix => Id;

    /// <summary>
    /// Returns Id so log messages and interpolated paths show the stable identifier.
    /// </summary>
    public override string ToString() => Id;

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// The agent sets no Linux log or configuration directory, so both fall back under its data
    /// directory.
    /// </summary>
    public static EdgeProduct Agent { get; } = new()
    {
        Id = "velletia-agent",
        DisplayName = "ETL+ Now Agent",
        WindowsInstallDirectoryName = "PelvoTor ETL Plus Now",
        WindowsDataDirectoryName = "velletia-agent",
        WindowsServiceName = "velletia-agent",
        WindowsExecutableName = "VelleTia.Agent.exe",
        LinuxExecutableName = "VelleTia.Agent",
        ConfigurationFileName = "agent.json",
        InstallerConfigurationFileName = "agent.ini",
        LogName = "agent",
        CredentialEntropyLabel = "velletia-agent/device-credential",
    };

    /// <summary>
    /// Bridge directories, service and entropy all differ from the agent's, so the two can run side
    /// by side on one machine.
    /// </summary>
    public static EdgeProduct Bridge { get; } = new()
    {
        Id = "pelvotor-bridge",
        DisplayName = "PelvoTor Bridge",
        WindowsInstallDirectoryName = "PelvoTor Bridge",
        WindowsDataDirectoryName = "PelvoTor Bridge",
        WindowsServiceName = "PelvoTorBridge",
        WindowsExecutableName = "PelvoTorBridge.exe",
        LinuxExecutableName = "pelvotor-bridge",
        LinuxLogDirectory = "/var/log/pelvotor-bridge",
        LinuxConfigurationDirectory = "/etc/pelvotor-bridge",
        ConfigurationFileName = "bridge.json",
        InstallerConfigurationFileName = "bridge.ini",
        LogName = "bridge",
        CredentialEntropyLabel = "pelvotor-bridge/device-credential",
    };
}

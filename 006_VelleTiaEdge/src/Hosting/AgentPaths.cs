namespace VelleTia.Edge.Hosting;

/// <summary>
/// Machine level file locations shared by the agent and bridge.
/// </summary>
/// <remarks>
/// <para>
/// Locations are the standard per-machine data directories rather than
/// directories relative to the binary, because updates replace the
/// install tree while the durable queue and credential must survive:
/// </para>
/// <list type="bullet">
/// <item>Windows: <c>%ProgramData%\velletia-agent</c> / <c>%ProgramData%\DataSelf Bridge</c>.</item>
/// <item>Linux: <c>/var/lib/velletia-agent</c> / <c>/var/lib/pelvotor-bridge</c>,
/// with logs and configuration in the product's own directories when it
/// names them.</item>
/// </list>
/// </remarks>
public sealed class AgentPaths
{
    private AgentPaths(
        EdgeProduct product,
        string dataRoot,
        string logs,
        string configurationDirectory)
    {
        Product = product;
        DataRoot = dataRoot;
        Queue = Path.Combine(dataRoot, "queue");
        Logs = logs;
        Temp = Path.Combine(dataRoot, "tmp");
        ConfigurationDirectory = configurationDirectory;
    }

    public EdgeProduct Product { get; }

    /// <summary>Durable queue database and device credential.</summary>
    public string DataRoot { get; }

    public string Queue { get; }

    /// <summary>Rolling local diagnostics log.</summary>
    public string Logs { get; }

    public string Temp { get; }

    public string ConfigurationDirectory { get; }

    public string QueueDatabaseFile => Path.Combine(Queue, "queue.sqlite");

    public string ConfigurationFile => Path.Combine(ConfigurationDirectory, Product.ConfigurationFileName);

    public string InstallerConfigurationFile => Path.Combine(ConfigurationDirectory, Product.InstallerConfigurationFileName);

    public static AgentPaths ForCurrentPlatform(EdgeProduct product, string? dataRootOverride = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Explicit data root override (tests, portable installs): everything
        // lives under one tree.
        if (!string.IsNullOrWhiteSpace(dataRootOverride))
        {
            // Relative overrides are resolved against the current directory once, so later path
            // checks see absolute paths.
            var override_ = Path.GetFullPath(dataRootOverride);
            // Logs go under the override and configuration sits at its root, keeping a test or
            // portable install in one tree.
            return new AgentPaths(product, override_, Path.Combine(override_, "logs"), override_);
        }

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows))
        {
            var root = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify),
                product.WindowsDataDirectoryName);
            return new AgentPaths(product, root, Path.Combine(root, "logs"), root);
        }

        // Linux:
        //   config : product.LinuxConfigurationDirectory ?? /var/lib/<product>
        //   state  : /var/lib/<product>
        //   logs   : product.LinuxLogDirectory ?? /var/lib/<product>/logs
        //   cache  : /var/lib/<product>/tmp
        var linuxRoot = product.LinuxDataDirectory;
        return new AgentPaths(
            product,
            linuxRoot,
            product.LinuxLogDirectory ?? Path.Combine(linuxRoot, "logs"),
            product.LinuxConfigurationDirectory ?? linuxRoot);
    }

    public void EnsureCreated()
    {
        // Configuration is not created here; its directory may be /etc, owned by the installer
        // rather than the service.
        foreach (var directory in new[] { DataRoot, Queue, Logs, Temp })
        {
            Directory.CreateDirectory(directory);
        }
    }
}

using System.Text.Json;

namespace VelleTia.Bridge.Configuration;

/// <summary>
/// Reads and writes <c>bridge.json</c>. A configuration is checked both ways: a file that breaks the
/// rules is refused when loaded, and a change that would break them is refused before it is written.
/// </summary>
public sealed class BridgeConfigurationStore(string path)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    public string Path { get; } = path;

    /// <summary>The configuration in the file, or <c>null</c> when there is no file.</summary>
    /// <exception cref="BridgeConfigurationException">The file cannot be read or is not valid.</exception>
    public BridgeConfiguration? Load()
    {
        string text;
        try
        {
            if (!File.Exists(Path))
                return null;
            text = File.ReadAllText(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BridgeConfigurationException($"The configuration file {Path} cannot be read: {ex.Message}", ex);
        }

        BridgeConfiguration? configuration;
        try
        {
            configuration = JsonSerializer.Deserialize<BridgeConfiguration>(text, Json);
        }
        catch (JsonException ex)
        {
            throw new BridgeConfigurationException($"The configuration file {Path} is not valid JSON: {ex.Message}", ex);
        }

        // A file holding only "null" says nothing, the same as an empty configuration.
        configuration ??= new BridgeConfiguration();
        Validate(configuration, $"The configuration file {Path} is not valid: ");
        return configuration;
    }

    /// <summary>The configuration in the file, or an empty one when there is no file.</summary>
    public BridgeConfiguration LoadOrEmpty() => Load() ?? new BridgeConfiguration();

    /// <summary>Writes the whole file; a reader sees either the old file or the new one.</summary>
    /// <exception cref="BridgeConfigurationException">The configuration breaks a rule; nothing is written.</exception>
    public void Save(BridgeConfiguration configuration)
    {
        Validate(configuration, "The configuration was not saved: ");

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        var temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(configuration, Json));
        File.Move(temp, Path, overwrite: true);
    }

    private static void Validate(BridgeConfiguration configuration, string prefix)
    {
        if (configuration.Services is null)
            throw new BridgeConfigurationException(prefix + "services is not a list.");

        var keys = new HashSet<Guid>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var service in configuration.Services)
        {
            var problem = service switch
            {
                null => "a service entry is empty.",
                { ServiceKey: var key } when key == Guid.Empty => $"service '{service.Name}' has no service_key.",
                { Name: var name } when string.IsNullOrWhiteSpace(name) => $"service {service.ServiceKey} has no name.",
                { Host: var host } when string.IsNullOrWhiteSpace(host) => $"service '{service.Name}' has no host.",
                { Port: < 1 or > 65535 } => $"service '{service.Name}' has port {service.Port}; a port is 1 to 65535.",
                _ when !keys.Add(service.ServiceKey) => $"service_key {service.ServiceKey} is used twice.",
                _ when !names.Add(service.Name.Trim()) => $"the alias '{service.Name}' is used twice; an alias is unique in this Bridge.",
                _ => null,
            };
            if (problem is not null)
                throw new BridgeConfigurationException(prefix + problem);
        }
    }
}

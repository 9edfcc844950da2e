using System.Text.Json;

namespace VelleTia.Bridge.Hosting;

/// <summary>
/// Which server this machine is enrolled on, and as which bridge, left in the data directory for the
/// installer: a reinstall or upgrade offers the same server instead of asking again.
/// </summary>
/// <remarks>
/// Only a hint: failing to write it never stops enrollment or a connection.
/// </remarks>
public sealed class InstallerServerHint
{
    public const string FileName = "installer-server.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly string _path;

    private InstallerServerHint(string path)
    {
        _path = path;
    }

    public static InstallerServerHint For(BridgePaths paths) => new(Path.Combine(paths.DataRoot, FileName));

    /// <summary>Records the server, and the bridge enrolled on it when known.</summary>
    public void Remember(string serverUrl, Guid? bridgeId) => Write(new Hint(serverUrl, bridgeId));

    /// <summary>Keeps the server but no longer names a bridge: there is no credential any more.</summary>
    public void ForgetBridge()
    {
        var hint = Read();
        if (hint?.BridgeId is not null)
            Write(hint with { BridgeId = null });
    }

    private Hint? Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<Hint>(File.ReadAllText(_path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void Write(Hint hint)
    {
        // Unchanged hints are not rewritten: the service remembers on every new session.
        if (Read() == hint)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(hint, Json));
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read-only data directory leaves the installer without the hint, nothing more.
        }
    }

    private sealed record Hint(string ServerUrl, Guid? BridgeId);
}

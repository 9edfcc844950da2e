using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using VelleTia.Edge.Hosting;
using Microsoft.Extensions.Logging;

namespace VelleTia.Edge.Identity;

/// <summary>
/// Stores the device credential in a file under
/// <see cref="AgentPaths.DataRoot"/>. On Windows the file is protected with
/// <see cref="ProtectedData"/> (DPAPI, machine scope). On Linux the file is
/// owner-only.
/// </summary>
public sealed class ProtectedCredentialStore : IDeviceCredentialStore
{
    public const string FileName = "device.credential";

    private readonly string _path;
    private readonly byte[] _entropy;
    private readonly ILogger<ProtectedCredentialStore> _logger;

    public ProtectedCredentialStore(AgentPaths paths, ILogger<ProtectedCredentialStore> logger)
    {
        _path = Path.Combine(paths.DataRoot, FileName);
        _entropy = paths.Product.CredentialEntropy;
        _logger = logger;
    }

    public DeviceCredential? Read()
    {
        if (!File.Exists(_path))
        {
            // A missing file means the device has not enrolled yet, not an error; an unreadable
            // file throws instead.
            return null;
        }

        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            var json = Unprotect(protectedBytes);
            return JsonSerializer.Deserialize<DeviceCredential>(json);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            // Most likely DPAPI: the file was written by another machine or account.
            _logger.LogError(
                exception,
                "The device credential at {Path} could not be read. "
                + "It was written by another machine or it is corrupt.", _path);
            // Throwing rather than returning null keeps a credential from another machine from
            // being mistaken for no enrolment and silently overwritten.
            throw new DeviceCredentialUnreadableException(_path, exception);
        }
    }

    public void Write(DeviceCredential credential)
    {
        // The data root may not exist on first enrolment; creating it is a no-op when it already
        // does.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

        var json = JsonSerializer.SerializeToUtf8Bytes(credential);
        var protectedBytes = Protect(json);

        // Write to a temporary file and move it into place so a crash while the
        // credential is being written cannot leave a truncated file.
        var temporaryPath = _path + ".tmp";
        File.WriteAllBytes(temporaryPath, protectedBytes);
        // The mode is set on the temporary file before the move, so the credential never appears
        // at its final path with default permissions.
        Restrict(temporaryPath);
        // The move replaces any existing credential in one step; on the same volume readers see
        // either the old or the new file, never a mix.
        File.Move(temporaryPath, _path, overwrite: true);

        _logger.LogInformation("Device credential for {DeviceId} stored at {Path}.", credential.DeviceId, _path);
    }

    public void Clear()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        // Clearing an absent credential returns early, so it is idempotent and logs only when
        // something was removed.
        File.Delete(_path);
        _logger.LogWarning("Device credential at {Path} was cleared.", _path);
    }

    private byte[] Protect(byte[] json)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the JSON is stored as plain bytes; only the owner-only file mode set by
            // Restrict guards it.
            return json;
        }

        return ProtectWithDpapi(json);
    }

    private byte[] Unprotect(byte[] stored)
    {
        if (!OperatingSystem.IsWindows())
        {
            return stored;
        }

        return UnprotectWithDpapi(stored);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private byte[] ProtectWithDpapi(byte[] json)
    {
        // Machine scope lets any account on this machine decrypt, so the product entropy is what
        // separates agent and bridge credentials.
        return ProtectedData.Protect(json, _entropy, DataProtectionScope.LocalMachine);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private byte[] UnprotectWithDpapi(byte[] stored)
    {
        // Throws CryptographicException when the bytes came from another machine or another
        // entropy; Read turns that into DeviceCredentialUnreadableException.
        return ProtectedData.Unprotect(stored, _entropy, DataProtectionScope.LocalMachine);
    }

    private static void Restrict(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // On Windows the content is protected with DPAPI.
            return;
        }

        // Owner read and write only (0600); group and others get no access.
        File.SetUnixFileMode(
            path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}

/// <summary>The stored credential cannot be read on this machine or account.</summary>
public sealed class DeviceCredentialUnreadableException : Exception
{
    public DeviceCredentialUnreadableException(string path, Exception inner)
        : base(
            $"The device credential at {path} could not be decrypted or parsed. "
            + "It was most likely written by a different machine (DPAPI keys do not travel) "
            + "or by a different service account. Delete the file to enrol this machine again.",
            inner)
    {
    }
}

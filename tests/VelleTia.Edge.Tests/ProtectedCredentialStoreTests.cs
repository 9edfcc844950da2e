/*
 * Round-trips a device credential through the store in a temporary data root. The store is empty
 * before writing and equal after. Outside Windows the file is readable and writable only by its
 * owner. A corrupt file throws instead of reading as absent, and Clear empties the store.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelleTia.Edge.Hosting;
using VelleTia.Edge.Identity;

namespace VelleTia.Edge.Tests;

public class ProtectedCredentialStoreTests
{
    [Fact]
    public void CredentialRoundTripsInAnOwnerOnlyFileAndRefusesACorruptOne()
    {
        var paths = AgentPaths.ForCurrentPlatform(EdgeProduct.Bridge, Directory.CreateTempSubdirectory().FullName);
        var store = new ProtectedCredentialStore(paths, NullLogger<ProtectedCredentialStore>.Instance);
        var file = Path.Combine(paths.DataRoot, ProtectedCredentialStore.FileName);
        var credential = new DeviceCredential("device-1", "s3cret", DeviceCredential.FingerprintOf("CODE"));

        Assert.Null(store.Read());
        store.Write(credential);
        Assert.Equal(credential, store.Read());
        // The padded code " CODE " still matches the fingerprint taken from "CODE".
        Assert.True(store.Read()!.CameFrom(" CODE "));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));

        // Unfinished JSON must be reported as unreadable, not treated as no credential.
        File.WriteAllText(file, "{");
        Assert.Throws<DeviceCredentialUnreadableException>(store.Read);
        store.Clear();
        Assert.Null(store.Read());
    }
}

/*
 * Contract for reading, saving and clearing the persisted device credential.
 */
namespace VelleTia.Edge.Identity;

/// <summary>Persists the device credential.</summary>
public interface IDeviceCredentialStore
{
    DeviceCredential? Read();

    void Write(DeviceCredential credential);

    void Clear();
}

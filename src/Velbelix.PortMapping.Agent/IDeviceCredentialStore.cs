namespace Velbelix.PortMapping.Agent;

public interface IDeviceCredentialStore
{
    Task<DeviceCredential?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(DeviceCredential credential, CancellationToken cancellationToken);
}

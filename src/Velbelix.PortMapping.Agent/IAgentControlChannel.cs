namespace Velbelix.PortMapping.Agent;

public interface IAgentControlChannel
{
    Task RunAsync(DeviceCredential credential, CancellationToken cancellationToken);
}

using Velbelix.PortMapping.Shared;
using Microsoft.Extensions.Options;
using System.Net.Sockets;

namespace Velbelix.PortMapping.Agent;

public sealed class AgentMappingRelay
{
    private readonly IOptions<AgentOptions> options;
    private readonly ILogger<AgentMappingRelay> logger;

    public AgentMappingRelay(IOptions<AgentOptions> options, ILogger<AgentMappingRelay> logger)
    {
        this.options = options;
        this.logger = logger;
    }

    public async Task RunAsync(MappingCommand command, CancellationToken cancellationToken)
    {
        try
        {
            using var target = new TcpClient();
            await target.ConnectAsync(command.TargetHost, command.TargetPort, cancellationToken);
            logger.LogInformation("Mapping {MappingId} connected to {TargetHost}:{TargetPort} for relay leg {SessionId}",
                command.MappingId, command.TargetHost, command.TargetPort, command.SessionId);
            await TunnelRelay.JoinAsync(target.GetStream(), new Uri(options.Value.ServerUrl).Host, options.Value.RelayPort, command.SessionId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Mapping relay leg {SessionId} ended", command.SessionId);
        }
    }
}

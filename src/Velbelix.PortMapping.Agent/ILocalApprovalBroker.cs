namespace Velbelix.PortMapping.Agent;

public interface ILocalApprovalBroker
{
    Task<LocalApprovalResponse> RequestAsync(LocalApprovalPrompt prompt, CancellationToken cancellationToken);
    Task StartApprovedSessionAsync(LocalApprovalPrompt prompt, CancellationToken cancellationToken);
}

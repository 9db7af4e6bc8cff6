using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.Agent;

public sealed record LocalApprovalResponse(bool Approved, RemoteCapability GrantedCapabilities);

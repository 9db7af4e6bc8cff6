namespace Velbelix.PortMapping.Shared;

public sealed record AgentControlEnvelope(
    int ProtocolVersion,
    string Type,
    string MessageId,
    object? Payload = null);

public sealed record MappingCommand(
    Guid SessionId,
    Guid MappingId,
    string TargetHost,
    int TargetPort);

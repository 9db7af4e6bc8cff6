/*
 * Immutable record summarizing one machine; GroupId and LastSeenUtc may be null.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record MachineSummary(
    Guid Id,
    string DisplayName,
    string HostName,
    Guid? GroupId,
    bool Online,
    DateTimeOffset? LastSeenUtc,
    string AgentVersion);

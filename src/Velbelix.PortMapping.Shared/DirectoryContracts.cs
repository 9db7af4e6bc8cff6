/*
 * Immutable records: read-only machine and mapping lists, and a session id to stop.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record DirectoryResponse(
    IReadOnlyList<MachineSummary> Machines,
    IReadOnlyList<MappingSummary> Mappings);

public sealed record StopTunnelRequest(Guid SessionId);

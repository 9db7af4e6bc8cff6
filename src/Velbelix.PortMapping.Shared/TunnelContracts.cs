/*
 * Immutable request and response records for creating tunnels, reporting tunnel status and sending
 * agent heartbeats.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record CreateTunnelRequest(Guid MachineId, Guid MappingId);

/// <summary>
/// Message defaults to null, so callers may leave it out; these records compare by value.
/// </summary>
public sealed record CreateTunnelResponse(
    Guid SessionId,
    TunnelState State,
    DateTimeOffset ExpiresAtUtc,
    string? Message = null);

public sealed record TunnelStatusResponse(
    Guid SessionId,
    TunnelState State,
    string? Message = null);

public sealed record AgentHeartbeatRequest(
    Guid MachineId,
    string HostName,
    string OsVersion,
    string AgentVersion,
    DateTimeOffset SentAtUtc);

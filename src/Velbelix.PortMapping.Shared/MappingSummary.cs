/*
 * Immutable record summarizing one port mapping, with its target host, port, mode and tunnel
 * state.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record MappingSummary(
    Guid Id,
    Guid MachineId,
    string Name,
    MappingProtocol Protocol,
    string TargetHost,
    int TargetPort,
    MappingMode Mode,
    MappingApplicationType ApplicationType,
    TunnelState State);

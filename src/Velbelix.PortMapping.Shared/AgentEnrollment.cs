/*
 * Immutable records: an enrollment key plus host details, and a reply with two ids and a token.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record AgentEnrollmentRequest(
    string EnrollmentKey,
    string HostName,
    string OsVersion,
    string AgentVersion,
    string DeviceFingerprint);

public sealed record AgentEnrollmentResponse(
    Guid MachineId,
    Guid DeviceId,
    string DeviceToken);

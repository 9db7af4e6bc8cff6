/*
 * Declares immutable positional records for remote session requests and decisions, device
 * registrations and admin users; as records, each compares by value across all its fields.
 */
namespace Velbelix.PortMapping.Shared;

/// <summary>
/// UnattendedProof is optional and defaults to null, so callers can omit it.
/// </summary>
public sealed record RemoteSessionRequest(
    Guid RequestId,
    string DeviceCode,
    string OperatorDisplayName,
    RemoteCapability RequestedCapabilities,
    RemoteAccessMode AccessMode,
    string? UnattendedProof = null);

public sealed record RemoteSessionDecision(
    Guid RequestId,
    bool Approved,
    RemoteCapability GrantedCapabilities,
    DateTimeOffset ExpiresAtUtc,
    string? Message = null);

/// <summary>
/// RelayTicket is nullable, so a result may carry no ticket.
/// </summary>
public sealed record RemoteSessionDecisionResult(string? RelayTicket);

public sealed record UserDeviceRegistration(
    string DeviceCode,
    string DisplayName,
    RemoteCapability AllowedCapabilities,
    bool UnattendedAccessEnabled);

public sealed record CreateAdminUserRequest(
    string UserName,
    string DisplayName,
    AdminRole Role,
    Guid? ResellerId,
    string? InitialPassword);

public sealed record AdminUserSummary(
    Guid Id,
    string UserName,
    string DisplayName,
    AdminRole Role,
    Guid? ResellerId,
    bool Enabled,
    DateTimeOffset CreatedAtUtc);

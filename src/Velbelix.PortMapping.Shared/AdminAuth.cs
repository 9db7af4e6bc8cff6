/*
 * Immutable records: login credentials with a device name, and a token reply with an expiry.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record AdminLoginRequest(
    string UserName,
    string Password,
    string DeviceName);

public sealed record AdminLoginResponse(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    string? DeviceCredential = null);

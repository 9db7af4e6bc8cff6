/*
 * Holds the enums, constants and data-only records that describe machine access: how organization
 * units are typed, how and over which protocol a port mapping runs, which states a tunnel passes
 * through, and what a remote session may do. The records for agent access keys carry values only
 * and have no behaviour. Each enum member has an explicit number, so the numbers, not the names,
 * are what a stored or compared value depends on.
 */
namespace Velbelix.PortMapping.Shared;

public enum OrganizationUnitType
{
    Company = 1,
    Branch = 2,
    Group = 3,
    Department = 4,
    Custom = 5
}

public enum MappingMode
{
    /// <summary>
    /// Disabled is 0, so a MappingMode left at its default value means the mapping is off.
    /// </summary>
    Disabled = 0,
    Always = 1,
    OnDemand = 2,
    Schedule = 3
}

public enum MappingProtocol
{
    Tcp = 1,
    Udp = 2
}

public enum MappingApplicationType
{
    Custom = 0,
    Rdp = 1,
    Ssh = 2,
    Http = 3,
    Https = 4,
    WinBox = 5,
    Vnc = 6,
    MsSql = 7,
    PostgreSql = 8,
    MySql = 9
}

public enum TunnelState
{
    /// <summary>
    /// Stopped is 0, the default value of the enum, so an uninitialized state reads as stopped.
    /// </summary>
    Stopped = 0,
    StartRequested = 1,
    Starting = 2,
    AgentReady = 3,
    ClientReady = 4,
    Active = 5,
    StopRequested = 6,
    Stopping = 7,
    Error = 8,
    Expired = 9
}

/// <summary>
/// Each capability occupies its own bit, so several combine with bitwise OR; for example ViewScreen
/// | ControlInput is 1 | 2 = 3, and None (0) means no capability at all.
/// </summary>
[Flags]
public enum RemoteCapability
{
    None = 0,
    ViewScreen = 1 << 0,
    ControlInput = 1 << 1,
    BrowseFiles = 1 << 2,
    Terminal = 1 << 3,
    Camera = 1 << 4,
    Microphone = 1 << 5,
    Speakers = 1 << 6
}

public enum RemoteAccessMode
{
    LocalConfirmation = 1,
    Unattended = 2
}

public static class ProtocolVersions
{
    public const int Current = 1;
}

public static class ProtocolHeaders
{
    /// <summary>
    /// Header name for carrying the application key, kept as one constant so every caller uses the
    /// same spelling.
    /// </summary>
    public const string ApplicationKey = "X-VELBELIX-Application-Key";
}

public sealed record CreateAgentAccessKeyRequest(Guid OrganizationUnitId, string? Name,
    DateTimeOffset? ExpiresAtUtc, int MaxActivations, bool Reusable);

public sealed record AgentAccessKeySummary(Guid Id, Guid ResellerId, Guid OrganizationUnitId,
    string Name, DateTimeOffset CreatedAtUtc, DateTimeOffset? ExpiresAtUtc, int MaxActivations,
    int ActivationCount, bool Reusable, bool Revoked);

/// <summary>
/// Pairs the stored summary of a new key with its plain-text value.
/// </summary>
public sealed record CreateAgentAccessKeyResponse(AgentAccessKeySummary Key, string PlainTextKey);

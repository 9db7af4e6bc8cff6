/*
 * Immutable, value-compared records carrying admin data: installer creation, web login, user
 * enabling, the signed-in principal, resellers and organization units.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record CreateAdminInstallerRequest(Guid UserId, string ServerAddress, int ApiPort, int RelayPort);

public sealed record WebAdminLoginRequest(string UserName, string Password);

public sealed record SetAdminUserEnabledRequest(bool Enabled);

public sealed record AdminPrincipal(Guid UserId, string UserName, AdminRole Role, Guid? ResellerId);

public sealed record ResellerSummary(Guid Id, string Name, bool Enabled);

/// <summary>
/// ParentId is nullable, while ResellerId is always set.
/// </summary>
public sealed record OrganizationUnitSummary(Guid Id, Guid ResellerId, Guid? ParentId, OrganizationUnitType Type, string Name, bool Enabled);

/// <summary>
/// No ResellerId is carried here.
/// </summary>
public sealed record CreateOrganizationUnitRequest(Guid? ParentId, OrganizationUnitType Type, string Name);

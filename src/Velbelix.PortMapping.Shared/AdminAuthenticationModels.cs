/*
 * Declares the role levels an administrator account can hold, numbered from one.
 */
namespace Velbelix.PortMapping.Shared;

public enum AdminRole
{
    Administrator = 1,
    Reseller = 2,
    SuperAdmin = 3
}

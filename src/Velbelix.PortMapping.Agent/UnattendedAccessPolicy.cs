using Velbelix.PortMapping.Shared;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text.Json;

namespace Velbelix.PortMapping.Agent;

public sealed class UnattendedAccessPolicy
{
    private const RemoteCapability LocalConfirmationOnly = RemoteCapability.Camera | RemoteCapability.Microphone;
    private readonly IOptions<AgentOptions> options;
    private readonly ILogger<UnattendedAccessPolicy> logger;

    public UnattendedAccessPolicy(IOptions<AgentOptions> options, ILogger<UnattendedAccessPolicy> logger)
    {
        this.options = options;
        this.logger = logger;
    }

    public bool TryAuthorize(string password, RemoteCapability requested, out RemoteCapability granted)
    {
        granted = RemoteCapability.None;
        var path = options.Value.MachineSettingsPath;
        if (!File.Exists(path))
        {
            logger.LogWarning("Unattended access refused: no machine settings at {Path}", path);
            return false;
        }
        using var settings = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = settings.RootElement;
        if (!root.GetProperty("UnattendedAccessEnabled").GetBoolean())
        {
            logger.LogWarning("Unattended access refused: it is turned off on this machine");
            return false;
        }
        var salt = Convert.FromBase64String(root.GetProperty("PasswordSalt").GetString() ?? string.Empty);
        var hash = Convert.FromBase64String(root.GetProperty("PasswordHash").GetString() ?? string.Empty);
        if (!CryptographicOperations.FixedTimeEquals(HashPassword(password, salt), hash))
        {
            logger.LogWarning("Unattended access refused: wrong access password");
            return false;
        }
        var allowed = (RemoteCapability)root.GetProperty("AllowedCapabilities").GetInt32();
        granted = requested & allowed & ~LocalConfirmationOnly;
        return true;
    }

    public static byte[] HashPassword(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

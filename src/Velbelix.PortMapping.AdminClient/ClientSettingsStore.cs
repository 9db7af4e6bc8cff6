/*
 * Loads and saves the admin client's connection settings as JSON and keeps the application key
 * encrypted for the current Windows user. Load reads the per-user settings file first and falls
 * back to appsettings.json beside the executable. If neither file exists or parsing fails, it
 * returns built-in defaults. Save always writes the per-user file, so after the first save that
 * file shadows appsettings.json on later loads.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velbelix.PortMapping.AdminClient;

public sealed record ClientOptions(string ServerAddress, int ApiPort, int RelayPort, string ApplicationKey, string RecordingFolder)
{
    /// <summary>
    /// A bare host gains the https scheme. With https, port 443 is the scheme default, so
    /// Uri.ToString leaves it out, and TrimEnd removes the trailing slash.
    /// </summary>
    public string ServerUrl
    {
        get
        {
            var address = ServerAddress.Trim();
            if (!address.Contains("://", StringComparison.Ordinal))
                address = "https://" + address;
            return new UriBuilder(address) { Port = ApiPort }.Uri.ToString().TrimEnd('/');
        }
    }
}

public sealed class ClientSettingsStore
{
    private static readonly string UserSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELBELIX", "PortMapping", "client.settings.json");

    public ClientOptions Load()
    {
        var path = File.Exists(UserSettingsPath) ? UserSettingsPath : Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path))
            return Defaults();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var client = document.RootElement.GetProperty("Client");
            // ServerUrl, as Save writes it, holds host and port together. A URL without an
            // explicit port counts as default and maps to 443, while an explicit port is kept.
            var uri = new Uri(client.GetProperty("ServerUrl").GetString() ?? "https://localhost:5001");
            var relayPort = client.TryGetProperty("RelayPort", out var relay) ? relay.GetInt32() : 7443;
            var recording = client.TryGetProperty("RecordingFolder", out var recordingElement) ? recordingElement.GetString() : null;
            var protectedKey = client.TryGetProperty("ProtectedApplicationKey", out var protectedElement) ? protectedElement.GetString() : null;
            var plainKey = client.TryGetProperty("ApplicationKey", out var plainElement) ? plainElement.GetString() : null;
            // The encrypted key wins when it decrypts to a non-empty string. Otherwise the plain
            // ApplicationKey is used, and an absent key becomes empty.
            return new(uri.Host, uri.IsDefaultPort ? 443 : uri.Port, relayPort, Unprotect(protectedKey) is { Length: > 0 } key ? key : plainKey ?? string.Empty, recording ?? Defaults().RecordingFolder);
        }
        catch (Exception)
        {
            // Any failure, such as a missing Client section or a value of the wrong type, discards
            // the whole file and returns defaults instead of partial values.
            return Defaults();
        }
    }

    public void Save(ClientOptions options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsPath)!);
        File.WriteAllText(UserSettingsPath, JsonSerializer.Serialize(new { Client = new { options.ServerUrl, options.RelayPort, options.RecordingFolder, ProtectedApplicationKey = Protect(options.ApplicationKey) } }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static ClientOptions Defaults()
        => new("remote.vendor.example", 443, 7443, string.Empty, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "VELBELIX REMOTE DSK"));

    /// <summary>
    /// DPAPI in CurrentUser scope means only the same Windows user can decrypt the stored value. An
    /// empty key is stored as an empty string.
    /// </summary>
    private static string? Protect(string value)
        => string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private static string? Unprotect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        // Data from another user or machine, or malformed Base64, yields an empty string, which
        // makes Load fall back to the plain key.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return string.Empty; }
    }
}

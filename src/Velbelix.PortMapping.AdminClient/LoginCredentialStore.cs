/*
 * Keeps one saved user name and password for the current Windows user in a single file under local
 * application data. The login is stored as JSON encrypted with DPAPI at user scope. Save
 * overwrites the file. Load turns a missing, undecryptable or malformed file into null. Clear
 * deletes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velbelix.PortMapping.AdminClient;

public sealed record SavedLogin(string UserName, string Password);

public sealed class LoginCredentialStore
{
    /// <summary>
    /// Extra entropy is passed to both Protect and Unprotect, so changing it makes existing files
    /// fail to decrypt and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VELBELIX.PortMapping.AdminClient.Login.v1");
    private static readonly string CredentialPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELBELIX", "PortMapping", "login.credential");

    public void Save(SavedLogin login)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialPath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(login);
        File.WriteAllBytes(CredentialPath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }

    public SavedLogin? Load()
    {
        if (!File.Exists(CredentialPath))
            return null;
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(CredentialPath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedLogin>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(CredentialPath))
            File.Delete(CredentialPath);
    }
}

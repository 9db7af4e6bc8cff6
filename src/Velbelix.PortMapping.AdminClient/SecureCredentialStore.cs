/*
 * Stores a single token string for the current Windows user in one file, encrypted with DPAPI at
 * user scope so only that account can decrypt it. Save replaces any earlier token. Load returns
 * null when the file is missing or fails to decrypt, and Clear deletes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Velbelix.PortMapping.AdminClient;

public sealed class SecureCredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VELBELIX.PortMapping.AdminClient.v1");
    private static readonly string CredentialPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELBELIX", "PortMapping", "client.credential");

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialPath)!);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CredentialPath, protectedBytes);
    }

    public string? Load()
    {
        if (!File.Exists(CredentialPath))
            return null;
        try
        {
            var clearText = ProtectedData.Unprotect(File.ReadAllBytes(CredentialPath), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clearText);
        }
        catch (CryptographicException)
        {
            // A file written by another account or with different entropy is treated as having no
            // saved token.
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(CredentialPath))
            File.Delete(CredentialPath);
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Slicinator.Services;

/// <summary>
/// Keeps API keys out of the preferences file: each secret is a file of its own, encrypted with
/// DPAPI for the current Windows user, so another account or machine cannot read it.
/// </summary>
public class ProtectedCredentialStore
{
    private readonly string _directory;

    public ProtectedCredentialStore(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Slicinator",
            "credentials");
    }

    /// <summary>
    /// Null when no secret is stored under the name. Virtual so that a test can supply a key on a
    /// system without DPAPI.
    /// </summary>
    public virtual string? GetSecret(string name)
    {
        var path = GetSecretPath(name);
        if (!File.Exists(path))
        {
            return null;
        }

        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// A blank value deletes the stored secret, so clearing a key box forgets the key.
    /// </summary>
    public void SetSecret(string name, string? value)
    {
        var path = GetSecretPath(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return;
        }

        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, protectedBytes);
    }

    private string GetSecretPath(string name)
    {
        return Path.Combine(_directory, name + ".secret");
    }
}

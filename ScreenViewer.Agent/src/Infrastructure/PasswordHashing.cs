using System.Security.Cryptography;
using System.Text;
using ScreenViewer.Shared.Security;

namespace ScreenViewer.Agent.Infrastructure;

/// <summary>
/// Unattended-password hashes in the "v1$" format the agent configuration recognises:
/// "v1$" followed by Base64 of the 32-byte salt and 32-byte PBKDF2-SHA256 hash from
/// <see cref="Encryption.HashPassword"/>.
/// </summary>
public static class PasswordHashing
{
    public const string Prefix = "v1$";

    public static string HashPassword(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        return Prefix + Convert.ToBase64String(Encryption.HashPassword(password));
    }

    /// <summary>
    /// Checks a password against a stored unattended password. The configuration also accepts a
    /// plaintext value (no "v1$" prefix); that is compared in constant time.
    /// </summary>
    public static bool VerifyPassword(string password, string? stored)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(stored))
        {
            return false;
        }

        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(stored));
        }

        byte[] saltAndHash;
        try
        {
            saltAndHash = Convert.FromBase64String(stored.Substring(Prefix.Length));
        }
        catch (FormatException)
        {
            return false;
        }

        return Encryption.VerifyPassword(password, saltAndHash);
    }
}

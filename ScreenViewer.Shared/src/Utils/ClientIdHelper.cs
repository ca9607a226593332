/*
 * Maps a client identifier to a 3-3-3 digit display string. Inputs already in that shape pass
 * through, and the rest is hashed with SHA-256 so the same input gives the same code.
 * ToInternalFormat returns its argument unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace ScreenViewer.Shared.Utils;

public static class ClientIdHelper
{
    public static string ToDisplayFormat(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return "";

        // Already 11 chars with dashes at position 3 and 7
        if (clientId.Length == 11 && clientId[3] == '-' && clientId[7] == '-')
            return clientId;

        // Strip legacy AGT- prefix if present
        var core = clientId;
        // Only values longer than 13 characters lose the prefix, so the stripped core keeps at
        // least ten characters; shorter AGT- values are hashed whole.
        if (clientId.StartsWith("AGT-") && clientId.Length > 13)
            core = clientId[4..];

        // SHA-256 stable hash → 9 digits → 3-3-3 format
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(core));
        // The first four hash bytes, read in machine byte order, give an unsigned value reduced to
        // 0..999,999,999; D9 pads with zeros, so 42 becomes 000000042 and displays as 000-000-042.
        var num = BitConverter.ToUInt32(hash, 0) % 1_000_000_000;
        var digits = num.ToString("D9");
        return $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
    }

    public static string ToInternalFormat(string clientId) => clientId;
}

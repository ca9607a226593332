/*
 * Derives a stable ID of nine digits in three dash-separated groups by hashing the machine GUID
 * joined with the TPM ID, or a fixed placeholder when there is none. It also checks strings
 * against that 11-character shape, so the same inputs always give the same ID.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ScreenViewer.Shared.Security;

public static class ClientIdGenerator
{
    /// <summary>
    /// Generates a stable 9-digit client ID from Machine GUID and optional TPM unique ID.
    /// </summary>
    public static string GenerateClientId(string machineGuid, string? tpmUniqueId = null)
    {
        var seed = machineGuid + ":" + (tpmUniqueId ?? "no-tpm");

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // The first 8 hash bytes are read as a ulong and reduced to 0..999,999,999. For example,
        // 12,345,678 pads to "012345678" and is returned as 012-345-678.
        var value = BitConverter.ToUInt64(hash, 0) % 1_000_000_000;
        var digits = value.ToString("D9");
        return $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
    }

    public static bool IsValidClientId(string clientId)
    {
        if (string.IsNullOrEmpty(clientId) || clientId.Length != 11)
            return false;

        if (clientId[3] != '-' || clientId[7] != '-')
            return false;

        var digits = clientId.Replace("-", "");
        return digits.Length == 9 && digits.All(char.IsDigit);
    }
}

/*
 * Derives and checks a resume proof: an HMAC-SHA256 over a JSON string array of a fixed label plus
 * the client, shell, challenge and connection identifiers, keyed by a 32-byte secret carried as
 * hex. NewSecret produces the shared secret, Create signs the five values, and Verify recomputes
 * the proof and compares it in constant time.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenViewer.Shared.Utils;

public static class AiShellReconnectProof
{
    /// <summary>
    /// The 32 random bytes become a 64-character uppercase hex string, the only length Create
    /// accepts after decoding.
    /// </summary>
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public static string Create(string secret, string clientId, string shellId,
        string challenge, string connectionId)
    {
        var key = Convert.FromHexString(secret);
        if (key.Length != 32) throw new ArgumentException("Invalid reconnect secret.");
        // Serializing an array rather than concatenating keeps field boundaries unambiguous, so
        // moving characters between, for example, shellId and challenge changes the payload.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            "ScreenViewer.AiShell.Resume.v1",
            clientId, shellId, challenge, connectionId
        });
        return Convert.ToHexString(HMACSHA256.HashData(key, payload));
    }

    public static bool Verify(string secret, string clientId, string shellId,
        string challenge, string connectionId, string? proof)
    {
        // A 32-byte HMAC in hex is 64 characters, so null or any other length fails here before
        // decoding; hex case does not matter because both sides are compared as bytes.
        if (proof?.Length != 64) return false;
        try
        {
            var expected = Convert.FromHexString(Create(secret, clientId, shellId,
                challenge, connectionId));
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(proof), expected);
        }
        catch (FormatException)
        {
            // Non-hex proof or secret text raises FormatException, and a secret of the wrong
            // decoded length raises ArgumentException from Create; both count as a failed proof.
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

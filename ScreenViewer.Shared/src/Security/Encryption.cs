/*
 * Provides PBKDF2-SHA256 password hashing with the salt stored ahead of the hash, random 32-byte
 * session keys, and AES-GCM encryption whose output carries its own nonce and tag. EncryptAesGcm
 * and DecryptAesGcm share one byte layout, nonce (12) then ciphertext then tag (16), so each
 * reverses the other under the same key. HashPassword and VerifyPassword likewise share a
 * salt-then-hash layout.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ScreenViewer.Shared.Security;

public static class Encryption
{
    /// <summary>
    /// Hash password for storage (PBKDF2).
    /// </summary>
    public static byte[] HashPassword(string password, byte[]? salt = null)
    {
        // VerifyPassword always reads the first 32 bytes as the salt, so only a 32-byte salt can
        // be verified later.
        salt ??= RandomNumberGenerator.GetBytes(32);

        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
        var hash = pbkdf2.GetBytes(32);

        var result = new byte[salt.Length + hash.Length];
        Buffer.BlockCopy(salt, 0, result, 0, salt.Length);
        Buffer.BlockCopy(hash, 0, result, salt.Length, hash.Length);
        return result;
    }

    /// <summary>
    /// Verify password with stored salt hash
    /// </summary>
    public static bool VerifyPassword(string password, byte[] hash)
    {
        // A stored value must hold 32 salt bytes plus 32 hash bytes; any bytes past 64 are
        // ignored.
        if (hash.Length < 64) return false;

        var salt = new byte[32];
        var storedHash = new byte[32];

        Buffer.BlockCopy(hash, 0, salt, 0, 32);
        Buffer.BlockCopy(hash, 32, storedHash, 0, 32);

        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
        var computed = pbkdf2.GetBytes(32);

        // The comparison takes the same time however many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(storedHash, computed);
    }

    /// <summary>
    /// Generate random 256-bit session key
    /// </summary>
    public static byte[] GenerateSessionKey()
    {
        return RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>
    /// Encrypt data with AES-256-GCM
    /// </summary>
    public static byte[] EncryptAesGcm(byte[] plaintext, byte[] key, byte[]? nonce = null)
    {
        // The nonce is written into the output, so the decrypting side needs only the key.
        nonce ??= RandomNumberGenerator.GetBytes(12);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];

        using var aesGcm = new AesGcm(key, tag.Length);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // For example, 100 plaintext bytes produce 12 + 100 + 16 = 128 output bytes.
        var result = new byte[nonce.Length + ciphertext.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, result, nonce.Length, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, nonce.Length + ciphertext.Length, tag.Length);

        return result;
    }

    /// <summary>
    /// Decrypt data with AES-256-GCM
    /// </summary>
    public static byte[] DecryptAesGcm(byte[] encryptedData, byte[] key)
    {
        // 28 bytes is the size of an encrypted empty message.
        if (encryptedData.Length < 12 + 16)
            throw new ArgumentException("Invalid encrypted data length");

        var nonce = new byte[12];
        var tag = new byte[16];
        var ciphertext = new byte[encryptedData.Length - 28];

        Buffer.BlockCopy(encryptedData, 0, nonce, 0, 12);
        Buffer.BlockCopy(encryptedData, 12, ciphertext, 0, ciphertext.Length);
        Buffer.BlockCopy(encryptedData, 12 + ciphertext.Length, tag, 0, 16);

        var plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, tag.Length);
        // This throws when the tag does not match, as with a wrong key or altered bytes, so no
        // unauthenticated plaintext is returned.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return plaintext;
    }
}

/*
 * Produces random uppercase-alphanumeric session passwords from a cryptographic random source, and
 * checks that an unattended-access password meets length and character-class rules.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ScreenViewer.Shared.Security;

public static class PasswordGenerator
{
    private const string PasswordChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static string GenerateSessionPassword(int length = 8)
    {
        using var rng = RandomNumberGenerator.Create();
        var builder = new StringBuilder(length);

        for (int i = 0; i < length; i++)
        {
            var bytes = new byte[4];
            rng.GetBytes(bytes);
            var value = BitConverter.ToUInt32(bytes, 0);
            // Each character takes a fresh 32-bit random value reduced modulo the 36-symbol
            // alphabet.
            builder.Append(PasswordChars[(int)(value % PasswordChars.Length)]);
        }

        return builder.ToString();
    }

    public static bool ValidateUnattendedPassword(string password, int minLength = 12)
    {
        if (string.IsNullOrEmpty(password) || password.Length < minLength)
            return false;

        bool hasUpper = password.Any(char.IsUpper);
        bool hasLower = password.Any(char.IsLower);
        bool hasDigit = password.Any(char.IsDigit);
        // Any character that is neither a letter nor a digit counts as special, including a space.
        // For example, "Abcdefgh123!" passes at the default minimum of 12.
        bool hasSpecial = password.Any(c => !char.IsLetterOrDigit(c));

        return hasUpper && hasLower && hasDigit && hasSpecial;
    }
}

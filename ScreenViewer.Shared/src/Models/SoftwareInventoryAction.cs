/*
 * Checks a request to update or uninstall one installed program, and builds the ID that points to
 * that program. Create hashes scope, user SID, registry view and key name into 64 lowercase hex
 * characters. IsValid then requires the SoftwareId to be an ID of that shape, along with length,
 * timeout and scope rules.
 */
using System.Globalization;

namespace ScreenViewer.Shared.Models;

/// <summary>
/// Identifies an inventory entry and the action to take on it.
/// </summary>
public class SoftwareInventoryAction
{
    public string Action { get; set; } = "update";
    public string SoftwareId { get; set; } = "";
    public string InstallScope { get; set; } = "";
    public string? UserSid { get; set; }
    public string Name { get; set; } = "";
    public string? ExpectedVersion { get; set; }
    public string? ExpectedPublisher { get; set; }
    public int TimeoutSeconds { get; set; } = 1800;

    /// <summary>
    /// The default instance fails this check, because its empty SoftwareId is not 64 hex
    /// characters. TimeoutSeconds must be 60 to 7200 inclusive, so the default of 1800 passes.
    /// </summary>
    public bool IsValid()
    {
        if (Action is not ("update" or "uninstall") ||
            !SoftwareInstallationIdentity.IsValidId(SoftwareId) ||
            InstallScope is not ("machine" or "user") ||
            string.IsNullOrWhiteSpace(Name) ||
            Name.Length > 300 ||
            ExpectedVersion?.Length > 100 ||
            ExpectedPublisher?.Length > 200 ||
            TimeoutSeconds is < 60 or > 7200)
        {
            return false;
        }

        // Machine scope must carry no SID. User scope needs a SID that passes
        // IsInteractiveUserSid.
        return InstallScope == "machine"
            ? UserSid is null
            : SoftwareInstallationIdentity.IsInteractiveUserSid(UserSid);
    }
}

public static class SoftwareInstallationIdentity
{
    public static bool IsInteractiveUserSid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100)
            return false;

        var parts = value.Split('-');
        // For example, "S-1-5-21-10-20-30-1001" splits into eight parts with the 5/21 prefix, and
        // its last four parts parse as unsigned numbers, so it passes. NumberStyles.None rejects
        // empty parts and signs.
        return parts.Length == 8 &&
               parts[0].Equals("S", StringComparison.OrdinalIgnoreCase) &&
               parts[1] == "1" &&
               ((parts[2] == "5" && parts[3] == "21") || (parts[2] == "12" && parts[3] == "1")) &&
               parts.Skip(4).All(part =>
                   uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    public static string Create(string scope, string? userSid, string registryView, string keyName)
    {
        if (scope is not ("machine" or "user") ||
            string.IsNullOrWhiteSpace(keyName) ||
            keyName.Contains('\0') ||
            registryView is not ("32" or "64" or "shared") ||
            (scope == "user" && !IsInteractiveUserSid(userSid)) ||
            (scope == "machine" && (userSid is not null || registryView == "shared")))
        {
            throw new ArgumentException("Invalid software installation identity");
        }

        // Upper-casing the SID and key name makes the ID ignore their case. Joining on "\0", which
        // keyName may not contain, stops two different part lists from giving the same joined
        // string. For example, machine, no SID, "64" and "App" join to "machine\0\064\0APP" before
        // hashing.
        var parts = new[] { scope, userSid?.ToUpperInvariant() ?? "", registryView, keyName.ToUpperInvariant() };
        var joined = string.Join("\0", parts);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Uri.IsHexDigit also accepts uppercase letters, so the check passes IDs that Create would not
    /// produce.
    /// </summary>
    public static bool IsValidId(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);
}

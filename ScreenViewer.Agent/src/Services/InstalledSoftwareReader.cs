using System.Globalization;
using System.Security.Principal;
using Microsoft.Win32;
using ScreenViewer.Shared.Models;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace ScreenViewer.Agent.Services;

/// <summary>Reads a bounded, side-effect-free Windows uninstall catalogue.</summary>
internal static class InstalledSoftwareReader
{
    internal const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Order and dedup come from ReadEntries; this call only strips each entry down to its program.
    /// </summary>
    public static List<InstalledProgram> Read(InstalledSoftwareScope scope) =>
        // Public projection deliberately hides the internal source metadata.
        ReadEntries(scope).Select(entry => entry.Program).ToList();

    // Internal metadata that we deliberately do not project into the
    // generic app contract.
    internal static List<Entry> ReadEntries(InstalledSoftwareScope scope)
    {
        var entries = new List<Entry>();
        // A 64-bit OS is read through both views so that 32-bit machine installs under the
        // redirected node are found too. Dedup later folds user entries seen twice, because their
        // identity ignores the view.
        foreach (RegistryView view in Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : [RegistryView.Registry32])
        {
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            // Machine entries are read for every scope except CurrentUser.
            if (scope != InstalledSoftwareScope.CurrentUser)
                entries.AddRange(ReadHiveEntries(localMachine, "machine", null, view));

            // CurrentUser reads the calling process's own hive; LoadedUsers reads every
            // interactive hive loaded under HKEY_USERS.
            if (scope == InstalledSoftwareScope.CurrentUser)
            {
                using var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                using var identity = WindowsIdentity.GetCurrent();
                var sid = identity.User?.Value;
                // An absent SID becomes an empty string so the same filter decides it as for
                // loaded hives, and only interactive user SIDs are read.
                if (IsInteractiveUserSid(sid ?? ""))
                    entries.AddRange(ReadHiveEntries(currentUser, "user", sid, view));
            }
            else if (scope == InstalledSoftwareScope.LoadedUsers)
            {
                using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, view);
                // Service and other non-interactive SIDs under HKEY_USERS are filtered out before
                // any hive is opened.
                foreach (var sid in users.GetSubKeyNames().Where(IsInteractiveUserSid))
                {
                    // A signed-out, corrupt, or policy-protected hive is not a PC failure.
                    try
                    {
                        using var hive = users.OpenSubKey(sid);
                        if (hive is not null)
                            entries.AddRange(ReadHiveEntries(hive, "user", sid, view));
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                    { continue; }
                }
            }
        }
        // Atomic snapshot: never add counts from architectures or principals.
        return entries
            .DistinctBy(p => p.Program.SoftwareId)
            .OrderBy(p => p.Program.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static bool IsInteractiveUserSid(string value) =>
        SoftwareInstallationIdentity.IsInteractiveUserSid(value);

    /// <summary>
    /// With no install scope, SoftwareId stays null, so these results carry no identity.
    /// </summary>
    internal static List<InstalledProgram> ReadHive(RegistryKey hive) =>
        ReadHiveEntries(hive, null, null, hive.View).Select(entry => entry.Program).ToList();

    /// <summary>
    /// installScope is "machine", "user" or null; sid is null for machine entries. One unreadable
    /// subkey is skipped without losing the rest.
    /// </summary>
    internal static List<Entry> ReadHiveEntries(RegistryKey hive, string? installScope, string? sid, RegistryView view)
    {
        var values = new List<Entry>();
        using var uninstall = hive.OpenSubKey(UninstallPath);
        // A hive without an uninstall key yields an empty list rather than an error.
        if (uninstall is null) return values;

        foreach (var key in uninstall.GetSubKeyNames())
        {
            try
            {
                using var item = uninstall.OpenSubKey(key);
                // An entry without a non-blank string DisplayName is not listed, and no identity
                // is built for it.
                if (item?.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name)) continue;
                var program = new InstalledProgram
                {
                    Name = name,
                    Version = item.GetValue("DisplayVersion") as string,
                    Publisher = item.GetValue("Publisher") as string,
                    InstallLocation = item.GetValue("InstallLocation") as string,
                    InstallScope = installScope,
                    UserSid = sid,
                    // Machine scope is architecture-isolated. User scope is
                    // architecture-neutral by design, so same-SID hives from
                    // different app views are ownership aliases, not two
                    // installations. Operators may still intentionally install
                    // one architecture globally and another for one user.
                    SoftwareId = installScope is not null
                        ? SoftwareInstallationIdentity.Create(installScope, sid, installScope == "user" ? "shared" : view == RegistryView.Registry64 ? "64" : "32", key)
                        : null
                };
                // Read before the removal flags are checked, which may clear it.
                var quiet = item.GetValue("QuietUninstallString") as string;
                // Windows Installer products and an explicit quiet string are
                // mechanically distinct; present and valid means silent command.
                Guid? productCode = item.GetValue("WindowsInstaller") is int wi && wi == 1 && Guid.TryParse(key, out var parsed) ? parsed : null;
                // A validly quiet command remains silent even if Windows
                // Installer metadata is also present.
                if ((item.GetValue("NoRemove") is int remove && remove != 0) ||
                    (item.GetValue("SystemComponent") is int sc && sc != 0))
                { quiet = null; productCode = null; }
                // Silent removal needs either a Windows Installer product code or a non-blank
                // quiet command; NoRemove or SystemComponent has already cleared both, so such
                // entries always report false.
                program.CanUninstallSilently = productCode is not null || !string.IsNullOrWhiteSpace(quiet);
                // Only an exact yyyyMMdd string such as 20240131 is taken; any other form leaves
                // the date unset.
                if (DateTime.TryParseExact(item.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    program.InstallDate = date;
                // EstimatedSize is an invariant DWORD in KiB. Invalid or
                // extreme metadata is simply unknown, never a failed asset.
                if (long.TryParse(Convert.ToString(item.GetValue("EstimatedSize"), CultureInfo.InvariantCulture), out var kibibytes) &&
                    kibibytes >= 0 && kibibytes <= 9_007_199_254_740_991L)
                    program.EstimatedSize = kibibytes * 1024L;
                // The quiet command and product code travel only in the entry, not in the public
                // program record.
                values.Add(new Entry(program, view, key, quiet, productCode));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // Corrupt or policy-protected entry: skip only that item.
                continue;
            }
        }
        return values;
    }

    /// <summary>
    /// KeyName is the uninstall subkey name, which is also the product GUID for Windows Installer
    /// entries.
    /// </summary>
    internal sealed record Entry(InstalledProgram Program, RegistryView View, string KeyName, string? QuietUninstallCommand, Guid? ProductCode);
}

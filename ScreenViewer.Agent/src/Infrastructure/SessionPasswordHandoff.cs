/*
 * Passes one session's password between processes through a single JSON file in the machine-wide
 * application data folder. TryWrite stores the session id, the trimmed password and the UTC
 * creation time, replacing any earlier entry; on Windows the new file's access is limited to the
 * current account, SYSTEM and the administrators. TryConsume deletes the file after a successful
 * read and accepts entries up to 10 minutes old, while TryRead leaves the file in place and
 * accepts them for 24 hours. A wrong session id, an expired entry, an empty password or unreadable
 * JSON deletes the file, so the single slot never holds a stale entry past a failed read.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Infrastructure;

internal static class SessionPasswordHandoff
{
    /// <summary>
    /// Maximum age for TryConsume's one-time read.
    /// </summary>
    private static readonly TimeSpan HandoffTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Maximum age for TryRead, which can be repeated while the file stays in place.
    /// </summary>
    private static readonly TimeSpan SharedStateTtl = TimeSpan.FromHours(24);
    private const string HandoffFileName = "session-handoff.json";

    public static bool TryWrite(uint sessionId, string password, ILogger logger)
    {
        // Null, empty and whitespace-only passwords are rejected before anything touches the disk,
        // so a stored password is never empty after trimming.
        if (string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        try
        {
            var path = GetHandoffPath();
            // The path always has a parent folder, which justifies the null-forgiving operator.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var payload = new SessionPasswordHandoffData
            {
                SessionId = sessionId,
                Password = password.Trim(),
                CreatedUtc = DateTime.UtcNow,
            };

            var json = JsonSerializer.Serialize(payload);
            if (OperatingSystem.IsWindows())
            {
                WriteProtected(path, json);
                return true;
            }

            // Off Windows the file gets the platform's default permissions.
            File.WriteAllText(path, json);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to write session password handoff file.");
            return false;
        }
    }

    public static bool TryConsume(uint sessionId, ILogger logger, out string? password)
    {
        return TryReadCore(sessionId, logger, deleteAfterRead: true, HandoffTtl, out password);
    }

    public static bool TryRead(uint sessionId, ILogger logger, out string? password)
    {
        return TryReadCore(sessionId, logger, deleteAfterRead: false, SharedStateTtl, out password);
    }

    private static bool TryReadCore(uint sessionId, ILogger logger, bool deleteAfterRead, TimeSpan maxAge, out string? password)
    {
        password = null;
        var path = GetHandoffPath();
        // A missing file returns false without logging or deleting anything.
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            var payload = JsonSerializer.Deserialize<SessionPasswordHandoffData>(json);
            if (payload is null || string.IsNullOrWhiteSpace(payload.Password))
            {
                DeleteHandoff(path, logger);
                return false;
            }

            // An entry for another session is removed; for example, if session 3 reads first, a
            // handoff written for session 2 is lost.
            if (payload.SessionId != sessionId)
            {
                DeleteHandoff(path, logger);
                return false;
            }

            // Example: an entry 11 minutes old is rejected and deleted by TryConsume but still
            // accepted by TryRead.
            if (DateTime.UtcNow - payload.CreatedUtc > maxAge)
            {
                DeleteHandoff(path, logger);
                return false;
            }

            password = payload.Password;
            if (deleteAfterRead)
            {
                DeleteHandoff(path, logger);
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to read session password handoff file.");
            // A file that fails to read or parse is deleted, so the same failure does not repeat
            // on the next call.
            DeleteHandoff(path, logger);
            return false;
        }
    }

    private static void DeleteHandoff(string path, ILogger logger)
    {
        try
        {
            // File.Delete does not throw when the file is already gone; other failures such as a
            // lock are logged only at debug level.
            File.Delete(path);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to delete session password handoff file.");
        }
    }

    /// <summary>
    /// The machine-wide folder lets every local user read what it holds, so the file is created
    /// anew with rights for this account alone (the session's user, elevated or not), SYSTEM and
    /// the administrators.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void WriteProtected(string path, string json)
    {
        var security = new FileSecurity();
        // Turns off inheritance, so the folder's broader read access is not copied onto the file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        using (var identity = WindowsIdentity.GetCurrent())
        {
            // For a Windows token, User is the account SID, which is why it is marked non-null.
            foreach (var sid in new[] { identity.User!, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
            }
        }

        // The access list passed to Create only takes effect on a newly created file, so any
        // existing file is removed first.
        File.Delete(path);
        // FileShare.None keeps other processes from opening the file while it is being written.
        using var stream = new FileInfo(path).Create(FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security);
        // GetBytes adds no byte-order mark, which File.ReadAllText reads back as UTF-8.
        stream.Write(Encoding.UTF8.GetBytes(json));
    }

    private static string GetHandoffPath()
    {
        // CommonApplicationData is shared by every account on the machine, so every session
        // resolves the same path.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ScreenViewer",
            "Agent");

        return Path.Combine(dir, HandoffFileName);
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so the JSON property names match these
    /// property names exactly.
    /// </summary>
    private sealed class SessionPasswordHandoffData
    {
        public uint SessionId { get; set; }
        public string Password { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
    }
}

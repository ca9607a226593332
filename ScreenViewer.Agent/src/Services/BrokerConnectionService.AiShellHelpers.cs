/*
 * Static helpers behind the AI shell requests of the broker connection: they report how elevated
 * the agent process is, mask secrets in text before it leaves, build failed upload replies, read
 * process output up to a byte cap, and validate absolute Windows paths, hashes and command IDs.
 * Zip extraction checks every entry against the destination folder before writing it. Process and
 * file cleanup swallow errors so they can run in failure paths. None of the helpers share state,
 * so they can be called in any order.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    private static AiShellPrivilegeInfo GetAiShellPrivilegeInfo()
    {
        // Every capability flag set below follows this one elevation check, whatever the group
        // lookup finds.
        var isAdministrator = IsCurrentProcessElevated();
        var adminGroupState = "unknown";
        var integrityLevel = "unknown";
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var hasAdminGroup = identity.Groups?.Contains(administratorsSid) == true;
            // A process that is not elevated but still finds the Administrators SID among its
            // groups is labelled "deny-only"; without that SID it is "not-member".
            adminGroupState = isAdministrator ? "enabled" : hasAdminGroup ? "deny-only" : "not-member";

            if (identity.IsSystem)
            {
                integrityLevel = "system";
            }
            else if (isAdministrator)
            {
                integrityLevel = "high";
            }
            else
            {
                integrityLevel = "medium";
            }
        }
        catch
        {
            // If reading the Windows identity throws, the elevation result is still trusted and
            // only the unknown fields fall back to "unknown".
            adminGroupState = isAdministrator ? "enabled" : "unknown";
            integrityLevel = isAdministrator ? "high" : "unknown";
        }

        return new AiShellPrivilegeInfo
        {
            IsAdministrator = isAdministrator,
            AdminGroupState = adminGroupState,
            CurrentIntegrityLevel = integrityLevel,
            CanRestartServices = isAdministrator,
            CanBindLowPorts = isAdministrator,
            CanModifyFirewall = isAdministrator,
            ElevationRequiredMessage = isAdministrator ? null : "This action requires elevated bridge; restart bridge as administrator."
        };
    }
    private static string RedactSensitiveText(string value, IEnumerable<string> callerRedactions)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var redacted = value;
        // Masks the value after any key whose name contains SECRET, TOKEN, PASSWORD, PWD or
        // API_KEY, e.g. "DB_PASSWORD = abc;x" becomes "DB_PASSWORD=***;x", since the spaces around
        // the separator are dropped and the value stops at whitespace, ';', '&' or '|'.
        redacted = Regex.Replace(
            redacted,
            @"(?i)\b([A-Z0-9_\-]*(?:SECRET|TOKEN|PASSWORD|PASSWD|PWD|API[_-]?KEY|CLIENT[_-]?SECRET)[A-Z0-9_\-]*)\b\s*([:=])\s*([^\s;&|]+)",
            "$1$2***");
        // Handles JSON-style pairs such as "token": "abc", keeping both quotes so the JSON stays
        // well formed.
        redacted = Regex.Replace(
            redacted,
            "(?i)(\"?(?:client_secret|secret|token|password|db_password|entra_client_secret|api_key)\"?\\s*:\\s*\")([^\"]+)(\")",
            "$1***$3");
        // Catches connection-string parts like "Pwd=a b c;" whose values contain spaces that the
        // first pass stops at, masking everything up to ';' or the line end.
        redacted = Regex.Replace(
            redacted,
            "(?i)\\b(Password|Pwd)\\s*=\\s*([^;\\r\\n]+)",
            "$1=***");

        if (callerRedactions != null)
        {
            // Caller-supplied secrets are replaced as exact, case-sensitive substrings after the
            // pattern passes; blank entries and duplicates are skipped.
            foreach (var secret in callerRedactions.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal))
                redacted = redacted.Replace(secret, "***", StringComparison.Ordinal);
        }

        return redacted;
    }

    private static AiShellUploadResponse AiShellUploadFailed(ManagementRequest request, string error)
    {
        // The ShellId comes from whichever upload request type was given, Sequence only from a
        // chunk and Path only from a start; any other request gets empty or zero values.
        return new AiShellUploadResponse
        {
            ClientId = request.ClientId,
            CommandId = request.CommandId,
            ShellId = request switch
            {
                AiShellUploadStartRequest start => start.ShellId,
                AiShellUploadChunkRequest chunk => chunk.ShellId,
                AiShellUploadFinishRequest finish => finish.ShellId,
                _ => string.Empty
            },
            Sequence = request is AiShellUploadChunkRequest uploadChunk ? uploadChunk.Sequence : 0,
            Path = request is AiShellUploadStartRequest uploadStart ? uploadStart.Path : string.Empty,
            Success = false,
            ErrorMessage = error
        };
    }

    internal static async Task<LimitedTextResult> ReadLimitedTextAsync(StreamReader reader, int maxBytes)
    {
        var buffer = new char[4096];
        var builder = new StringBuilder();
        long totalBytes = 0;
        var keptBytes = 0;
        var truncated = false;

        while (true)
        {
            // The stream is always read to its end, even after the cap is reached, so that
            // totalBytes reports the full output size.
            var read = await reader.ReadAsync(buffer, 0, buffer.Length);
            if (read <= 0)
                break;

            var text = new string(buffer, 0, read);
            // Byte counts are the UTF-8 size of the decoded characters, not of the raw stream
            // bytes.
            var byteCount = Encoding.UTF8.GetByteCount(text);
            totalBytes += byteCount;

            // Once the cap is full, later chunks are only counted and marked as truncated.
            if (keptBytes >= maxBytes)
            {
                truncated = true;
                continue;
            }

            var remaining = maxBytes - keptBytes;
            if (byteCount <= remaining)
            {
                builder.Append(text);
                keptBytes += byteCount;
                continue;
            }

            // A chunk that overflows is cut at the byte cap: with maxBytes 10, 8 kept and a 5-byte
            // chunk, remaining is 2, so 2 bytes are decoded and appended and keptBytes becomes 10.
            truncated = true;
            var bytes = Encoding.UTF8.GetBytes(text);
            var prefix = Encoding.UTF8.GetString(bytes, 0, remaining);
            builder.Append(prefix);
            keptBytes = maxBytes;
        }

        return new LimitedTextResult(builder.ToString(), totalBytes, truncated);
    }

    private static string ResolveWindowsPath(string? path, bool requireDirectory, bool allowMissingLeaf = false)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("Path is required.");

        var normalized = path.Trim();
        if (normalized.Length != path.Length)
            throw new InvalidOperationException("Path must not start or end with whitespace.");
        if (normalized.Contains('"') || normalized.Contains('\r') || normalized.Contains('\n'))
            throw new InvalidOperationException("Path contains unsupported characters.");

        // Only "X:\" or "X:/" forms pass here, so drive-relative paths such as "C:file" are
        // rejected.
        var drivePath = normalized.Length >= 3 && char.IsLetter(normalized[0]) && normalized[1] == ':' && (normalized[2] == '\\' || normalized[2] == '/');
        var uncPath = normalized.StartsWith(@"\\", StringComparison.Ordinal);
        if (!drivePath && !uncPath)
            throw new InvalidOperationException("Use an absolute Windows path, for example C:\\Temp\\file.txt.");

        string full;
        try
        {
            // Normalizes the path and resolves ".." parts, e.g. "C:\Temp\..\x.txt" becomes
            // "C:\x.txt".
            full = Path.GetFullPath(normalized);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Invalid path: {ex.Message}");
        }

        if (requireDirectory)
        {
            if (!Directory.Exists(full))
                throw new InvalidOperationException($"Working directory does not exist: {full}");
            return full;
        }

        if (!allowMissingLeaf)
        {
            // A path ending in a separator, or a bare root such as "C:\", has an empty file name
            // and is rejected unless allowMissingLeaf is set.
            if (string.IsNullOrWhiteSpace(Path.GetFileName(full)))
                throw new InvalidOperationException("Path must include a file or folder name.");
        }

        return full;
    }

    private static void ValidateCleanDestination(string path)
    {
        var normalized = path.Trim().TrimEnd('\\', '/');
        // "C:\" trims to "C:", which is exactly two characters and is refused.
        if (normalized.Length == 2 && char.IsLetter(normalized[0]) && normalized[1] == ':')
            throw new InvalidOperationException("Refusing to clean a drive root.");
        // "\\server\share\" splits into two parts and is refused, while "\\server\share\dir" has
        // three and is allowed; only backslashes count as separators in this split.
        if (normalized.StartsWith(@"\\", StringComparison.Ordinal) && normalized.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length <= 2)
            throw new InvalidOperationException("Refusing to clean a UNC share root.");
    }

    private static void ExtractZipSafely(string zipPath, string destinationPath)
    {
        var destinationFull = Path.GetFullPath(destinationPath);
        // The trailing separator stops a sibling such as "C:\out2" from matching the prefix
        // "C:\out".
        var destinationPrefix = destinationFull.EndsWith(Path.DirectorySeparatorChar)
            ? destinationFull
            : destinationFull + Path.DirectorySeparatorChar;

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Each entry is resolved to a full path before anything is written, so ".." entries
            // are caught by the check below; any entries extracted before a throw stay on disk.
            var targetFull = Path.GetFullPath(Path.Combine(destinationFull, entry.FullName));
            if (!targetFull.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(targetFull, destinationFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Zip entry escapes destination: {entry.FullName}");
            }

            // An entry with an empty Name is a folder entry and only creates the folder.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(targetFull);
                continue;
            }

            var targetDir = Path.GetDirectoryName(targetFull);
            if (!string.IsNullOrWhiteSpace(targetDir))
                Directory.CreateDirectory(targetDir);

            // Existing files at the target are overwritten.
            entry.ExtractToFile(targetFull, overwrite: true);
        }
    }

    private static async Task<string> ComputeSha256FileAsync(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 128, useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream);
        // The hash comes out as 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool IsValidSha256Hex(string value)
    {
        var normalized = value.Trim();
        // Surrounding whitespace is ignored and either hex case is accepted.
        return normalized.Length == 64 && normalized.All(Uri.IsHexDigit);
    }

    private static bool IsSafeAiShellCommandId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
            return false;

        // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII ones.
        return value.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_');
    }

    private static string QuoteProcessArgument(string value)
    {
        // Embedded double quotes are escaped, and the backslashes before a quote or before the
        // closing quote are doubled, as the Windows argument parser reads them.
        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // A trailing backslash is doubled so it does not escape the closing quote: a b\ becomes "a
        // b\\".
        return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }

    private static string AppendLine(string text, string line)
    {
        if (string.IsNullOrEmpty(text))
            return line + Environment.NewLine;
        // The result always ends in a newline, and one is added first if the text did not already
        // end in one.
        return text.EndsWith(Environment.NewLine, StringComparison.Ordinal)
            ? text + line + Environment.NewLine
            : text + Environment.NewLine + line + Environment.NewLine;
    }

    internal static void TryKillProcessTree(Process process)
    {
        try
        {
            // The whole child tree is killed; errors are ignored, for example when the process
            // exits between the check and the kill.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
                // best-effort
        }
    }

    private static void TryDeleteFile(string? path)
    {
        try
        {
            // Missing files and null or blank paths are no-ops, and delete errors are ignored.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
                // best-effort
        }
    }

    /// <summary>
    /// Normalize client IDs for comparison: strip dashes and spaces, trim whitespace.
    /// Handles variations like "123-456-789" vs "123456789" and " 123456789 ".
    /// </summary>
    private static string NormalizeAiShellClientId(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // Spaces are already gone by the time Trim runs, so it only strips other leading or
        // trailing whitespace such as tabs, and inner tabs remain.
        return value.Replace("-", "", StringComparison.Ordinal)
                     .Replace(" ", "", StringComparison.Ordinal)
                     .Trim();
    }
}

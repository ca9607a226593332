using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// File access below the protected schedule root. On Windows the root is limited to SYSTEM and
/// Administrators; every path must stay inside the root and no existing component below it may be
/// a reparse point (junction or symbolic link).
/// </summary>
internal sealed class WindowsUpdateScheduleStorage
{
    private readonly string _root;

    public WindowsUpdateScheduleStorage(string protectedRoot)
    {
        _root = Path.GetFullPath(protectedRoot).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Null when the file does not exist.
    /// </summary>
    public FileStream? OpenRead(string path)
    {
        var full = Validate(path);
        if (!Directory.Exists(_root)) return null;
        CheckComponents(full);
        try
        {
            var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (!ExistsWithoutReparsePoint(full))
            {
                stream.Dispose();
                throw new IOException("The Windows Update schedule file was replaced by a link.");
            }
            return stream;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    public FileStream OpenWrite(string path, FileMode mode)
    {
        var full = Validate(path);
        EnsureRoot();
        CheckComponents(full);
        return new FileStream(full, mode, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// False for a missing path as well as for one that is a reparse point.
    /// </summary>
    public static bool ExistsWithoutReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    private string Validate(string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Windows Update schedule files must stay inside the protected directory.");
        return full;
    }

    /// <summary>
    /// The root and every existing directory between it and the file must be plain directories,
    /// and an existing file must not be a link.
    /// </summary>
    private void CheckComponents(string full)
    {
        if (Directory.Exists(_root) && !ExistsWithoutReparsePoint(_root))
            throw new UnauthorizedAccessException("The Windows Update schedule directory is a reparse point.");
        // ProgramData lets standard users create folders, so a root someone else made first is
        // not trusted.
        if (OperatingSystem.IsWindows() && Directory.Exists(_root) && !IsOwnedByAdministrators(_root))
            throw new UnauthorizedAccessException("The Windows Update schedule directory is not owned by SYSTEM or Administrators.");
        for (var current = Path.GetDirectoryName(full); current is not null && current.Length > _root.Length; current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current) && !ExistsWithoutReparsePoint(current))
                throw new UnauthorizedAccessException("The Windows Update schedule path contains a reparse point.");
        }
        if ((File.Exists(full) || Directory.Exists(full)) && !ExistsWithoutReparsePoint(full))
            throw new UnauthorizedAccessException("The Windows Update schedule file is a reparse point.");
    }

    private void EnsureRoot()
    {
        if (!Directory.Exists(_root))
        {
            Directory.CreateDirectory(_root);
            if (OperatingSystem.IsWindows()) Protect(_root);
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsOwnedByAdministrators(string directory)
    {
        var owner = new DirectoryInfo(directory).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        return owner is not null &&
               (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
    }

    [SupportedOSPlatform("windows")]
    private static void Protect(string directory)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        new DirectoryInfo(directory).SetAccessControl(security);
    }
}

/// <summary>
/// The broker-facing side of the schedule queue: adding a schedule and attaching the schedule
/// history to an update list.
/// </summary>
internal sealed class WindowsUpdateScheduleCommands
{
    private readonly WindowsUpdateScheduleStore _store;
    private readonly Func<bool> _isElevated;
    private readonly ILogger _logger;

    public WindowsUpdateScheduleCommands(WindowsUpdateScheduleStore store, Func<bool> isElevated, ILogger logger)
    {
        _store = store;
        _isElevated = isElevated;
        _logger = logger;
    }

    /// <summary>
    /// A history that cannot be read leaves Schedules null and explains why in ScheduleError; the
    /// update list itself still goes out.
    /// </summary>
    public void AttachHistory(WindowsUpdateListResponse response)
    {
        try
        {
            response.Schedules = _store.ReadHistory(out var warning);
            response.ScheduleError = warning;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Cannot read Windows Update schedule history");
            response.ScheduleError = $"Cannot read scheduled updates: {ex.Message}";
        }
    }

    /// <summary>
    /// Only the elevated agent may queue installs. A repeated command id returns the schedule it
    /// created the first time.
    /// </summary>
    public WindowsUpdateScheduleResponse Schedule(WindowsUpdateScheduleRequest request)
    {
        if (!_isElevated())
            return new WindowsUpdateScheduleResponse { Success = false, ErrorMessage = "Scheduling Windows updates requires the elevated agent service." };

        var updateIds = (request.UpdateIds ?? new List<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!request.InstallAll && updateIds.Count == 0)
            return new WindowsUpdateScheduleResponse { Success = false, ErrorMessage = "No updates selected" };

        var scheduledUtc = request.ScheduledUtc.Kind == DateTimeKind.Local
            ? request.ScheduledUtc.ToUniversalTime()
            : DateTime.SpecifyKind(request.ScheduledUtc, DateTimeKind.Utc);
        try
        {
            var stored = _store.Add(new ScheduledWindowsUpdate
            {
                ScheduleId = Guid.NewGuid().ToString("N"),
                CommandId = string.IsNullOrWhiteSpace(request.CommandId) ? null : request.CommandId,
                ScheduledUtc = scheduledUtc,
                UpdateIds = updateIds,
                InstallAll = request.InstallAll,
                AllowReboot = request.AllowReboot,
                SearchOnline = request.SearchOnline,
                ManagementJobRunId = request.ManagementJobRunId,
                ManagementJobRunItemId = request.ManagementJobRunItemId,
                Status = "Scheduled"
            });
            _logger.LogInformation("[Agent] Windows updates scheduled {ScheduleId} at {ScheduledUtc:o}", stored.ScheduleId, stored.ScheduledUtc);
            return new WindowsUpdateScheduleResponse { Success = true, ScheduleId = stored.ScheduleId, ScheduledUtc = stored.ScheduledUtc };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            _logger.LogError(ex, "Cannot store Windows Update schedule");
            return new WindowsUpdateScheduleResponse { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Runs at most one scheduled install at a time across agent processes: it holds the store's
/// installation lease, claims the earliest due schedule under the monitor lease and hands it to the
/// installer.
/// </summary>
internal sealed class WindowsUpdateInstallationCoordinator
{
    private readonly WindowsUpdateScheduleStore _store;

    public WindowsUpdateInstallationCoordinator(WindowsUpdateScheduleStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Returns without installing when another process holds the installation lease or nothing is
    /// due. The install delegate is expected to record the result in the store.
    /// </summary>
    public async Task RunNextScheduledAsync(DateTime utcNow, WindowsUpdateScheduleStore.MonitorLease monitor,
        Func<ScheduledWindowsUpdate, CancellationToken, Task> install, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var installLease = _store.TryAcquireInstallationLease();
        if (installLease is null) return;
        var next = _store.ClaimNextDue(utcNow, monitor);
        if (next is null) return;
        await install(next, ct);
    }
}

/// <summary>
/// One update's outcome from the installer; ResultCode is the Windows Update operation result
/// (2 succeeded, 3 succeeded with errors, 4 failed, 5 aborted).
/// </summary>
internal sealed record WindowsUpdateItemResult(string UpdateId, int ResultCode, int HResult, bool RebootRequired);

/// <summary>
/// Turns the installer's overall and per-update results into the response the broker and the
/// schedule store read.
/// </summary>
internal static class WindowsUpdateInstallOutcome
{
    private const int Succeeded = 2;
    private const int SucceededWithErrors = 3;

    public static WindowsUpdateInstallResponse Create(int resultCode, int hResult, bool rebootRequired,
        IReadOnlyList<WindowsUpdateItemResult> items, ISet<string>? selectedIds)
    {
        var installed = items.Where(i => i.ResultCode is Succeeded or SucceededWithErrors).ToList();
        var failed = items.Where(i => i.ResultCode is not (Succeeded or SucceededWithErrors))
            .Select(i => i.UpdateId).ToList();
        var response = new WindowsUpdateInstallResponse
        {
            UpdatesAttempted = items.Count,
            UpdatesInstalled = installed.Count,
            FailedUpdateIds = failed,
            RebootRequired = rebootRequired || items.Any(i => i.RebootRequired),
            ResultCode = items.Count == 0 ? "NoApplicableUpdates" : MapResultCode(resultCode),
            Success = items.Count == 0 || resultCode is Succeeded or SucceededWithErrors
        };

        var errors = new List<string>();
        if (items.Count > 0 && !response.Success)
            errors.Add($"Windows Update installation {response.ResultCode} (HRESULT 0x{hResult:X8}).");
        if (failed.Count > 0)
            errors.Add($"Updates not installed: {string.Join(", ", failed)}.");
        // Selected updates the search no longer offers (already installed, awaiting reboot or
        // withdrawn) were never attempted.
        var missing = selectedIds?.Where(id => !items.Any(i => string.Equals(i.UpdateId, id, StringComparison.OrdinalIgnoreCase))).ToList();
        if (missing is { Count: > 0 })
            errors.Add($"Selected updates not applicable: {string.Join(", ", missing)}.");
        response.ErrorMessage = errors.Count == 0 ? null : string.Join(" ", errors);
        return response;
    }

    private static string MapResultCode(int resultCode) => resultCode switch
    {
        0 => "NotStarted",
        1 => "InProgress",
        Succeeded => "Succeeded",
        SucceededWithErrors => "SucceededWithErrors",
        4 => "Failed",
        5 => "Aborted",
        _ => $"Unknown({resultCode})"
    };
}

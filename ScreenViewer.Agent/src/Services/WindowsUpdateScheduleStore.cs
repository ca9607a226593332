/*
 * Persists the queue of scheduled Windows updates as a JSON list. Each change takes the .lock
 * file, re-reads the whole list, changes it and saves it through a temporary file that then
 * replaces the store. Add queues work. ClaimNextDue marks stale Running entries as Interrupted and
 * claims the earliest due entry. Complete records the outcome and prepares a status report, and
 * AcknowledgeReport clears that report once it is delivered. Separate exclusive lock files act as
 * a monitor lease and an installation lease. When a storage object is given, every open goes
 * through it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

internal sealed class WindowsUpdateScheduleStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    /// <summary>
    /// Receives a process id and its start time in UTC ticks, and answers whether that exact
    /// process is still running.
    /// </summary>
    private readonly Func<int, long, bool> _isProcessAlive;
    private readonly WindowsUpdateScheduleStorage? _storage;
    private readonly string? _legacyPath;
    /// <summary>
    /// 8 MiB (8,388,608 bytes) is the limit, checked when reading and again after writing.
    /// </summary>
    private const long MaxStoreBytes = 8 * 1024 * 1024;

    public WindowsUpdateScheduleStore(string path, Func<int, long, bool>? isProcessAlive = null,
        WindowsUpdateScheduleStorage? storage = null, string? legacyPath = null)
    {
        // The path is normalised once, because the lock, lease and temporary file names are all
        // built by appending suffixes to it.
        _path = Path.GetFullPath(path);
        _isProcessAlive = isProcessAlive ?? IsProcessAlive;
        _storage = storage;
        _legacyPath = legacyPath;
    }

    /// <summary>
    /// Uses a dedicated folder under ProgramData for the machine queue. The older agent path is
    /// passed only as a source of read-only history.
    /// </summary>
    internal static WindowsUpdateScheduleStore CreateMachineStore()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var protectedRoot = Path.Combine(programData, "ScreenViewer-WindowsUpdate");
        return new(Path.Combine(protectedRoot, "scheduled-updates.json"), storage: new WindowsUpdateScheduleStorage(protectedRoot),
            legacyPath: Path.Combine(programData, "ScreenViewer", "Agent", "scheduled-updates.json"));
    }

    public List<ScheduledWindowsUpdate> Read()
    {
        using var stream = _storage is null ? OpenExisting(_path) : _storage.OpenRead(_path);
        // A null stream means nothing is stored yet, which OpenExisting returns for a missing file
        // or directory. An empty list results.
        if (stream is null) return [];
        if (stream.Length > MaxStoreBytes)
            throw new InvalidDataException("The Windows Update schedule file exceeds the size limit.");
        var items = JsonSerializer.Deserialize<List<ScheduledWindowsUpdate>>(stream) ??
                    throw new InvalidDataException("The Windows Update schedule file is empty or invalid.");
        // A single null entry, blank ScheduleId or null UpdateIds list rejects the whole file. So
        // do ids that differ only in case, such as "A1" and "a1".
        if (items.Any(i => i is null || string.IsNullOrWhiteSpace(i.ScheduleId) || i.UpdateIds is null) ||
            items.Select(i => i.ScheduleId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != items.Count)
            throw new InvalidDataException("The Windows Update schedule file contains invalid or duplicate entries.");
        return items;
    }

    // Legacy data is exported as untrusted history only. It is never converted
    // back to the machine queue or considered for execution.
    internal List<WindowsUpdateScheduleInfo> ReadHistory(out string? warning)
    {
        // Errors from the protected store are outside the try below, so they propagate instead of
        // becoming a warning.
        var result = Read().Cast<WindowsUpdateScheduleInfo>().ToList();
        warning = null;
        if (_legacyPath is null) return result;
        try
        {
            // Walks from the legacy file's folder up to the root. If any ancestor fails
            // ExistsWithoutReparsePoint, only the protected entries are returned, with no warning.
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(_legacyPath)!); directory is not null; directory = directory.Parent)
            {
                if (!WindowsUpdateScheduleStorage.ExistsWithoutReparsePoint(directory.FullName)) return result;
            }
            if (!WindowsUpdateScheduleStorage.ExistsWithoutReparsePoint(_legacyPath)) return result;
            using var stream = OpenExisting(_legacyPath);
            if (stream is null) return result;
            if (stream.Length > MaxStoreBytes) throw new InvalidDataException("Legacy schedule history exceeds the size limit.");
            var legacy = JsonSerializer.Deserialize<List<WindowsUpdateScheduleInfo>>(stream) ??
                         throw new InvalidDataException("Legacy schedule history is invalid.");
            if (legacy.Count == 0) return result;
            warning = "Older schedules are untrusted history, not queued work. Restart all agent helpers and review before rescheduling.";
            foreach (var item in legacy)
            {
                if (item is null) continue;
                // The original status is copied into the message before it is overwritten with
                // "Needs review".
                item.ErrorMessage = $"Legacy status: {item.Status}. Not executed from unprotected storage; review before rescheduling.";
                item.Status = "Needs review";
                item.UpdateIds ??= [];
                result.Add(item);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            warning = $"Cannot read legacy schedule history: {ex.Message}. Legacy schedules are not executed.";
        }
        return result;
    }

    // Share reads/deletes so monitoring can reclaim the enclosing ProgramData
    // directory, but prevent readers/delete from overlapping with replacement.
    private static FileStream? OpenExisting(string path)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    public ScheduledWindowsUpdate Add(ScheduledWindowsUpdate item)
    {
        using var fileLock = AcquireLock();
        var items = Read();
        // Add is idempotent per CommandId, using an exact case-sensitive match. An item with a
        // blank CommandId is always appended.
        var existing = string.IsNullOrWhiteSpace(item.CommandId)
            ? null
            : items.FirstOrDefault(i => i.CommandId == item.CommandId);
        if (existing is not null) return existing;
        items.Add(item);
        Save(items);
        return item;
    }

    public ScheduledWindowsUpdate? ClaimNextDue(DateTime nowUtc, MonitorLease? monitor = null)
    {
        // A given lease must belong to this store instance and still hold its stream. A store with
        // protected storage refuses to claim without a lease.
        if ((monitor is not null && !monitor.IsValidFor(this)) || (_storage is not null && monitor is null))
            throw new InvalidOperationException("Claiming protected schedules requires this store's active monitor lease.");
        using var fileLock = AcquireLock();
        var items = Read();
        var changed = false;
        var hasRunning = false;
        foreach (var running in items.Where(i => i.Status == "Running"))
        {
            // Without a lease, an entry counts as alive only if its recorded process id and start
            // ticks still match a live process. With a lease, it counts only if this lease claimed
            // it, so entries claimed under an earlier lease become Interrupted.
            var stillInstalling = monitor is null
                ? running.ExecutionProcessId is int pid &&
                  running.ExecutionProcessStartTicks is { } startTicks &&
                  _isProcessAlive(pid, startTicks)
                : running.ExecutionMonitorId == monitor.Id;
            if (stillInstalling)
            {
                // A live Running entry blocks any new claim, so this store keeps at most one
                // installation running.
                hasRunning = true;
                continue;
            }
            running.Status = "Interrupted";
            running.CompletedUtc = nowUtc;
            running.ErrorMessage =
                "The agent stopped during installation or its scheduler was interrupted. Check Windows Update before scheduling another attempt.";
            changed = true;
        }
        // Queueing can be interrupted after CompletedUtc is persisted but before
        // the helper executes it. Surface any unreported completion after restart.
        foreach (var item in items.Where(i =>
                     i.CompletedUtc is not null && i.StatusReportedAtUtc is null && i.PendingStatusReport is null &&
                     IsFinished(i.Status)))
        {
            SetPendingReport(item);
            changed = true;
        }

        // Takes the earliest due Scheduled entry. For example, with entries due at 08:00 and 09:00
        // and now at 10:00, the 08:00 entry is claimed.
        var next = hasRunning ? null : items
            .Where(i => i.Status == "Scheduled" && i.ScheduledUtc <= nowUtc)
            .OrderBy(i => i.ScheduledUtc).FirstOrDefault();
        if (next is not null)
        {
            using var process = Process.GetCurrentProcess();
            next.Status = "Running";
            next.StartedUtc = nowUtc;
            next.ExecutionProcessId = process.Id;
            // The start time is recorded with the id so that a later process reusing the same id
            // is not mistaken for this one.
            next.ExecutionProcessStartTicks = process.StartTime.ToUniversalTime().Ticks;
            // Complete only accepts a caller whose claimed copy carries this token.
            next.ExecutionToken = Guid.NewGuid();
            next.ExecutionMonitorId = monitor?.Id;
            changed = true;
        }
        // The file is rewritten only when something changed.
        if (changed) Save(items);
        return next;
    }

    public void Complete(ScheduledWindowsUpdate claimed, WindowsUpdateInstallResponse result, DateTime nowUtc)
    {
        using var fileLock = AcquireLock();
        var items = Read();
        // Single throws if the entry has been removed since it was claimed.
        var item = items.Single(i => i.ScheduleId == claimed.ScheduleId);
        if (item.Status != "Running" ||
            claimed.ExecutionToken is not { } token || item.ExecutionToken != token)
            throw new InvalidOperationException("This process no longer owns the scheduled update execution.");
        item.CompletedUtc = nowUtc;
        item.UpdatesAttempted = result.UpdatesAttempted;
        item.UpdatesInstalled = result.UpdatesInstalled;
        item.RebootRequired = result.RebootRequired;
        // Example: Success with 3 attempted and 2 installed is confirmed. With 0 installed, or 4
        // installed out of 3 attempted, it is not confirmed and ends as Failed.
        var confirmedInstall = result.Success && result.UpdatesAttempted > 0 && result.UpdatesInstalled > 0 &&
                               result.UpdatesInstalled <= result.UpdatesAttempted;
        // For InstallAll the requested count is 0, so the checks against requested updates never
        // apply.
        var requestedUpdates = item.InstallAll
            ? 0
            : item.UpdateIds.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        item.ErrorMessage = result.ErrorMessage;
        if (result.Success && !confirmedInstall && string.IsNullOrWhiteSpace(item.ErrorMessage))
            item.ErrorMessage = "No valid installation result was confirmed; the schedule cannot be marked completed.";
        if (confirmedInstall && result.UpdatesInstalled < requestedUpdates && string.IsNullOrWhiteSpace(item.ErrorMessage))
            item.ErrorMessage =
                $"Installation was confirmed for {result.UpdatesInstalled} of {requestedUpdates} requested updates.";
        // Checks run in order: Failed first, then CompletedWithErrors, then PendingReboot, then
        // Completed. Example: 3 distinct ids requested, 3 attempted and 2 installed gives
        // CompletedWithErrors, and the message "2 of 3" is used if no error was reported.
        item.Status = !confirmedInstall
            ? "Failed"
            : result.FailedUpdateIds.Count > 0 ||
              result.UpdatesInstalled < result.UpdatesAttempted ||
              result.UpdatesInstalled < requestedUpdates ||
              string.Equals(result.ResultCode, "SucceededWithErrors", StringComparison.OrdinalIgnoreCase)
                ? "CompletedWithErrors"
                : result.RebootRequired
                    ? "PendingReboot"
                    : "Completed";
        // This runs after the status is set, because the report's result is derived from the
        // status.
        SetPendingReport(item);
        Save(items);
    }

    public bool AcknowledgeReport(string scheduleId, Guid reportId, DateTime nowUtc)
    {
        using var fileLock = AcquireLock();
        var items = Read();
        var item = items.SingleOrDefault(i => i.ScheduleId == scheduleId);
        // Each pending report gets a new id. An acknowledgement carrying an older id returns false
        // and leaves the newer report pending.
        if (item?.PendingStatusReport is null || item.StatusReportId != reportId) return false;
        item.PendingStatusReport = null;
        item.StatusReportedAtUtc = nowUtc;
        Save(items);
        return true;
    }

    /// <summary>
    /// Holds the open runner lock file. Its Id is stamped on the entries it claims. Dispose swaps
    /// the stream out atomically, so a second Dispose does nothing and IsValidFor returns false
    /// afterwards.
    /// </summary>
    internal sealed class MonitorLease : IDisposable
    {
        private readonly WindowsUpdateScheduleStore _owner;
        private FileStream? _stream;
        internal Guid Id { get; } = Guid.NewGuid();

        internal MonitorLease(WindowsUpdateScheduleStore owner, FileStream stream)
        {
            _owner = owner;
            _stream = stream;
        }

        internal bool IsValidFor(WindowsUpdateScheduleStore store) => ReferenceEquals(_owner, store) &&
                                                                      _stream is not null;

        public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();
    }

    internal MonitorLease? TryAcquireMonitorLease()
    {
        var lease = TryAcquireExclusiveLease(".runner.lock");
        // Returns null while another holder has the runner lock open.
        return lease is null ? null : new MonitorLease(this, lease);
    }

    internal FileStream? TryAcquireInstallationLease() => TryAcquireExclusiveLease(".install.lock");

    private FileStream? TryAcquireExclusiveLease(string suffix)
    {
        try
        {
            var lockPath = _path + suffix;
            return _storage is null
                ? new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
                : _storage.OpenWrite(lockPath, FileMode.OpenOrCreate);
        }
        // FileShare.None also denies delete, preventing a machine/current-user
        // monitor handoff from overlapping during the Running window.
        // LockViolation may be ERROR_ACCESS_DENIED; decode the stable HRESULT
        // directly instead of relying on the localized exception message.
        catch (IOException exception) when (
            (exception.HResult & 0xffff) is 32 or 33)
        {
            return null;
        }
    }

    private FileStream AcquireLock()
    {
        // A monitor may be waiting for the single-instance installer; treat a
        // bounded file-lock wait as safe idle instead of double-running updates.
        var started = Stopwatch.StartNew();
        // Retries every 50 ms. After 5 seconds the filter no longer matches, and the IOException
        // reaches the caller.
        while (true)
        {
            try
            {
                return _storage is null
                    ? new(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
                    : _storage.OpenWrite(_path + ".lock", FileMode.OpenOrCreate);
            }
            catch (IOException) when (started.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(50);
            }
        }
    }

    private void Save(List<ScheduledWindowsUpdate> items)
    {
        // CreateNew prevents a local hardlink/junction race from steering the
        // temporary write outside the directory checked by WindowsUpdateScheduleStorage.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = _storage is null
                       ? new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)
                       : _storage.OpenWrite(temp, FileMode.CreateNew))
            {
                JsonSerializer.Serialize(stream, items, JsonOptions);
                // An oversized result throws. The finally block then removes the temporary file,
                // and the stored file is left unchanged.
                if (stream.Length > MaxStoreBytes)
                    throw new InvalidDataException("The Windows Update schedule file exceeds the size limit.");
                // The data is flushed to disk before the move, so the replacement file is complete
                // when it takes the store's name.
                stream.Flush(true);
            }
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static void SetPendingReport(ScheduledWindowsUpdate item, string? resultCode = null)
    {
        // An Interrupted entry reports null counts and a null reboot flag, since no result was
        // recorded for it.
        var interrupted = item.Status == "Interrupted";
        item.StatusReportId = Guid.NewGuid();
        item.StatusReportedAtUtc = null;
        item.PendingStatusReport = new()
        {
            LastInstallAtUtc = item.CompletedUtc,
            LastInstallAttempted = interrupted ? null : item.UpdatesAttempted,
            LastInstallInstalled = interrupted ? null : item.UpdatesInstalled,
            LastInstallResult = string.IsNullOrWhiteSpace(resultCode)
                ? item.Status switch
                {
                    "Interrupted" => "Interrupted",
                    "Failed" => "Failed",
                    "CompletedWithErrors" => "SucceededWithErrors",
                    _ => "Succeeded"
                }
                : resultCode,
            LastInstallError = item.ErrorMessage,
            PendingReboot = interrupted ? null : item.RebootRequired,
            ManagementJobRunId = item.ManagementJobRunId,
            ManagementJobRunItemId = item.ManagementJobRunItemId,
            ScheduleId = item.ScheduleId
        };
    }

    private static bool IsFinished(string status) =>
        status is "Completed" or "CompletedWithErrors"
            or "PendingReboot" or "Failed"
            or "Interrupted";

    /// <summary>
    /// An unknown id (ArgumentException) or an exited process (InvalidOperationException) counts as
    /// dead. A Win32Exception, such as being denied access to the start time, counts as alive, so
    /// the entry is not marked Interrupted.
    /// </summary>
    private static bool IsProcessAlive(int pid, long startTicks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return true; }
    }
}

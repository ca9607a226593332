/*
 * Models for installing and scheduling Windows updates and for reporting patch status. Install and
 * schedule requests carry the same update selection: IDs, install-all, reboot and online-search
 * flags. They also carry optional management-job run and item IDs, so results can be linked back
 * to a run. Schedule info tracks one scheduled install from creation to completion. The status
 * reports use only nullable fields so that unread values stay null.
 */
namespace ScreenViewer.Shared.Models;

public class WindowsUpdateScheduleInfo
{
    public string ScheduleId { get; set; } = string.Empty;
    public DateTime ScheduledUtc { get; set; }
    public List<string> UpdateIds { get; set; } = new();
    public bool InstallAll { get; set; }
    public bool AllowReboot { get; set; }
    public bool SearchOnline { get; set; }
    /// <summary>
    /// A free-form string that starts as "Scheduled"; this type does not limit its values.
    /// </summary>
    public string Status { get; set; } = "Scheduled";
    /// <summary>
    /// Stays null until the install starts or finishes.
    /// </summary>
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public string? ErrorMessage { get; set; }
    public int UpdatesAttempted { get; set; }
    public int UpdatesInstalled { get; set; }
    public bool RebootRequired { get; set; }
}

/// <summary>
/// UpdateIds starts as an empty list, and InstallAll is a separate flag beside it.
/// </summary>
public class WindowsUpdateInstallRequest : ManagementRequest
{
    public List<string> UpdateIds { get; set; } = new();
    public bool AllowReboot { get; set; }
    public bool InstallAll { get; set; }
    public bool SearchOnline { get; set; }
    public Guid? ManagementJobRunId { get; set; }
    public Guid? ManagementJobRunItemId { get; set; }
    /// <summary>
    /// Can name an existing schedule from a WindowsUpdateScheduleResponse.
    /// </summary>
    public string? ScheduleId { get; set; }
}

public class WindowsUpdateInstallResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool RebootRequired { get; set; }
    public int UpdatesAttempted { get; set; }
    public int UpdatesInstalled { get; set; }
    /// <summary>
    /// Lists the update IDs that failed, next to the counts of attempted and installed updates.
    /// </summary>
    public List<string> FailedUpdateIds { get; set; } = new();
    public string? ResultCode { get; set; }
}

public class WindowsUpdateScheduleRequest : ManagementRequest
{
    /// <summary>
    /// Stored as UTC by naming only; DateTime itself doesn't enforce the kind.
    /// </summary>
    public DateTime ScheduledUtc { get; set; }
    public List<string> UpdateIds { get; set; } = new();
    public bool AllowReboot { get; set; }
    public bool InstallAll { get; set; }
    public bool SearchOnline { get; set; }
    public Guid? ManagementJobRunId { get; set; }
    public Guid? ManagementJobRunItemId { get; set; }
}

public class WindowsUpdateScheduleResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Null when Success is false and no schedule was made.
    /// </summary>
    public string? ScheduleId { get; set; }
    public DateTime ScheduledUtc { get; set; }
}

public class WindowsUpdateStatusReport
{
    public DateTime? LastScanAtUtc { get; set; }
    public int? PendingCount { get; set; }
    public List<WindowsUpdateInfo>? PendingUpdates { get; set; }
    public bool? PendingReboot { get; set; }
    public DateTime? LastInstallAtUtc { get; set; }
    public int? LastInstallAttempted { get; set; }
    public int? LastInstallInstalled { get; set; }
    public string? LastInstallResult { get; set; }
    public string? LastInstallError { get; set; }
    /// <summary>
    /// The same run and item IDs as the requests, so a report can be matched to the job that caused
    /// it.
    /// </summary>
    public Guid? ManagementJobRunId { get; set; }
    public Guid? ManagementJobRunItemId { get; set; }
    public string? ScheduleId { get; set; }
}

/// <summary>
/// Patch status from other providers, with nullable flags so an unchecked tool reads as null rather
/// than false.
/// </summary>
public class ThirdPartyPatchStatusReport
{
    public DateTime? LastScanAtUtc { get; set; }
    public int? PendingCount { get; set; }
    public bool? PendingReboot { get; set; }
    public string? Provider { get; set; }
    public bool? WingetAvailable { get; set; }
    public bool? ChocoAvailable { get; set; }
}

namespace ScreenViewer.Shared.Models;

/// <summary>
/// A schedule as the agent keeps it in its protected queue: the shared schedule fields plus who
/// claimed the run and the status report still owed to the broker.
/// </summary>
public class ScheduledWindowsUpdate : WindowsUpdateScheduleInfo
{
    /// <summary>Management command that created the schedule; adding the same command again is a no-op.</summary>
    public string? CommandId { get; set; }
    /// <summary>Proof of ownership of a running claim; a reclaimed run gets a new token.</summary>
    public Guid? ExecutionToken { get; set; }
    public int? ExecutionProcessId { get; set; }
    public long? ExecutionProcessStartTicks { get; set; }
    public Guid? ExecutionMonitorId { get; set; }
    public Guid? StatusReportId { get; set; }
    public DateTime? StatusReportedAtUtc { get; set; }
    public WindowsUpdateStatusReport? PendingStatusReport { get; set; }
    public Guid? ManagementJobRunId { get; set; }
    public Guid? ManagementJobRunItemId { get; set; }
}

/*
 * Process-list request plus the replies for starting a management job and polling one of its runs.
 */
namespace ScreenViewer.Shared.Models;

public class ProcessListRequest : ManagementRequest
{
}

/// <summary>
/// JobId and RunId are nullable, so a failed start can leave them unset.
/// </summary>
public class ManagementJobStartResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? JobId { get; set; }
    public Guid? RunId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int TotalTargets { get; set; }
}

/// <summary>
/// Succeeded and Failed are plain counters next to TotalTargets, and every one starts at zero.
/// </summary>
public class ManagementJobRunStatusResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid RunId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int TotalTargets { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

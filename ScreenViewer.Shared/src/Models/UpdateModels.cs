/*
 * Update state, progress for the current attempt, and the result of an update check.
 */
namespace ScreenViewer.Shared.Models;

/// <summary>
/// No explicit values, so Idle is 0 and the default, and Failed is 6.
/// </summary>
public enum UpdateStatus
{
    Idle,
    Checking,
    Downloading,
    Verifying,
    Applying,
    PendingRestart,
    Failed
}

public class UpdateProgress
{
    public UpdateStatus Status { get; set; }
    public string? CurrentVersion { get; set; }
    public string? TargetVersion { get; set; }
    public int ProgressPercent { get; set; }
    /// <summary>
    /// Set to the UTC time at creation, not when the progress changes.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public string? ErrorMessage { get; set; }
}

public class UpdateCheckResponse
{
    /// <summary>
    /// Manifest is nullable and stands apart from this flag.
    /// </summary>
    public bool UpdateAvailable { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public string? ErrorMessage { get; set; }
}

/*
 * Carries a deployment plan, made of a backup root and a list of files, and the outcome of that
 * plan. The outcome can report whether a rollback was attempted, and RollbackSucceeded is
 * nullable, so it can stay unset.
 */
namespace ScreenViewer.Shared.Models;

public sealed class AiShellDeploymentManifest
{
    public string BackupRoot { get; set; } = string.Empty;
    public List<AiShellDeploymentFile> Files { get; set; } = [];
}

public sealed class AiShellDeploymentResult
{
    public bool Success { get; set; }
    public string? FailureKind { get; set; }
    public string? Error { get; set; }
    public string? BackupDirectory { get; set; }
    public bool RollbackAttempted { get; set; }
    public bool? RollbackSucceeded { get; set; }
    public List<AiShellDeploymentFileResult> Files { get; set; } = [];
}

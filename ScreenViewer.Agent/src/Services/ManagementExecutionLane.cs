namespace ScreenViewer.Agent.Services;

/// <summary>
/// Queue a management command runs in: read-only work runs up to four at a time, while changes to
/// the machine and installers each run one at a time.
/// </summary>
internal enum ManagementExecutionLane
{
    ReadOnly = 0,
    Mutating,
    Installer
}

namespace ScreenViewer.Shared.Models;

/// <summary>
/// Numeric values travel on the wire; do not renumber.
/// </summary>
public enum AgentSessionRole
{
    Legacy = 0,
    SessionUser = 1,
    SessionElevated = 2
}

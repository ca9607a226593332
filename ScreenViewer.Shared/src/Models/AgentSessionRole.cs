namespace ScreenViewer.Shared.Models;

/// <summary>
/// Numeric values travel on the wire; do not renumber.
/// </summary>
public enum AgentSessionRole
{
    Legacy = 0,
    SessionUser = 1,
    SessionElevated = 2,

    // Names the agent uses for the same three roles. The full agent (service, console or GUI
    // process) is the legacy role; the session helpers are the user and elevated roles.
    Unknown = Legacy,
    Service = Legacy,
    LocalService = Legacy,
    User = SessionUser,
    Interactive = SessionUser,
    Attended = SessionUser,
    Elevated = SessionElevated
}

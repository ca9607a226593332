namespace ScreenViewer.Agent.Core.Models;

/// <summary>
/// Represents the current status information of the agent for the specific UI.
/// </summary>
public class AgentStatusEventArgs : EventArgs
{
    /// <summary>
    /// Assigned device identifier value.
    /// </summary>
    public string ClientId { get; set; } = "";

    /// <summary>
    /// Assigned session password value.
    /// </summary>
    public string SessionPassword { get; set; } = "";

    /// <summary>
    /// Human-readable or protocol status value.
    /// </summary>
    public string Status { get; set; } = "";

    /// <summary>
    /// Expiration time of the session password.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Whether the connection is active.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// Email address of the connected viewer.
    /// </summary>
    public string? ViewerEmail { get; set; }
}

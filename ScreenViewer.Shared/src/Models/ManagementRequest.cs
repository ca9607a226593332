namespace ScreenViewer.Shared.Models;

/// <summary>
/// Base of every management command the broker sends to an agent.
/// </summary>
public class ManagementRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
}

/// <summary>
/// Acknowledges to the broker that an agent connection took a management command.
/// </summary>
public class ManagementCommandReceipt
{
    public string ClientId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string CommandName { get; set; } = string.Empty;
    public string AgentConnectionId { get; set; } = string.Empty;
    public AgentSessionRole SessionRole { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public class StartApplicationDeployRequest : ApplicationDeployRequest
{
}

public class AiShellUploadChunkRequest : ManagementRequest
{
    public string ShellId { get; set; } = string.Empty;
    public string? DispatchId { get; set; }
    public int Sequence { get; set; }
    public byte[] Data { get; set; } = [];
}

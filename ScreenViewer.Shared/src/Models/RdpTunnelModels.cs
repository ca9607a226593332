/*
 * Tunnel defaults of 1920x1080, 64 KiB chunks and port 3389, plus the status codes.
 */
namespace ScreenViewer.Shared.Models;

public static class RdpTunnelProtocol
{
    public const int DefaultWidth = 1920;
    public const int DefaultHeight = 1080;
    public const int ChunkSizeBytes = 64 * 1024;
    public const int DefaultPort = 3389;
}

public enum RdpTunnelStatus
{
    /// <summary>
    /// Zero is Unknown, so a status that was never set reads as Unknown.
    /// </summary>
    Unknown = 0,
    Ready = 1,
    Disabled = 2,
    Unsupported = 3,
    EnableFailed = 4,
    Error = 5,
}

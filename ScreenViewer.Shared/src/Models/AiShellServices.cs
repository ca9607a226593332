/*
 * Plain data contracts with no behaviour of their own, covering remote shell commands, uploads and
 * cancellation, privilege reports, start responses, RDP tunnel messages and file operations. Every
 * non-nullable string starts as an empty string and every list as an empty list, so a freshly
 * built instance has no null in those members. Requests with a ShellId, DispatchId or
 * PreferElevated flag share those names, and the four RDP tunnel messages all carry the same
 * ClientId, TunnelId and ChannelId triple.
 */
namespace ScreenViewer.Shared.Models
{
    /// <summary>
    /// Names a shell to stop by ShellId, with an optional free-text Reason.
    /// </summary>
    public class ShellStop
    {
        public string ShellId { get; set; } = string.Empty;
        public string? Reason { get; set; }
        public bool PreferElevated { get; set; }
    }

    public class AiShellExecRequest : ManagementRequest
    {
        public string ShellId { get; set; } = string.Empty;
        public string? DispatchId { get; set; }
        public string Command { get; set; } = string.Empty;
        /// <summary>
        /// Command execution defaults to "powershell" with a 120-second timeout unless the caller
        /// overrides them.
        /// </summary>
        public string Shell { get; set; } = "powershell";
        public int TimeoutSeconds { get; set; } = 120;
        /// <summary>
        /// 1048576 is 1024 × 1024, so the default output cap is one mebibyte.
        /// </summary>
        public int MaxOutputBytes { get; set; } = 1048576;
        public bool StrictFailureMode { get; set; }
        /// <summary>
        /// Defaults to true, so the command is not echoed unless the caller sets this to false.
        /// </summary>
        public bool SuppressCommandEcho { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, so callers can add entries to it without creating the list
        /// first.
        /// </summary>
        public List<string> Redact { get; set; } = new();
        public string? Cwd { get; set; }
        public bool PreferElevated { get; set; }
        public bool RunAsAdmin { get; set; }
        public string? RequiredCapability { get; set; }
    }

    public class AiShellPrivilegeInfo
    {
        public bool IsAdministrator { get; set; }
        /// <summary>
        /// These two string states and CurrentIntegrityLevel start as "unknown" rather than null.
        /// </summary>
        public string AdminGroupState { get; set; } = "unknown";
        public string CurrentIntegrityLevel { get; set; } = "unknown";
        public bool CanRestartServices { get; set; }
        public bool CanBindLowPorts { get; set; }
        public bool CanModifyFirewall { get; set; }
        public string? ElevationRequiredMessage { get; set; }
    }

    public class AiShellUploadStartRequest : ManagementRequest
    {
        public string ShellId { get; set; } = string.Empty;
        public string? DispatchId { get; set; }
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// TotalBytes is a long, so upload sizes above int.MaxValue (2,147,483,647 bytes) can still
        /// be stated.
        /// </summary>
        public long TotalBytes { get; set; }
        public string? Sha256 { get; set; }
        public bool ExtractZip { get; set; }
        public bool CleanDestination { get; set; }
        public bool PreferElevated { get; set; }
    }

    public class AiShellUploadFinishRequest : ManagementRequest
    {
        public string ShellId { get; set; } = string.Empty;
        public string? DispatchId { get; set; }
        /// <summary>
        /// Deployment may be null, and the response reports ManifestDeploymentSupported alongside
        /// an optional AiShellDeploymentResult.
        /// </summary>
        public AiShellDeploymentManifest? Deployment { get; set; }
        public bool PreferElevated { get; set; }
    }

    public class AiShellUploadResponse
    {
        public string ClientId { get; set; } = string.Empty;
        public string ShellId { get; set; } = string.Empty;
        public string CommandId { get; set; } = string.Empty;
        public string? DispatchId { get; set; }
        public bool ManifestDeploymentSupported { get; set; }
        public string Path { get; set; } = string.Empty;
        public AiShellDeploymentResult? Deployment { get; set; }
        public int Sequence { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public long BytesWritten { get; set; }
        public string? Sha256 { get; set; }
        public bool Extracted { get; set; }
        public bool CleanDestination { get; set; }
    }

    public class AiShellCancelRequest : ManagementRequest
    {
        public string ShellId { get; set; } = string.Empty;
        /// <summary>
        /// TargetCommandId names the command to cancel, and the response carries its own CommandId.
        /// </summary>
        public string TargetCommandId { get; set; } = string.Empty;
        public bool PreferElevated { get; set; }
    }

    public class AiShellCancelResponse
    {
        public string CommandId { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class FileManagerStartResponse
    {
        /// <summary>
        /// This response and ChatStartResponse have the same three members: a success flag, an
        /// optional error and an optional ActualClientId.
        /// </summary>
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ActualClientId { get; set; }
    }

    public class ChatStartResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ActualClientId { get; set; }
    }

    public class RdpTunnelPrepareResult
    {
        public string ClientId { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        /// <summary>
        /// Status holds the enum's zero value until it is assigned, and IsReady and CanEnable
        /// default to false.
        /// </summary>
        public RdpTunnelStatus Status { get; set; }
        public bool IsReady { get; set; }
        public bool CanEnable { get; set; }
        public string? ErrorMessage { get; set; }
        public string ViewerConnectionId { get; set; } = string.Empty;
    }

    public class RdpTunnelOpenRequest
    {
        public string ClientId { get; set; } = string.Empty;
        public string TunnelId { get; set; } = string.Empty;
        /// <summary>
        /// The same ClientId, TunnelId and ChannelId triple is repeated in the open result, each
        /// data frame and the close message.
        /// </summary>
        public string ChannelId { get; set; } = string.Empty;
    }

    public class RdpTunnelOpenResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string ClientId { get; set; } = string.Empty;
        public string TunnelId { get; set; } = string.Empty;
        public string ChannelId { get; set; } = string.Empty;
    }

    public class RdpTunnelDataFrame
    {
        public string ClientId { get; set; } = string.Empty;
        public string TunnelId { get; set; } = string.Empty;
        public string ChannelId { get; set; } = string.Empty;
        /// <summary>
        /// Sequence is a long, so the frame counter has a far larger range than the int Sequence
        /// used by upload responses.
        /// </summary>
        public long Sequence { get; set; }
        /// <summary>
        /// Array.Empty&lt;byte&gt;() returns a shared zero-length array, so Payload is never null
        /// by default and creating a frame allocates no buffer.
        /// </summary>
        public byte[] Payload { get; set; } = Array.Empty<byte>();
    }

    public class RdpTunnelCloseMessage
    {
        public string ClientId { get; set; } = string.Empty;
        public string TunnelId { get; set; } = string.Empty;
        public string ChannelId { get; set; } = string.Empty;
        public string? Reason { get; set; }
    }

    // --- File system request/response models ---

    public class DirectoryListing
    {
        /// <summary>
        /// SupportsFileSystemOperations defaults to false, and Entries starts as an empty list.
        /// </summary>
        public bool SupportsFileSystemOperations { get; set; }
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// SelectedPath is optional and sits apart from Path, which defaults to an empty string.
        /// </summary>
        public string? SelectedPath { get; set; }
        public List<FileEntry> Entries { get; set; } = new();
        public string? Error { get; set; } // null if ok
    }

    public class DeleteFilesRequest
    {
        /// <summary>
        /// Paths starts empty, so a request with nothing added lists no paths.
        /// </summary>
        public List<string> Paths { get; set; } = new();
    }

    public class DeleteFilesResult
    {
        /// <summary>
        /// The outcome is reported as two separate counters plus an optional error message, with no
        /// per-path detail.
        /// </summary>
        public int Deleted { get; set; }
        public int Failed { get; set; }
        public string? Error { get; set; }
    }

    public class CompressFilesRequest
    {
        /// <summary>
        /// Paths starts as an empty list, the same as in DeleteFilesRequest.
        /// </summary>
        public List<string> Paths { get; set; } = new();
        public string? OutputPath { get; set; } // null = auto-generate
    }
}

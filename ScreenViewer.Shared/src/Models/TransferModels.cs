namespace ScreenViewer.Shared.Models;

/// <summary>
/// Announces a file transfer; Direction is "upload" (viewer to agent) or "download".
/// </summary>
public class FileTransferRequest
{
    public string TransferId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Direction { get; set; } = "upload";
    /// <summary>Destination folder chosen by the viewer; null means the default folder.</summary>
    public string? DestinationPath { get; set; }
}

public class FileTransferChunk
{
    public string TransferId { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public byte[]? Data { get; set; }
    public bool IsLast { get; set; }
}

public class FileTransferFailureInfo
{
    public string TransferId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// A folder's tree as relative paths below RootPath, sent before its files.
/// </summary>
public class FolderTransferManifest
{
    public string RootPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> Directories { get; set; } = new();
    public List<FolderTransferFile> Files { get; set; } = new();
    public long TotalBytes { get; set; }
}

public class FileEntry
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
}

namespace ScreenViewer.Shared.Models;

/// <summary>
/// Values are explicit because they travel as numbers; do not renumber.
/// </summary>
public enum FileSystemOperation
{
    ListDirectories = 0,
    ReadFolder = 1,
    CreateFolder = 2,
    Compress = 3,
    Extract = 4,

    // Names the file-system host uses for the first two operations.
    List = ListDirectories,
    Properties = ReadFolder,
}

public static class FileTransferProtocol
{
    /// <summary>
    /// 256 KiB per transfer chunk; both sides must agree on this.
    /// </summary>
    public const int ChunkSizeBytes = 256 * 1024;
}

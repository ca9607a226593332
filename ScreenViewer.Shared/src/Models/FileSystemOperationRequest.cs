/*
 * Carries one remote file-system operation from request to result: the request names the
 * operation, its paths and an optional destination and name. The result reports success or an
 * error, and may carry an output file, a folder manifest or a directory listing.
 */
using System.Collections.Generic;

namespace ScreenViewer.Shared.Models;

/// <summary>
/// Request payload for one remote file-system operation.
/// </summary>
public sealed class FileSystemOperationRequest
{
    public FileSystemOperation Operation { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so paths can be added without a null check.
    /// </summary>
    public List<string> Paths { get; set; } = new();

    public string? DestinationPath { get; set; }

    public string? Name { get; set; }
}

/// <summary>
/// Result of a remote file-system operation.
/// </summary>
public sealed class FileSystemOperationResult
{
    public string OperationId { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? Error { get; set; }

    public string? OutputPath { get; set; }

    public long OutputSize { get; set; }

    /// <summary>
    /// Folder and Listing are both nullable; a result can set either one, or neither.
    /// </summary>
    public FolderTransferManifest? Folder { get; set; }

    public DirectoryListing? Listing { get; set; }
}

public sealed class FolderTransferFile
{
    public string RelativePath { get; set; } = string.Empty;

    public long Size { get; set; }
}

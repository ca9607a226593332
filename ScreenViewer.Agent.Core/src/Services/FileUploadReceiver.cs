using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Interfaces;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Utils;

namespace ScreenViewer.Agent.Core.Services;

/// <summary>
/// Receives viewer uploads as staged files keyed by transfer id and reports failures to the
/// broker as "FileTransferFailed".
/// </summary>
public class FileUploadReceiver : IFileTransferService
{
    private sealed record Incoming(IncomingFileTransfer Transfer, string FileName);

    private readonly ConcurrentDictionary<string, Incoming> _incoming = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger _logger;
    private readonly Func<string?, string> _resolveDestinationFolder;
    private readonly Func<string, object, Task> _reportAsync;
    private readonly TimeProvider? _clock;

    public FileUploadReceiver(
        ILogger logger,
        Func<string?, string> resolveDestinationFolder,
        Func<string, object, Task> reportAsync,
        TimeProvider? clock = null)
    {
        _logger = logger;
        _resolveDestinationFolder = resolveDestinationFolder;
        _reportAsync = reportAsync;
        _clock = clock;
    }

    public async Task BeginIncomingAsync(FileTransferRequest request)
    {
        IncomingFileTransfer? transfer = null;
        Incoming? entry = null;
        try
        {
            if (string.IsNullOrWhiteSpace(request.TransferId))
                throw new InvalidDataException("The transfer has no id.");
            var folder = _resolveDestinationFolder(request.DestinationPath);
            Directory.CreateDirectory(folder);
            transfer = IncomingFileTransfer.InFolder(folder, request.FileName, request.FileSize);
            entry = new Incoming(transfer, request.FileName);
            if (!_incoming.TryAdd(request.TransferId, entry))
                throw new InvalidDataException("A transfer with this id is already in progress.");
            // The transfer disposes itself on timeout; the entry is dropped and the viewer told.
            transfer.StartIdleTimeout(ex =>
            {
                _incoming.TryRemove(new KeyValuePair<string, Incoming>(request.TransferId, entry));
                _ = ReportFailureAsync(request.TransferId, request.FileName, ex);
            }, _clock);
            _logger.LogInformation("Receiving upload {TransferId} ({FileSize} bytes) to {Path}",
                request.TransferId, request.FileSize, transfer.SavePath);
        }
        catch (Exception ex)
        {
            if (entry is not null) _incoming.TryRemove(new KeyValuePair<string, Incoming>(request.TransferId, entry));
            transfer?.Dispose();
            await ReportFailureAsync(request.TransferId, request.FileName, ex).ConfigureAwait(false);
        }
    }

    public async Task HandleIncomingChunkAsync(FileTransferChunk chunk)
    {
        if (!_incoming.TryGetValue(chunk.TransferId, out var entry))
        {
            _logger.LogDebug("Ignoring chunk {ChunkIndex} for unknown upload {TransferId}",
                chunk.ChunkIndex, chunk.TransferId);
            return;
        }
        try
        {
            entry.Transfer.Append(chunk);
        }
        catch (Exception ex)
        {
            await FailAsync(chunk.TransferId, entry, ex).ConfigureAwait(false);
        }
    }

    public async Task CompleteIncomingAsync(string transferId)
    {
        if (!_incoming.TryRemove(transferId, out var entry))
        {
            _logger.LogDebug("Ignoring completion of unknown upload {TransferId}", transferId);
            return;
        }
        try
        {
            entry.Transfer.Complete();
            _logger.LogInformation("Upload {TransferId} saved to {Path}", transferId, entry.Transfer.SavePath);
        }
        catch (Exception ex)
        {
            await FailAsync(transferId, entry, ex).ConfigureAwait(false);
        }
    }

    public Task CancelIncomingAsync(string transferId)
    {
        if (_incoming.TryRemove(transferId, out var entry))
        {
            entry.Transfer.Dispose();
            _logger.LogInformation("Upload {TransferId} cancelled", transferId);
        }
        return Task.CompletedTask;
    }

    public void AbortIncomingTransfers()
    {
        foreach (var id in _incoming.Keys)
        {
            if (!_incoming.TryRemove(id, out var entry)) continue;
            try { entry.Transfer.Dispose(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not discard upload {TransferId}", id); }
        }
    }

    public Task<bool> UploadFileAsync(string localPath, string remotePath) => CopyAsync(localPath, remotePath);

    public Task<bool> DownloadFileAsync(string remotePath, string localPath) => CopyAsync(remotePath, localPath);

    private async Task<bool> CopyAsync(string source, string destination)
    {
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(destination));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            await input.CopyToAsync(output).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not copy {Source} to {Destination}", source, destination);
            return false;
        }
    }

    private async Task FailAsync(string transferId, Incoming entry, Exception ex)
    {
        _incoming.TryRemove(new KeyValuePair<string, Incoming>(transferId, entry));
        try { entry.Transfer.Dispose(); }
        catch (Exception disposeEx) { _logger.LogWarning(disposeEx, "Could not discard upload {TransferId}", transferId); }
        await ReportFailureAsync(transferId, entry.FileName, ex).ConfigureAwait(false);
    }

    private async Task ReportFailureAsync(string transferId, string fileName, Exception error)
    {
        _logger.LogWarning(error, "Upload {TransferId} failed", transferId);
        try
        {
            await _reportAsync("FileTransferFailed", new FileTransferFailureInfo
            {
                TransferId = transferId,
                FileName = string.IsNullOrWhiteSpace(fileName) ? "upload" : fileName,
                Direction = "upload",
                ErrorMessage = error.Message
            }).ConfigureAwait(false);
        }
        catch (Exception sendEx)
        {
            _logger.LogDebug(sendEx, "Could not report upload failure {TransferId}", transferId);
        }
    }
}

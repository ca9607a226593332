/*
 * Streams local files to a remote viewer over a SignalR hub when the hub asks for a download. Each
 * request is tracked under a transfer id and run on the thread pool. A one-slot semaphore makes
 * transfers read and send one file at a time. A hub cancel message, a connection close or
 * reconnect, or disposal cancels the affected transfers. A transfer sends a header, numbered
 * chunks and a completion message, or a failure message when it errs.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Interfaces;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Utils;
namespace ScreenViewer.Agent.Core.Services;

public static class FileDownloadConnectionExtensions
{
    /// <summary>
    /// Enables the download hub protocol's compatibility mode on the builder's services and returns
    /// the same builder for chaining.
    /// </summary>
    public static IHubConnectionBuilder WithCompatibleFileDownloads(this IHubConnectionBuilder builder)
    {
        FileDownloadHubProtocol.EnableCompatibility(builder.Services);
        return builder;
    }
}

public sealed class FileDownloadSender : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Per-transfer state: the source that stops it, and the task running it so shutdown can wait
    /// for it.
    /// </summary>
    private sealed class DownloadWork
    {
        public CancellationTokenSource Cancellation { get; } = new();
        public Task Task { get; set; } = Task.CompletedTask;
    }

    private readonly object _gate = new();
    /// <summary>
    /// Ids are compared ignoring case, so "A1" and "a1" are the same transfer; guarded by _gate.
    /// </summary>
    private readonly Dictionary<string, DownloadWork> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _streamGate = new(1, 1);
    private readonly HubConnection _connection;
    private readonly ILogger _logger;
    private readonly Func<string, string>? _resolvePath;
    private readonly IDisposable _requests;
    private readonly IDisposable _cancels;
    private bool _disposed;

    /// <summary>
    /// True while a download stream is running or awaiting its turn.
    /// </summary>
    public bool HasActiveTransfers
    {
        get
        {
            lock (_gate) return _active.Count > 0;
        }
    }

    private FileDownloadSender(HubConnection connection, ILogger logger, Func<string, string>? resolvePath)
    {
        _connection = connection;
        _logger = logger;
        _resolvePath = resolvePath;
        _requests = connection.On<string, string, string>(
            "OnRequestDownloadFile", QueueAsync);
        // Only a transfer still listed in _active is canceled; an unknown id is ignored.
        _cancels = connection.On<string, string>("OnCancelFileTransfer", (_, transferId) =>
        {
            lock (_gate)
                if (_active.TryGetValue(transferId, out var work)) work.Cancellation.Cancel();
        });
        // Both a close and the start of a reconnect cancel every running transfer.
        connection.Closed += ConnectionEndedAsync;
        connection.Reconnecting += ConnectionEndedAsync;
    }

    public static FileDownloadSender Register(
        HubConnection connection,
        ILogger logger,
        Func<string, string>? resolvePath = null) => new(connection, logger, resolvePath);

    private Task QueueAsync(string clientId, string path, string requestedTransferId)
    {
        // Blank ids get a new GUID; others are trimmed, so " A1 " collides with an active "a1".
        var id = (string.IsNullOrWhiteSpace(requestedTransferId)
            ? Guid.NewGuid().ToString()
            : requestedTransferId.Trim());
        DownloadWork work;
        lock (_gate)
        {
            // Requests after disposal, while not connected, or with an id already in flight are
            // dropped without any reply.
            if (_disposed || _connection.State != HubConnectionState.Connected
                || _active.ContainsKey(id)) return Task.CompletedTask;
            // At most 32 transfers may be queued or running; the 33rd gets a failure message
            // instead.
            if (_active.Count < 32)
            {
                work = new DownloadWork();
                _active[id] = work;
                // RunAsync removes itself under this same lock, so it cannot leave _active before
                // its task is stored here.
                work.Task = Task.Run(() => RunAsync(work, clientId, path, id));
                return Task.CompletedTask;
            }
        }
        // Sent after the lock is released, so the hub send does not hold _gate.
        return ReportFailureAsync(clientId, path, id,
            "Too many pending downloads. Wait for a transfer to finish and retry.");
    }

    private async Task RunAsync(DownloadWork work, string clientId, string path, string id)
    {
        // Records whether the semaphore was acquired, so a transfer canceled while still waiting
        // does not release a slot it never held.
        var entered = false;
        try
        {
            // Only one original stream is read at a time.
            await _streamGate.WaitAsync(work.Cancellation.Token);
            entered = true;
            await SendAsync(clientId, path, id, work.Cancellation.Token);
        }
        catch (OperationCanceledException) when (work.Cancellation.IsCancellationRequested)
        {
            // A deliberate cancellation or connection loss already has a terminal story.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending download file {Path}", path);
            // No failure message is sent when cancellation was requested, since the error then
            // stems from the cancel itself.
            if (!work.Cancellation.IsCancellationRequested)
                await ReportFailureAsync(clientId, path, id, ex.Message, work.Cancellation.Token);
        }
        finally
        {
            if (entered) _streamGate.Release();
            lock (_gate)
            {
                _active.Remove(id);
                // Disposed under _gate, the lock every canceling path takes before checking
                // _active, so none of them cancels a disposed source.
                work.Cancellation.Dispose();
            }
        }
    }

    private async Task SendAsync(string clientId, string path,
        string transferId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The optional resolver maps the requested path before the file is looked up.
        if (_resolvePath != null) path = _resolvePath(path);
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException(path);

        // Shared access lets other programs keep writing to or deleting the file during the send;
        // the length read here fixes how many bytes are announced and sent.
        using var file = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var fileSize = file.Length;
        await _connection.SendAsync("SendFileTransferRequest", clientId, new FileTransferRequest
        {
            TransferId = transferId,
            FileName = info.Name,
            FileSize = fileSize,
            Direction = "download"
        }, cancellationToken);

        // If the chunk size is C and the file holds 2.5C bytes, reads give C, C and 0.5C as chunks
        // 0, 1 and 2, and only the last is flagged IsLast. An empty file sends the header and then
        // the completion message, with no chunks.
        var buffer = new byte[FileTransferProtocol.ChunkSizeBytes];
        var index = 0;
        var remaining = fileSize;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = await file.ReadAsync(buffer.AsMemory(0,
                (int)Math.Min(buffer.Length, remaining)), cancellationToken);
            // A file that shrinks after its length was read ends with an error rather than sending
            // fewer bytes than announced.
            if (count <= 0)
                throw new EndOfStreamException(
                    $"Download source ended with {remaining} bytes still expected");
            remaining -= count;
            var isLast = remaining == 0;
            // A full read sends the buffer itself; a shorter read sends a copy of just the bytes
            // read.
            var data = count == buffer.Length ? buffer : buffer[..count];
            await _connection.SendAsync("SendFileTransferChunk", clientId, new FileTransferChunk
            {
                TransferId = transferId,
                ChunkIndex = index++,
                Data = data,
                IsLast = isLast
            }, cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        await _connection.SendAsync("CompleteFileTransfer", clientId, transferId, cancellationToken);
    }

    private async Task ReportFailureAsync(string clientId, string path,
        string id, string error, CancellationToken cancellationToken = default)
    {
        try
        {
            // Errors while sending the report are logged at debug level and swallowed, so
            // reporting a failure never throws to its caller.
            await _connection.SendAsync("FileTransferFailed", clientId, new FileTransferFailureInfo
            {
                TransferId = id,
                FileName = string.IsNullOrWhiteSpace(path) ? "download" : Path.GetFileName(path),
                Direction = "download",
                ErrorMessage = error
            }, cancellationToken);
        }
        catch (Exception sendEx)
        {
            _logger.LogDebug(sendEx, "Could not report download failure {TransferId}", id);
        }
    }

    private Task ConnectionEndedAsync(Exception? exception)
    {
        lock (_gate)
        {
            foreach (var work in _active.Values) work.Cancellation.Cancel();
            // The task list is built while the lock is held, and the result completes once every
            // listed transfer has finished.
            return Task.WhenAll(_active.Values.Select(w => w.Task));
        }
    }

    /// <summary>
    /// Marks the sender disposed and cancels transfers under the lock, then unhooks all handlers;
    /// it does not wait for the transfers to end.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var work in _active.Values) work.Cancellation.Cancel();
        }
        _requests.Dispose();
        _cancels.Dispose();
        _connection.Closed -= ConnectionEndedAsync;
        _connection.Reconnecting -= ConnectionEndedAsync;
    }
    public async ValueTask DisposeAsync()
    {
        Dispose();
        // After Dispose, waits for the transfers still listed to finish.
        await ConnectionEndedAsync(null);
    }
}

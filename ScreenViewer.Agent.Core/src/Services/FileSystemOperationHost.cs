/*
 * Runs filesystem operations requested over a SignalR hub and sends each result back under its
 * operation id. Each request gets its own token source, which cancels after 30 minutes, on a hub
 * cancel message, on connection close or reconnect, or on disposal. At most two operations execute
 * at once; the others wait for a slot. Each operation that starts sends one result carrying either
 * its outcome or an error text, unless the host is disposed before then.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Services;

/// <summary>
/// SignalR transport adapter for filesystem operations.
/// Each operation owns a bounded cancellation scope.
/// </summary>
public sealed class FileSystemOperationHost : IDisposable
{
    private readonly HubConnection _hub;
    private readonly string _clientId;
    private readonly ILogger _logger;
    private readonly IDisposable _requests;
    private readonly IDisposable _cancels;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _active = new();
    private readonly SemaphoreSlim _workers = new(2, 2);
    private bool _disposed;

    public FileSystemOperationHost(HubConnection hub, string clientId, ILogger logger)
    {
        _hub = hub; _clientId = clientId; _logger = logger;
        _requests = hub.On<string, FileSystemOperationRequest>("OnFileSystemOperation", (id, request) =>
        {
            // Ids longer than 80 characters and requests after disposal are ignored without a
            // reply.
            if (_disposed || id.Length > 80) return;
            var stop = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // A request reusing an active id is dropped and its new token source disposed.
            if (!_active.TryAdd(id, stop)) { stop.Dispose(); return; }
            // With more than eight operations tracked, the new one is canceled at once and reports
            // "File operation canceled."
            if (_active.Count > 8) stop.Cancel();
            _ = Task.Run(() => RunAsync(id, request, stop));
        });
        _cancels = hub.On<string>("OnCancelFileSystemOperation", id => { if (_active.TryGetValue(id, out var stop)) try { stop.Cancel(); } catch (ObjectDisposedException) { } });
        hub.Closed += Ended; hub.Reconnecting += Ended;
    }

    private async Task RunAsync(string id, FileSystemOperationRequest request, CancellationTokenSource stop)
    {
        var entered = false;
        FileSystemOperationResult result;
        // The wait for a worker slot uses the operation's token, so a cancel or the timeout also
        // ends an operation that is still queued.
        try { await _workers.WaitAsync(stop.Token); entered = true; result = RemoteFileSystemOperations.Execute(request, stop.Token); }
        catch (OperationCanceledException) { result = new FileSystemOperationResult { Error = "File operation canceled." }; }
        catch (Exception ex) { _logger.LogWarning(ex, "File operation {OperationId} failed", id); result = new FileSystemOperationResult { Error = ex.Message }; }
        finally { if (entered) _workers.Release(); _active.TryRemove(id, out _); stop.Dispose(); }
        // Cleanup has already removed the id, so a new request may reuse it while this result is
        // being sent.
        result.OperationId = id;
        if (_disposed) return;
        try { await _hub.SendAsync("FileSystemOperationResult", _clientId, id, result); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not report file operation {OperationId}", id); }
    }

    private Task Ended(Exception? error)
    {
        // Cancel can race with RunAsync disposing the same source, so ObjectDisposedException is
        // ignored.
        foreach (var stop in _active.Values) try { stop.Cancel(); } catch (ObjectDisposedException) { }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _disposed = true;
        _requests.Dispose();
        _cancels.Dispose();
        _hub.Closed -= Ended;
        _hub.Reconnecting -= Ended;
        _ = Ended(null);
    }
}

/*
 * Aborts incoming file uploads on the given receiver whenever the hub connection closes or starts
 * reconnecting, and once more on disposal. Disposal unhooks both events under the same lock the
 * handler takes, so once Dispose returns the handler aborts nothing. A null receiver makes every
 * abort a no-op.
 */
using Microsoft.AspNetCore.SignalR.Client;
using ScreenViewer.Agent.Core.Interfaces;

namespace ScreenViewer.Agent.Core.Services;

public sealed class FileUploadConnectionLifetime : IDisposable
{
    private readonly HubConnection _connection;
    private readonly IFileTransferService? _receiver;
    private bool _disposed;
    private readonly object _gate = new();

    public FileUploadConnectionLifetime(HubConnection connection, IFileTransferService? receiver)
    {
        _connection = connection;
        _receiver = receiver;
        connection.Reconnecting += ConnectionEndedAsync;
        connection.Closed += ConnectionEndedAsync;
    }

    private Task ConnectionEndedAsync(Exception? error)
    {
        lock (_gate)
            if (!_disposed) _receiver?.AbortIncomingTransfers();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _connection.Reconnecting -= ConnectionEndedAsync;
            _connection.Closed -= ConnectionEndedAsync;
            _receiver?.AbortIncomingTransfers();
        }
    }
}

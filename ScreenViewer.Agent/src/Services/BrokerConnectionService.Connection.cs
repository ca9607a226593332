using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Models;
using ScreenViewer.Agent.Core.Services;
using ScreenViewer.Shared.Models;
using IFileTransferService = ScreenViewer.Agent.Core.Interfaces.IFileTransferService;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// The hub connection itself: building and starting it, registering the agent, joining the broker's
/// messages to their handlers and the agent-to-broker sends of the interface.
/// </summary>
public partial class BrokerConnectionService
{
    private static readonly JsonSerializerOptions InputJsonOptions = new(JsonSerializerDefaults.Web);

    // Manual quality override (0..3) chosen by the viewer; null means automatic.
    private int? manualQualityLevel;
    // JPEG quality currently asked of the capture service (35/55/70/85 for the four levels).
    private int adaptiveJpegQuality = 70;
    private IViewerOverlayService? _overlay;

    private HubConnection BuildConnection(string hubUrl)
    {
        _currentConnectionInstanceId = Guid.NewGuid();
        _logger.LogInformation("[ConnBuild] Building HubConnection InstanceId={InstanceId} for {HubUrl}", _currentConnectionInstanceId, hubUrl);
        return new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                options.AccessTokenProvider = () => _tokenProvider.GetAccessTokenAsync();
                // Tells the broker that this agent answers consent/authentication per request id.
                options.Headers[AuthenticationResultReporter.CapabilityHeader] = "1";
                ApplyHttpsValidationIfNeeded(options, hubUrl);
            })
            .WithAutomaticReconnect()
            .WithCompatibleFileDownloads()
            .Build();
    }

    private async Task<bool> TryStartAsync(string url)
    {
        var connection = _connection;
        if (connection == null) return false;

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await connection.StartAsync(timeout.Token);
            _logger.LogInformation("Hub connection started on {Url} (InstanceId={InstanceId}, ConnectionId={ConnectionId})",
                url, _currentConnectionInstanceId, connection.ConnectionId);

            await RegisterAgentAsync();

            var config = _configService.GetConfiguration();
            var session = _serviceProvider.GetService<ISessionService>()?.GetCurrentSessionPassword();
            AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
            {
                IsConnected = true,
                Status = "Ready - Waiting for Connection",
                ClientId = config.ClientId ?? "",
                SessionPassword = session?.Password ?? "",
                ExpiresAt = session?.ExpiresAt ?? DateTime.MinValue
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Connecting to {Url} failed: {Message}", url, ex.Message);
            AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
            {
                IsConnected = false,
                Status = "Connection failed: " + ex.Message,
                ClientId = _configService.GetConfiguration().ClientId ?? "",
                ExpiresAt = DateTime.MinValue
            });
            return false;
        }
    }

    private async Task RegisterAgentAsync()
    {
        var connection = _connection ?? throw new InvalidOperationException("No broker connection to register on.");
        var config = _configService.GetConfiguration();
        var device = AgentTokenProvider.DescribeDevice(config);
        device.IsOnline = true;
        device.LastSeen = DateTime.UtcNow;
        var registration = new AgentRegistrationRequest
        {
            TenantId = config.TenantId ?? string.Empty,
            DeviceInfo = device,
            Tags = config.Tags ?? new Dictionary<string, string>(),
            GroupPath = config.GroupPath
        };

        await connection.InvokeAsync("RegisterAgent", registration);
        _logger.LogInformation("Agent registered with broker as {ClientId} (role {Role})", config.ClientId, _runtimeContext.SessionRole);
    }

    private void RegisterEventHandlers()
    {
        var connection = _connection ?? throw new InvalidOperationException("No broker connection to register handlers on.");
        var clientId = _configService.GetConfiguration().ClientId ?? string.Empty;

        // Screen, display and session commands (handlers in BrokerConnectionService.ViewerCommands.cs).
        connection.On<string>(nameof(OnDisplaysRequest), OnDisplaysRequest);
        connection.On<string, int>(nameof(OnSetDisplay), OnSetDisplay);
        connection.On<string, int, int, int>(nameof(OnSetDisplayResolution), OnSetDisplayResolution);
        connection.On<string, int>(nameof(OnQualityLevelChanged), OnQualityLevelChanged);
        connection.On<string, int>(nameof(OnTargetFpsChanged), OnTargetFpsChanged);
        connection.On<string, bool>(nameof(OnSoundEnabledChanged), OnSoundEnabledChanged);
        connection.On<string, int>(nameof(OnVideoCodecChanged), OnVideoCodecChanged);
        connection.On<ChatMessage>(nameof(OnChatFromViewer), OnChatFromViewer);
        connection.On<string, bool>(nameof(OnCursorVisibilityChanged), OnCursorVisibilityChanged);
        // A viewer opening or refreshing the device's resource view holds the fast resource cadence.
        connection.On<DateTime>("OnResourceViewingLease", expiresAtUtc =>
            _serviceProvider.GetService<ResourceReportingSchedule>()?.WatchUntil(expiresAtUtc));

        // Viewer requests, raised as the interface events.
        // Run apart from the receive loop: the consent prompt may wait for the user, and the hub's
        // other messages must not wait behind it.
        connection.On<ConnectRequest>(nameof(OnConnectionRequest), request => { _ = Task.Run(() => HandleConnectionRequestAsync(request)); });
        connection.On<JsonElement>(nameof(OnInputEvent), HandleInputEventAsync);
        connection.On<ClipboardData>(nameof(OnClipboardSync), data => RaiseAsync(OnClipboardSync, data, nameof(OnClipboardSync)));
        connection.On<FileTransferRequest>(nameof(OnFileTransferRequest), request => RaiseAsync(OnFileTransferRequest, request, nameof(OnFileTransferRequest)));
        // The chunks and the end of an upload go straight to the receiver the request began.
        connection.On<FileTransferChunk>("OnFileTransferChunk", chunk =>
            _serviceProvider.GetService<IFileTransferService>()?.HandleIncomingChunkAsync(chunk) ?? Task.CompletedTask);
        connection.On<string>("OnFileTransferComplete", transferId =>
            _serviceProvider.GetService<IFileTransferService>()?.CompleteIncomingAsync(transferId) ?? Task.CompletedTask);
        // The file download sender listens to the same cancel for downloads.
        connection.On<string, string>("OnCancelFileTransfer", (_, transferId) =>
            _serviceProvider.GetService<IFileTransferService>()?.CancelIncomingAsync(transferId) ?? Task.CompletedTask);
        _inputHandlersRegistered = true;

        // File browsing, downloads and the upload lifetime belong to this connection.
        _fileOperations = new FileSystemOperationHost(connection, clientId, _logger);
        _fileDownloads = FileDownloadSender.Register(connection, _logger, RemoteFileSystemOperations.Resolve);
        _fileUploads = new FileUploadConnectionLifetime(connection, _serviceProvider.GetService<IFileTransferService>());

        var overlay = _overlay = _serviceProvider.GetService<IViewerOverlayService>();
        if (overlay != null)
        {
            // Removed first so a rebuilt connection does not subscribe twice.
            overlay.DisconnectRequested -= OnOverlayDisconnectRequested;
            overlay.DisconnectRequested += OnOverlayDisconnectRequested;
        }

        // The broker's viewer set: the overlay shows it, and once the last viewer has left the session
        // stops (with the clipboard monitoring it started).
        connection.On<ViewerSessionUpdate>("OnViewerSessionUpdate", async update =>
        {
            overlay?.UpdateViewers(update);
            if (update.ViewerCount > 0) return;
            var sessionService = _serviceProvider.GetService<ISessionService>();
            if (sessionService != null) await sessionService.StopAsync();
        });

        RegisterManagementHandlers(connection);
    }

    /// <summary>
    /// A viewer asks for a session: the password is checked, the local user is asked when the broker
    /// requires consent, both outcomes are reported, and only then the session starts.
    /// </summary>
    private async Task HandleConnectionRequestAsync(ConnectRequest request)
    {
        var connection = _connection;
        if (connection == null) return;

        try
        {
            var clientId = string.IsNullOrWhiteSpace(request.ClientId)
                ? _configService.GetConfiguration().ClientId ?? string.Empty
                : request.ClientId;
            var sessionService = _serviceProvider.GetService<ISessionService>();
            var authenticated = sessionService != null && await sessionService.AuthenticateSessionAsync(request);
            var acknowledged = await AuthenticationResultReporter.AuthenticationAsync(connection, clientId, request.AuthenticationRequestId, authenticated);
            if (!authenticated)
            {
                _logger.LogWarning("Connection request from viewer {Viewer} refused: authentication failed", request.ViewerEmail ?? request.ViewerConnectionId);
                return;
            }
            if (!acknowledged)
            {
                _logger.LogWarning("Broker declined connection request {RequestId} (expired or withdrawn)", request.AuthenticationRequestId);
                return;
            }

            if (request.RequireConsent)
            {
                var requestId = string.IsNullOrWhiteSpace(request.AuthenticationRequestId)
                    ? Guid.NewGuid().ToString("N")
                    : request.AuthenticationRequestId;
                var prompt = new ConsentPrompt
                {
                    RequestId = request.AuthenticationRequestId,
                    OperatorName = request.ViewerName,
                    OperatorEmail = request.ViewerEmail
                };
                var pending = _pendingConsentRequests.GetOrStart(requestId, () => ShowConsentDialogAsync(prompt));
                var approved = await pending;
                // A prompt answered after the connection was lost or replaced, or already reported
                // for a repeated request, is not reported again.
                if (!_pendingConsentRequests.TryComplete(requestId, pending) || _connection != connection) return;
                var consentAcknowledged = await AuthenticationResultReporter.ConsentAsync(connection, clientId, request.AuthenticationRequestId, approved);
                if (!approved)
                {
                    _logger.LogInformation("Local user denied the connection request from {Viewer}", request.ViewerEmail ?? request.ViewerConnectionId);
                    return;
                }
                if (!consentAcknowledged)
                {
                    _logger.LogWarning("Broker declined the consented connection request {RequestId} (expired or withdrawn)", request.AuthenticationRequestId);
                    return;
                }
            }

            await RaiseAsync(OnConnectionRequest, request, nameof(OnConnectionRequest));
            StartClipboardMonitoring(clientId);

            var password = sessionService!.GetCurrentSessionPassword();
            AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
            {
                IsConnected = true,
                Status = "Viewer connected",
                ViewerEmail = request.ViewerEmail,
                ClientId = clientId,
                SessionPassword = password.Password,
                ExpiresAt = password.ExpiresAt
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling connection request from {Viewer}", request.ViewerConnectionId);
        }
    }

    /// <summary>
    /// Input arrives as JSON; its Type ("mouse" or "keyboard") selects the event type the injection
    /// service handles.
    /// </summary>
    private Task HandleInputEventAsync(JsonElement payload)
    {
        InputEvent? inputEvent;
        try
        {
            var type = payload.ValueKind == JsonValueKind.Object &&
                       payload.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
            inputEvent = type?.ToLowerInvariant() switch
            {
                "mouse" => payload.Deserialize<MouseInputEvent>(InputJsonOptions),
                "keyboard" => payload.Deserialize<KeyboardInputEvent>(InputJsonOptions),
                _ => payload.Deserialize<InputEvent>(InputJsonOptions)
            };
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "Ignoring malformed input event");
            return Task.CompletedTask;
        }

        return inputEvent == null ? Task.CompletedTask : RaiseAsync(OnInputEvent, inputEvent, nameof(OnInputEvent));
    }

    private async Task RaiseAsync<T>(Func<T, Task>? handlers, T argument, string eventName)
    {
        if (handlers == null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
        {
            try
            {
                await handler(argument);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Handler of {Event} failed", eventName);
            }
        }
    }

    /// <summary>
    /// Sends local clipboard changes to the viewer once a viewer is connected, and only while the
    /// session is active; the session's stop ends the monitoring (a running monitor is not started
    /// twice).
    /// </summary>
    private void StartClipboardMonitoring(string clientId)
    {
        var clipboard = _serviceProvider.GetService<IClipboardService>();
        if (clipboard == null) return;

        clipboard.StartMonitoring(async data =>
        {
            var connection = _connection;
            if (connection?.State != HubConnectionState.Connected) return;
            if (_serviceProvider.GetService<ISessionService>()?.IsSessionActive != true) return;
            try { await connection.InvokeAsync("SendClipboardData", clientId, data); }
            catch (Exception ex) { _logger.LogDebug(ex, "Sending clipboard to viewer failed"); }
        });
    }

    private async Task CloseAllRdpTunnelChannelsAsync(string reason, bool notifyBrokerOnly)
    {
        if (_rdpTunnelChannels.IsEmpty) return;

        var connection = _connection;
        var clientId = _configService.GetConfiguration().ClientId ?? string.Empty;
        foreach (var channelId in _rdpTunnelChannels.Keys.ToList())
        {
            if (!_rdpTunnelChannels.TryRemove(channelId, out var channel)) continue;

            // The pump that owns the local socket stops on cancellation; when not only the broker is
            // told, the socket is closed here at once as well.
            try { channel.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
            if (!notifyBrokerOnly)
            {
                try { channel.Local?.Dispose(); } catch (Exception ex) { _logger.LogDebug(ex, "Closing RDP tunnel socket {ChannelId}", channelId); }
            }

            if (connection?.State == HubConnectionState.Connected)
            {
                try { await connection.InvokeAsync("RdpTunnelClosed", clientId, channelId, reason).ConfigureAwait(false); }
                catch (Exception ex) { _logger.LogDebug(ex, "Could not report closed RDP tunnel {ChannelId}", channelId); }
            }

            _logger.LogInformation("RDP tunnel channel {ChannelId} closed: {Reason}", channelId, reason);
        }
    }

    public async Task SendHeartbeatAsync()
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected) return;
        try
        {
            await connection.InvokeAsync("Heartbeat", _configService.GetConfiguration().ClientId ?? string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Heartbeat to broker failed: {Message}", ex.Message);
        }
    }

    public async Task<bool> SendScreenFrame(ScreenFrame frame, CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected) return false;
        var clientId = _configService.GetConfiguration().ClientId ?? string.Empty;
        try
        {
            return await _screenFrameTransport.TrySendAsync(
                ct => connection.SendAsync("SendScreenFrame", clientId, frame, ct), cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sending screen frame failed");
            return false;
        }
    }

    public Task<bool> SendAudioChunk(AudioChunk chunk) =>
        TrySendAsync(connection => connection.SendAsync("SendAudioChunk", _configService.GetConfiguration().ClientId ?? string.Empty, chunk), "audio chunk");

    public Task<bool> SendChatMessage(ChatMessage message) =>
        TrySendAsync(connection => connection.InvokeAsync("SendChatMessage", _configService.GetConfiguration().ClientId ?? string.Empty, message), "chat message");

    private async Task<bool> TrySendAsync(Func<HubConnection, Task> send, string what)
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected) return false;
        try
        {
            await send(connection);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sending {What} to broker failed", what);
            return false;
        }
    }

    public Task InvokeAsync(string methodName, params object[] args)
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected)
            throw new InvalidOperationException($"Cannot invoke {methodName}: not connected to the broker.");
        return connection.InvokeCoreAsync(methodName, args);
    }

    public Task SendDisplaysInfoAsync(string clientId, List<DisplayInfo> displays) =>
        InvokeAsync("DisplaysInfo", clientId, displays);

    public void Dispose()
    {
        // The subscribed overlay is kept: the service provider may already be disposing.
        if (_overlay != null) _overlay.DisconnectRequested -= OnOverlayDisconnectRequested;
        // Bounded, so a hanging broker cannot hold up the host's shutdown.
        Task.Run(SafeDisposeConnectionAsync).Wait(TimeSpan.FromSeconds(5));
    }
}

/// <summary>
/// Hands screen frames to the hub one at a time: a frame offered while the previous send is still in
/// flight is dropped (false), so a slow hub never builds a queue of stale frames.
/// </summary>
internal sealed class ScreenFrameTransport
{
    private int _inFlight;

    public async Task<bool> TrySendAsync(Func<CancellationToken, Task> send, CancellationToken cancellationToken)
    {
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return false;
        try
        {
            await send(cancellationToken);
            return true;
        }
        finally
        {
            Volatile.Write(ref _inFlight, 0);
        }
    }
}

/// <summary>
/// One RDP tunnel channel: the local socket to the RDP endpoint and the cancellation of its pump.
/// </summary>
internal sealed class RdpTunnelChannelState
{
    public System.Net.Sockets.TcpClient? Local { get; init; }
    public CancellationTokenSource Cancellation { get; } = new();
}

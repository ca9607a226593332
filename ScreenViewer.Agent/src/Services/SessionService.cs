using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Security;
using IFileTransferService = ScreenViewer.Agent.Core.Interfaces.IFileTransferService;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// The viewer session: the session password, authentication of connect requests and, while a viewer
/// is connected, the frame stream plus the viewer's input, clipboard and file transfers.
/// </summary>
public class SessionService : ISessionService
{
    // A shared password lives as long as the handoff's shared state, so the session helpers of one
    // Windows session keep showing the same value.
    private static readonly TimeSpan PasswordLifetime = TimeSpan.FromHours(24);
    private const int DefaultTargetFps = 30;

    private readonly ILogger<SessionService> _logger;
    private readonly IAgentConfigurationService _configService;
    private readonly IBrokerConnectionService _broker;
    private readonly IScreenCaptureService _screenCapture;
    private readonly IInputInjectionService _inputInjection;
    private readonly IClipboardService _clipboard;
    private readonly IFileTransferService _fileTransfer;
    private readonly AgentRuntimeContext _runtimeContext;
    private readonly EnterpriseConfiguration? _enterpriseConfig;
    private readonly IAudioCaptureService? _audioCapture;
    private readonly uint _windowsSessionId = (uint)Process.GetCurrentProcess().SessionId;

    private readonly object _passwordLock = new();
    private SessionPassword? _currentPassword;

    private readonly object _sessionLock = new();
    private CancellationTokenSource? _sessionCts;
    private Task? _sessionTask;

    private readonly object _statsLock = new();
    private SessionRuntimeStats _stats = new();
    private long _captureSamples;
    private long _sendSamples;

    public SessionService(
        ILogger<SessionService> logger,
        IAgentConfigurationService configService,
        IBrokerConnectionService broker,
        IScreenCaptureService screenCapture,
        IInputInjectionService inputInjection,
        IClipboardService clipboard,
        IFileTransferService fileTransfer,
        AgentRuntimeContext runtimeContext,
        EnterpriseConfiguration? enterpriseConfig = null,
        IAudioCaptureService? audioCapture = null)
    {
        _logger = logger;
        _configService = configService;
        _broker = broker;
        _screenCapture = screenCapture;
        _inputInjection = inputInjection;
        _clipboard = clipboard;
        _fileTransfer = fileTransfer;
        _runtimeContext = runtimeContext;
        _enterpriseConfig = enterpriseConfig;
        _audioCapture = audioCapture;

        _broker.OnConnectionRequest += HandleConnectionRequestAsync;
        _broker.OnInputEvent += HandleInputEventAsync;
        _broker.OnClipboardSync += HandleClipboardSyncAsync;
        _broker.OnFileTransferRequest += HandleFileTransferRequestAsync;
    }

    public event EventHandler<SessionPassword>? SessionPasswordChanged;

    public bool IsSessionActive
    {
        get { lock (_sessionLock) return _sessionCts != null; }
    }

    public SessionPassword GetCurrentSessionPassword()
    {
        lock (_passwordLock)
        {
            if (_currentPassword == null && _runtimeContext.IsRoleAwareSessionHelper)
            {
                _currentPassword = AdoptHandoffPassword();
            }

            if (_currentPassword != null && _currentPassword.ExpiresAt > DateTime.UtcNow)
            {
                return Copy(_currentPassword);
            }

            // Created under the same lock, so callers racing for the first password share one.
            return GenerateNewPassword();
        }
    }

    public void RegenerateSessionPassword() => GenerateNewPassword();

    public SessionPassword GenerateNewPassword()
    {
        SessionPassword created;
        lock (_passwordLock)
        {
            _currentPassword = new SessionPassword
            {
                Password = PasswordGenerator.GenerateSessionPassword(),
                ExpiresAt = DateTime.UtcNow + PasswordLifetime
            };
            created = Copy(_currentPassword);
            if (_runtimeContext.IsRoleAwareSessionHelper)
            {
                SessionPasswordHandoff.TryWrite(_windowsSessionId, created.Password, _logger);
            }
        }

        _logger.LogInformation("New session password generated (expires {ExpiresAt:u})", created.ExpiresAt);
        SessionPasswordChanged?.Invoke(this, Copy(created));
        return created;
    }

    public Task<bool> AuthenticateSessionAsync(ConnectRequest request)
    {
        var supplied = request.Password?.Trim() ?? string.Empty;
        bool accepted;
        if (supplied.Length == 0)
        {
            accepted = false;
        }
        else if (request.IsUnattended)
        {
            accepted = PasswordHashing.VerifyPassword(supplied, _configService.GetConfiguration()?.UnattendedPassword);
        }
        else
        {
            accepted = FixedTimeEquals(supplied, GetCurrentSessionPassword().Password);
        }

        _logger.LogInformation("Session authentication for viewer {ViewerConnectionId} ({Mode}): {Result}",
            request.ViewerConnectionId, request.IsUnattended ? "unattended" : "attended", accepted ? "accepted" : "refused");
        return Task.FromResult(accepted);
    }

    public Task StartAsync()
    {
        lock (_sessionLock)
        {
            if (_sessionCts != null)
            {
                return Task.CompletedTask;
            }

            lock (_statsLock)
            {
                _stats = new SessionRuntimeStats();
                _captureSamples = 0;
                _sendSamples = 0;
            }

            _sessionCts = new CancellationTokenSource();
            var token = _sessionCts.Token;
            _sessionTask = Task.Run(() => RunStreamAsync(token));
        }

        _logger.LogInformation("Viewer session started");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_sessionLock)
        {
            cts = _sessionCts;
            task = _sessionTask;
            _sessionCts = null;
            _sessionTask = null;
        }

        // The clipboard monitoring and the sound that the session started end with it.
        _clipboard.StopMonitoring();
        _audioCapture?.Stop();
        if (cts == null)
        {
            return;
        }

        cts.Cancel();
        try
        {
            if (task != null)
            {
                await task.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cts.Dispose();
        }

        _logger.LogInformation("Viewer session stopped");
    }

    public SessionRuntimeStats GetRuntimeStats()
    {
        lock (_statsLock)
        {
            return new SessionRuntimeStats
            {
                FramesSent = _stats.FramesSent,
                BytesSent = _stats.BytesSent,
                FramesDropped = _stats.FramesDropped,
                LastWidth = _stats.LastWidth,
                LastHeight = _stats.LastHeight,
                AverageCaptureMilliseconds = _stats.AverageCaptureMilliseconds,
                AverageQueueWaitMilliseconds = _stats.AverageQueueWaitMilliseconds,
                AverageSendMilliseconds = _stats.AverageSendMilliseconds,
                RecentSendMilliseconds = _stats.RecentSendMilliseconds,
                RecentQueueWaitMilliseconds = _stats.RecentQueueWaitMilliseconds
            };
        }
    }

    // The broker raises the event for a viewer it has already authenticated (and, where asked,
    // the local user has consented to), so the session starts.
    private Task HandleConnectionRequestAsync(ConnectRequest request)
    {
        _logger.LogInformation("Viewer {Viewer} admitted", request.ViewerEmail ?? request.ViewerConnectionId);
        return StartAsync();
    }

    private async Task HandleInputEventAsync(InputEvent inputEvent)
    {
        if (!IsSessionActive)
        {
            return;
        }

        try
        {
            switch (inputEvent)
            {
                case MouseInputEvent mouse:
                    await _inputInjection.InjectMouseEventAsync(mouse).ConfigureAwait(false);
                    break;
                case KeyboardInputEvent keyboard:
                    await _inputInjection.InjectKeyboardEventAsync(keyboard).ConfigureAwait(false);
                    break;
                // A special key (e.g. "ctrl+alt+del") arrives as {"type":"special","data":{"key":…}}.
                case { Type: var type } when string.Equals(type, "special", StringComparison.OrdinalIgnoreCase) &&
                                             inputEvent.Data.TryGetValue("key", out var key):
                    await _inputInjection.InjectSpecialKeyAsync(key?.ToString() ?? string.Empty).ConfigureAwait(false);
                    break;
                default:
                    _logger.LogDebug("Ignoring input event of type {Type}", inputEvent.Type);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Input injection failed");
        }
    }

    private async Task HandleClipboardSyncAsync(ClipboardData data)
    {
        if (!IsSessionActive)
        {
            return;
        }

        try
        {
            // Acknowledged first so the local monitor does not send the viewer's content back.
            _clipboard.AckApplied(data);
            await _clipboard.SetClipboardDataAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Applying clipboard from viewer failed");
        }
    }

    private Task HandleFileTransferRequestAsync(FileTransferRequest request)
    {
        if (!IsSessionActive)
        {
            _logger.LogWarning("File transfer {TransferId} refused: no viewer session", request.TransferId);
            return Task.CompletedTask;
        }

        return _fileTransfer.BeginIncomingAsync(request);
    }

    /// <summary>
    /// Capture feeds a one-frame queue and the sender drains it, so a slow send replaces the waiting
    /// frame instead of delaying capture; a replaced frame counts as dropped and asks for a key frame.
    /// </summary>
    private async Task RunStreamAsync(CancellationToken ct)
    {
        var queue = Channel.CreateBounded<(ScreenFrame Frame, long QueuedAt)>(
            new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true },
            _ => OnFrameDropped());

        _screenCapture.RequestKeyFrame();
        var sender = Task.Run(() => SendFramesAsync(queue.Reader, ct), ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                ScreenFrame? frame;
                try
                {
                    frame = await _screenCapture.CaptureScreenAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Screen capture failed");
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    continue;
                }

                var captureMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (frame is { Data.Length: > 0 })
                {
                    lock (_statsLock)
                    {
                        _captureSamples++;
                        _stats.AverageCaptureMilliseconds += (captureMs - _stats.AverageCaptureMilliseconds) / _captureSamples;
                    }

                    queue.Writer.TryWrite((frame, Stopwatch.GetTimestamp()));
                }

                var fps = Math.Clamp(_enterpriseConfig?.TargetFps ?? DefaultTargetFps, 5, 60);
                var remaining = TimeSpan.FromSeconds(1.0 / fps) - Stopwatch.GetElapsedTime(started);
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            queue.Writer.TryComplete();
            try
            {
                await sender.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private async Task SendFramesAsync(ChannelReader<(ScreenFrame Frame, long QueuedAt)> reader, CancellationToken ct)
    {
        await foreach (var (frame, queuedAt) in reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            var waitMs = Stopwatch.GetElapsedTime(queuedAt).TotalMilliseconds;
            var started = Stopwatch.GetTimestamp();
            bool sent;
            try
            {
                sent = await _broker.SendScreenFrame(frame, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Sending a screen frame failed");
                sent = false;
            }

            var sendMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (!sent)
            {
                OnFrameDropped();
                continue;
            }

            lock (_statsLock)
            {
                _sendSamples++;
                _stats.FramesSent++;
                _stats.BytesSent += frame.Data.Length;
                _stats.LastWidth = frame.Width;
                _stats.LastHeight = frame.Height;
                _stats.AverageSendMilliseconds += (sendMs - _stats.AverageSendMilliseconds) / _sendSamples;
                _stats.AverageQueueWaitMilliseconds += (waitMs - _stats.AverageQueueWaitMilliseconds) / _sendSamples;
                _stats.RecentSendMilliseconds = _sendSamples == 1 ? sendMs : _stats.RecentSendMilliseconds * 0.8 + sendMs * 0.2;
                _stats.RecentQueueWaitMilliseconds = _sendSamples == 1 ? waitMs : _stats.RecentQueueWaitMilliseconds * 0.8 + waitMs * 0.2;
            }
        }
    }

    private void OnFrameDropped()
    {
        lock (_statsLock)
        {
            _stats.FramesDropped++;
        }

        // The next frame the viewer gets must not depend on the one it missed.
        _screenCapture.RequestKeyFrame();
    }

    /// <summary>
    /// A session helper takes the password its launcher handed over (read once) or, failing that,
    /// the one a sibling helper of the same Windows session shares, and shares it on in turn.
    /// </summary>
    private SessionPassword? AdoptHandoffPassword()
    {
        if (!SessionPasswordHandoff.TryConsume(_windowsSessionId, _logger, out var password) &&
            !SessionPasswordHandoff.TryRead(_windowsSessionId, _logger, out password))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return null;
        }

        SessionPasswordHandoff.TryWrite(_windowsSessionId, password, _logger);
        _logger.LogInformation("Session password taken over from the session handoff");
        return new SessionPassword { Password = password, ExpiresAt = DateTime.UtcNow + PasswordLifetime };
    }

    private static bool FixedTimeEquals(string supplied, string expected) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(supplied), Encoding.UTF8.GetBytes(expected));

    private static SessionPassword Copy(SessionPassword source) =>
        new() { Password = source.Password, ExpiresAt = source.ExpiresAt };
}

/*
 * Handles the viewer commands the broker relays over the hub connection: display listing and
 * switching, resolution change, JPEG quality, target frame rate, sound, codec preference, chat and
 * cursor drawing. Each handler resolves its service from _serviceProvider on every call, so a
 * service that is not registered leads to a logged warning or no action rather than an exception.
 * The display, resolution and quality handlers report results back through _connection.InvokeAsync
 * under the hub names DisplaysInfo, DisplayChanged, DisplayResolutionChanged and
 * QualityLevelApplied. State shared with the rest of the class is the manualQualityLevel and
 * adaptiveJpegQuality fields plus the AutoFps, TargetFps and EnableAudioRedirection settings on
 * EnterpriseConfiguration. Every handler wraps its work in a try/catch and logs what it catches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// The display, quality, frame rate, sound, codec, chat and cursor commands a viewer sends
/// through the broker.
/// </summary>
public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    /// <summary>
    /// Enumerates the displays once into a list, so the logged count and the sent list match, then
    /// awaits the DisplaysInfo send so a send failure lands in the catch below. If no capture
    /// service is registered, the viewer gets no reply.
    /// </summary>
    private async Task OnDisplaysRequest(string clientId)
    {
        try
        {
            _logger.LogInformation("OnDisplaysRequest received for {ClientId} - beginning enumeration", clientId);
            var capture = _serviceProvider.GetService<IScreenCaptureService>();
            if (capture != null)
            {
                var displays = capture.GetDisplays().ToList();
                // Each display is written as index, size and a star for the primary one, for
                // example "#0:1920x1080*; #1:1280x1024".
                _logger.LogInformation("Enumerated {Count} displays for {ClientId}: {Details}", displays.Count, clientId, string.Join("; ", displays.Select(d => $"#{d.Index}:{d.Width}x{d.Height}{(d.IsPrimary ? "*" : "")}")));
                _logger.LogInformation("Sending DisplaysInfo ({Count}) for {ClientId}", displays.Count, clientId);
                await _connection.InvokeAsync("DisplaysInfo", clientId, displays);
            }
            else
            {
                _logger.LogWarning("IScreenCaptureService unavailable when handling OnDisplaysRequest for {ClientId}", clientId);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error responding to OnDisplaysRequest"); }
    }

    /// <summary>
    /// Switches capture to the requested display and then confirms the size of the display actually
    /// selected with DisplayChanged, sent once immediately and once more 300 ms later.
    /// </summary>
    private Task OnSetDisplay(string clientId, int displayIndex)
    {
        try
        {
            DebugFile($"OnSetDisplay received clientId={clientId} displayIndex={displayIndex}");
            _logger.LogInformation("[Agent] OnSetDisplay received for {ClientId} -> {DisplayIndex}", clientId, displayIndex);
            var capture = _serviceProvider.GetService<IScreenCaptureService>();
            if (capture != null)
            {
                // This snapshot feeds only the debug file, for comparing the display list before
                // and after the switch.
                var beforeInfo = capture.GetDisplays();
                DebugFile("Before SetDisplay displays=[" + string.Join(", ", beforeInfo.Select(d => $"#{d.Index}:{d.Width}x{d.Height}{(d.IsPrimary ? "*" : "")}")) + "]");
                capture.SetDisplay(displayIndex);
                _logger.LogInformation("[Agent] capture.SetDisplay applied {DisplayIndex} for {ClientId}", displayIndex, clientId);
                DebugFile($"capture.SetDisplay applied index={displayIndex}");
                // Send the actual resolution of the selected display back to the broker
                var afterInfo = capture.GetDisplays();
                DebugFile("After SetDisplay displays=[" + string.Join(", ", afterInfo.Select(d => $"#{d.Index}:{d.Width}x{d.Height}{(d.IsPrimary ? "*" : "")}")) + "]");
                // If the requested index is not in the list after switching, display 0 is reported
                // instead; on a two-display machine a request for index 3 is confirmed as display
                // 0 with display 0's size.
                var info = afterInfo.FirstOrDefault(d => d.Index == displayIndex) ?? afterInfo.FirstOrDefault(d => d.Index == 0);
                if (info != null)
                {
                    DebugFile($"Sending DisplayChanged index={info.Index} size={info.Width}x{info.Height}");
                    _logger.LogInformation("[Agent] Sending DisplayChanged {Index} {W}x{H} to broker for {ClientId}", info.Index, info.Width, info.Height, clientId);
                    // The send task is discarded, so this handler returns without waiting for the
                    // broker.
                    _ = _connection.InvokeAsync("DisplayChanged", clientId, info.Index, info.Width, info.Height);
                    // Fire a delayed resend to handle viewer startup race (display messages sent before viewer ready to receive them)
                    _ = Task.Run(async () =>
                    {
                        // The closure captures clientId and info, so the resend repeats exactly
                        // the first message.
                        await Task.Delay(300);
                        try
                        {
                            // Because the InvokeAsync task is discarded here too, the catch only
                            // sees exceptions thrown before the task is returned.
                            _ = _connection.InvokeAsync("DisplayChanged", clientId, info.Index, info.Width, info.Height);
                            DebugFile("Resent DisplayChanged confirmation");
                            _logger.LogInformation("[Agent] Resent DisplayChanged {Index} for {ClientId}", info.Index, clientId);
                        }
                        catch { }
                    });
                }
                else
                {
                    _logger.LogWarning("Unable to resolve display info after SetDisplay {DisplayIndex}; sending fallback DisplayChanged with 0 size", displayIndex);
                    DebugFile("Fallback DisplayChanged (no info)");
                    // The viewer still gets a reply when no display matched: the requested index
                    // with a 0x0 size.
                    _ = _connection.InvokeAsync("DisplayChanged", clientId, displayIndex, 0, 0);
                }
            }
            else
            {
                _logger.LogWarning("IScreenCaptureService null in OnSetDisplay handler");
                DebugFile("IScreenCaptureService null in OnSetDisplay");
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error setting display index"); DebugFile("OnSetDisplay exception: " + ex.Message); }
        // This handler runs synchronously and returns a completed task. The hub calls it starts
        // are not awaited.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a DisplayResolutionChangeResult, either from the capture service or as a failure when
    /// the service is missing, stamps the client id on it and sends it, then sends the refreshed
    /// display list and the selected display's size.
    /// </summary>
    private Task OnSetDisplayResolution(string clientId, int displayIndex, int width, int height)
    {
        try
        {
            DebugFile($"OnSetDisplayResolution received clientId={clientId} displayIndex={displayIndex} size={width}x{height}");
            _logger.LogInformation("[Agent] OnSetDisplayResolution received for {ClientId} display {DisplayIndex} -> {Width}x{Height}", clientId, displayIndex, width, height);
            var capture = _serviceProvider.GetService<IScreenCaptureService>();
            // Math.Max keeps a negative index out of the reported result, so a request for display
            // -1 is reported as display 0.
            var result = capture != null
                ? capture.SetDisplayResolution(displayIndex, width, height)
                : new DisplayResolutionChangeResult
                {
                    Success = false,
                    DisplayIndex = Math.Max(0, displayIndex),
                    RequestedWidth = width,
                    RequestedHeight = height,
                    ErrorMessage = "Screen capture service is unavailable on the agent."
                };
            result.ClientId = clientId;

            // This method discards its InvokeAsync tasks, so send failures never reach the
            // catch block. They only surface as unobserved faulted tasks.
            _ = _connection.InvokeAsync("DisplayResolutionChanged", result);

            if (capture != null)
            {
                var displays = capture.GetDisplays().ToList();
                _ = _connection.InvokeAsync("DisplaysInfo", clientId, displays);

                // Lookup order is the index the capture service reported in its result, then the
                // requested index, then the first display, so a DisplayChanged is sent whenever at
                // least one display exists.
                var info = displays.FirstOrDefault(d => d.Index == result.DisplayIndex)
                           ?? displays.FirstOrDefault(d => d.Index == displayIndex)
                           ?? displays.FirstOrDefault();
                if (info != null)
                {
                    _ = _connection.InvokeAsync("DisplayChanged", clientId, info.Index, info.Width, info.Height);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting display resolution");
            DebugFile("OnSetDisplayResolution exception: " + ex.Message);
            // On an exception the viewer still receives a failed result carrying the exception
            // message instead of waiting for a reply.
            var failed = new DisplayResolutionChangeResult
            {
                ClientId = clientId,
                Success = false,
                DisplayIndex = Math.Max(0, displayIndex),
                RequestedWidth = width,
                RequestedHeight = height,
                ErrorMessage = ex.Message
            };
            _ = _connection.InvokeAsync("DisplayResolutionChanged", failed);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A negative level switches to Auto and leaves adaptiveJpegQuality at its last value; any
    /// other level is stored in manualQualityLevel and mapped to a JPEG quality before the
    /// acknowledgement is sent.
    /// </summary>
    private async Task OnQualityLevelChanged(string clientId, int level)
    {
        try
        {
            var capture = _serviceProvider.GetService<IScreenCaptureService>();
            if (capture != null)
            {
                if (level < 0)
                {
                    // Auto mode: revert to adaptive behavior
                    manualQualityLevel = null;
                    _logger.LogInformation("Switched to Auto quality mode (current JPEG {Quality})", adaptiveJpegQuality);
                }
                else
                {
                    manualQualityLevel = level;
                    // Mirror adaptive levels: 0=very poor,1=poor,2=fair,3=good (higher=better)
                    adaptiveJpegQuality = level switch {
                        0 => 35,
                        1 => 55,
                        2 => 70,
                        3 => 85,
                        _ => 70
                    };
                    capture.SetCaptureQuality(adaptiveJpegQuality);
                    capture.SetCaptureResolution(0, 0);
                    _logger.LogInformation("Applied manual quality level {Level} -> jpegQuality={Quality}", level, adaptiveJpegQuality);
                }
                // Send explicit QualityLevelApplied ack so UI has authoritative status
                try
                {
                    // The primary display is preferred for the reported capture size; with no
                    // displays at all the ack carries 0 for width and height.
                    var info = capture.GetDisplays().FirstOrDefault(d => d.IsPrimary) ?? capture.GetDisplays().FirstOrDefault();
                    var ack = new ScreenViewer.Shared.Models.QualityLevelApplied
                    {
                        ClientId = clientId,
                        RequestedLevel = (ScreenViewer.Shared.Models.QualityLevel)level,
                        EffectiveLevel = (ScreenViewer.Shared.Models.QualityLevel)(level < 0 ? -1 : Math.Clamp(level, 0, 3)),
                        CaptureWidth = info?.Width ?? 0,
                        CaptureHeight = info?.Height ?? 0,
                        JpegQuality = adaptiveJpegQuality,
                        AutoFpsEnabled = _serviceProvider.GetService<EnterpriseConfiguration>()?.AutoFps,
                        CurrentTargetFps = _serviceProvider.GetService<EnterpriseConfiguration>()?.TargetFps
                    };
                    // Awaited inside its own try, so a failed acknowledgement is logged as a
                    // warning and does not undo the quality change already applied.
                    await _connection.InvokeAsync("QualityLevelApplied", ack);
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to send QualityLevelApplied ack"); }
            }
            else
            {
                _logger.LogWarning("QualityLevelChanged received but IScreenCaptureService unavailable");
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error applying quality level change"); }
    }

    /// <summary>
    /// Changes only the shared EnterpriseConfiguration and sends nothing back. A negative value
    /// turns on AutoFps and leaves TargetFps unchanged; any other value is clamped to 5..60 (0
    /// becomes 5, 120 becomes 60) and turns AutoFps off.
    /// </summary>
    private Task OnTargetFpsChanged(string clientId, int fps)
    {
        try
        {
            var ent = _serviceProvider.GetService<EnterpriseConfiguration>();
            if (fps < 0)
            {
                if (ent != null) ent.AutoFps = true;
                _logger.LogInformation("Received AUTO FPS enable request (fps={Fps})", fps);
                DebugFile("OnTargetFpsChanged -> AUTO");
            }
            else
            {
                var applied = Math.Clamp(fps, 5, 60);
                if (ent != null) { ent.TargetFps = applied; ent.AutoFps = false; }
                DebugFile($"OnTargetFpsChanged -> {applied}");
                _logger.LogInformation("Received target FPS change request {Fps} (clamped {Clamped})", fps, applied);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error applying target FPS change"); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The configuration flag and the audio capture start or stop are applied independently, so
    /// either one still takes effect when the other service is not registered.
    /// </summary>
    private Task OnSoundEnabledChanged(string clientId, bool enabled)
    {
        try
        {
            var ent = _serviceProvider.GetService<EnterpriseConfiguration>();
            if (ent != null) ent.EnableAudioRedirection = enabled;
            var audio = _serviceProvider.GetService<IAudioCaptureService>();
            if (audio != null)
            {
                if (enabled) audio.Start(); else audio.Stop();
            }
            _logger.LogInformation("Received sound toggle {Enabled} for {ClientId}", enabled, clientId);
        }
        catch (Exception ex) { _logger.LogError(ex, "Error applying sound toggle"); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The integer is cast to VideoCodec without a range check and passed on only when the capture
    /// service is a DxgiScreenCaptureService; other capture services only log the request.
    /// </summary>
    private Task OnVideoCodecChanged(string clientId, int codec)
    {
        try
        {
            var capture = _serviceProvider.GetService<IScreenCaptureService>();
            if (capture != null)
            {
                var dxgiCapture = capture as DxgiScreenCaptureService;
                if (dxgiCapture != null)
                {
                    dxgiCapture.SetPreferredCodec((ScreenViewer.Shared.Models.VideoCodec)codec);
                    _logger.LogInformation("Video codec change request received but using JPEG-only mode");
                }
                else
                {
                    _logger.LogInformation("Codec change requested - using JPEG");
                }
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Error handling video codec change"); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The message is logged and passed to the chat window service if one is registered; without it
    /// the message is only logged. Failures here are logged at Debug level, unlike the other
    /// handlers.
    /// </summary>
    private Task OnChatFromViewer(ChatMessage msg)
    {
        try
        {
            // Helper processes only screen capture; chat window belongs to session process.
            if (_runtimeContext.IsElevatedSessionHelper) return Task.CompletedTask;
            _logger.LogInformation("[Agent][Chat] {From}: {Text}", msg.From, msg.Message);
            var chatSvc = _serviceProvider.GetService<IChatWindowService>();
            chatSvc?.AppendIncoming(msg);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Failed handling chat message on agent"); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the cursor setting to the capture service when one is registered; the log line is
    /// written either way.
    /// </summary>
    private Task OnCursorVisibilityChanged(string clientId, bool visible)
    {
        try
        {
            var capture = _serviceProvider.GetService<IScreenCaptureService>();
            capture?.SetDrawCursor(visible);
            _logger.LogInformation("Received cursor visibility toggle {Visible} for {ClientId}", visible, clientId);
        }
        catch (Exception ex) { _logger.LogError(ex, "Error applying cursor visibility toggle"); }
        return Task.CompletedTask;
    }
}

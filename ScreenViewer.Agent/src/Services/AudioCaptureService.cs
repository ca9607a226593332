/*
 * Captures the default playback device through WASAPI loopback when enterprise config allows it.
 * Each captured buffer is sent to the broker as an AudioChunk tagged with the capture format and a
 * UTC millisecond timestamp. The capture, device and format fields are shared state that Start
 * fills and Stop clears.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ScreenViewer.Shared.Models;
using ScreenViewer.Agent.Configuration;

namespace ScreenViewer.Agent.Services;

public class AudioCaptureService : IAudioCaptureService
{
    private readonly ILogger<AudioCaptureService> _logger;
    private readonly IBrokerConnectionService _broker;
    private readonly EnterpriseConfiguration _enterprise;
    private WasapiLoopbackCapture? _capture;
    private MMDevice? _mmDevice;

    /// <summary>
    /// Cached from the capture in Start and set to null by Stop; the data handler skips chunks
    /// while it is null.
    /// </summary>
    private WaveFormat? _format;

    public AudioCaptureService(ILogger<AudioCaptureService> logger, IBrokerConnectionService broker, EnterpriseConfiguration enterprise)
    {
        _logger = logger;
        _broker = broker;
        _enterprise = enterprise;
    }

    public void Start()
    {
        try
        {
            if (!_enterprise.EnableAudioRedirection)
            {
                _logger.LogInformation("Audio redirection disabled by config; not starting capture");
                return;
            }

            // Releases any earlier capture first, so calling Start twice does not leak a device or
            // leave two recordings running.
            Stop();

            using var enumerator = new MMDeviceEnumerator();
            // Render and Multimedia select the device sound is played to, so loopback records what
            // the machine is outputting.
            _mmDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _capture = new WasapiLoopbackCapture(_mmDevice);
            _format = _capture.WaveFormat;

            _capture.DataAvailable += async (s, a) =>
            {
                try
                {
                    // The setting is checked again for every chunk, so turning it off at runtime
                    // stops sending without stopping capture.
                    if (!_enterprise.EnableAudioRedirection) return;
                    if (a.BytesRecorded <= 0 || _format == null) return;

                    // Copies only the BytesRecorded prefix into a new array, so the chunk holds
                    // its own bytes of exactly that length.
                    var data = new byte[a.BytesRecorded];
                    Buffer.BlockCopy(a.Buffer, 0, data, 0, a.BytesRecorded);

                    var chunk = new AudioChunk
                    {
                        Data = data,
                        SampleRate = _format.SampleRate,
                        Channels = _format.Channels,
                        BitsPerSample = _format.BitsPerSample,
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };

                    // Send failures are logged at debug level and the chunk is dropped; capture
                    // keeps running.
                    await _broker.SendAudioChunk(chunk);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Audio chunk send failed");
                }
            };

            _capture.RecordingStopped += (s, a) =>
            {
                if (a.Exception != null)
                    _logger.LogWarning(a.Exception, "Audio capture stopped with error");
            };

            _capture.StartRecording();
            _logger.LogInformation("WASAPI loopback capture started: {Rate}Hz {Ch}ch {Bits}b", _format.SampleRate, _format.Channels, _format.BitsPerSample);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start WASAPI loopback capture; audio will be unavailable");
            // Clears any half-built capture so the service ends in the stopped state.
            Stop();
        }
    }

    /// <summary>
    /// Each step swallows errors, so Stop is safe to call repeatedly or after a failed Start, and
    /// it always clears the fields.
    /// </summary>
    public void Stop()
    {
        try
        {
            if (_capture != null)
            {
                try { _capture.StopRecording(); } catch { }
                _capture.Dispose();
                _capture = null;
            }
            if (_mmDevice != null)
            {
                try { _mmDevice.Dispose(); } catch { }
                _mmDevice = null;
            }
            _format = null;
        }
        catch { }
    }
}

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Copies the selected display with GDI, scales it to the capture resolution and encodes every frame
/// as a full JPEG. A frame is flagged as a key frame after a request or a change of display or size.
/// </summary>
public class DxgiScreenCaptureService : IScreenCaptureService
{
    internal const int DefaultQuality = 70;

    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int DM_BITSPERPEL = 0x40000;
    private const int DM_PELSWIDTH = 0x80000;
    private const int DM_PELSHEIGHT = 0x100000;
    private const int DM_DISPLAYFREQUENCY = 0x400000;
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const int CURSOR_SHOWING = 0x1;
    private const int DI_NORMAL = 0x3;

    private readonly ILogger<DxgiScreenCaptureService> _logger;
    private readonly object _lock = new();
    private readonly object _captureGate = new();
    private int _displayIndex;
    private int _quality = DefaultQuality;
    private int _targetWidth;
    private int _targetHeight;
    private bool _drawCursor = true;
    private bool _keyFramePending = true;
    private int _previousWidth;
    private int _previousHeight;
    private ImageCodecInfo? _jpegCodec;

    private long _keyFrames;
    private long _deltaFrames;
    private long _keyframeBytes;
    private long _deltaBytes;
    private long _encodedFrames;
    private double _encodeMillisecondsSum;

    internal readonly record struct DisplayMode(int Width, int Height, int BitsPerPixel, int Frequency);

    public DxgiScreenCaptureService(ILogger<DxgiScreenCaptureService> logger)
    {
        _logger = logger;
    }

    public Task<ScreenFrame> CaptureScreenAsync() => Task.Run(CaptureFrame);

    public void RequestKeyFrame()
    {
        lock (_lock) _keyFramePending = true;
    }

    public void SetCaptureQuality(int quality)
    {
        lock (_lock) _quality = ClampQuality(quality);
    }

    /// <summary>A zero or negative width or height leaves that side at the display's size.</summary>
    public void SetCaptureResolution(int width, int height)
    {
        lock (_lock)
        {
            if (_targetWidth == width && _targetHeight == height) return;
            _targetWidth = width;
            _targetHeight = height;
            _keyFramePending = true;
        }
        _logger.LogInformation("Capture resolution set to {Width}x{Height} (0 = display size)", width, height);
    }

    public void SetDisplay(int displayIndex)
    {
        lock (_lock)
        {
            _displayIndex = displayIndex;
            _keyFramePending = true;
        }
        _logger.LogInformation("Capture display set to {DisplayIndex}", displayIndex);
    }

    /// <summary>
    /// Frames are always JPEG; another codec is only noted, and the viewer gets a fresh key frame to
    /// restart its decoder on.
    /// </summary>
    public void SetPreferredCodec(VideoCodec codec)
    {
        if (codec != VideoCodec.JPEG)
            _logger.LogInformation("Preferred codec {Codec} requested; frames stay JPEG", codec);
        RequestKeyFrame();
    }

    public void SetDrawCursor(bool draw)
    {
        lock (_lock) _drawCursor = draw;
    }

    public DisplayResolutionChangeResult SetDisplayResolution(int displayIndex, int width, int height)
    {
        var result = new DisplayResolutionChangeResult
        {
            DisplayIndex = Math.Max(0, displayIndex),
            RequestedWidth = width,
            RequestedHeight = height
        };
        var screens = Screen.AllScreens;
        result.ErrorMessage = ValidateResolutionRequest(displayIndex, screens.Length, width, height);
        if (result.ErrorMessage != null) return result;

        var deviceName = screens[displayIndex].DeviceName;
        var modes = new List<DisplayMode>();
        var mode = NewDevMode();
        for (var i = 0; EnumDisplaySettings(deviceName, i, ref mode); i++)
            modes.Add(new DisplayMode(mode.dmPelsWidth, mode.dmPelsHeight, mode.dmBitsPerPel, mode.dmDisplayFrequency));

        var chosen = SelectDisplayMode(modes, width, height);
        if (chosen == null)
        {
            result.ErrorMessage = $"Display {displayIndex} does not support {width}x{height}.";
            return result;
        }

        var change = NewDevMode();
        change.dmPelsWidth = chosen.Value.Width;
        change.dmPelsHeight = chosen.Value.Height;
        change.dmBitsPerPel = chosen.Value.BitsPerPixel;
        change.dmDisplayFrequency = chosen.Value.Frequency;
        change.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL | DM_DISPLAYFREQUENCY;
        var rc = ChangeDisplaySettingsEx(deviceName, ref change, IntPtr.Zero, 0, IntPtr.Zero);
        if (rc != DISP_CHANGE_SUCCESSFUL)
        {
            result.ErrorMessage = $"Windows refused the display mode change (code {rc}).";
            _logger.LogWarning("ChangeDisplaySettingsEx({Device}, {Width}x{Height}) returned {Code}", deviceName, width, height, rc);
            return result;
        }

        var current = NewDevMode();
        if (EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref current))
        {
            result.AppliedWidth = current.dmPelsWidth;
            result.AppliedHeight = current.dmPelsHeight;
            result.AppliedFrequency = current.dmDisplayFrequency;
        }
        else
        {
            result.AppliedWidth = chosen.Value.Width;
            result.AppliedHeight = chosen.Value.Height;
            result.AppliedFrequency = chosen.Value.Frequency;
        }
        result.Success = true;
        RequestKeyFrame();
        _logger.LogInformation("Display {DisplayIndex} set to {Width}x{Height}@{Hz}Hz", displayIndex, result.AppliedWidth, result.AppliedHeight, result.AppliedFrequency);
        return result;
    }

    /// <summary>Displays in the order Windows lists them, with their physical pixel bounds.</summary>
    public IReadOnlyList<DisplayInfo> GetDisplays()
    {
        var screens = Screen.AllScreens;
        var displays = new List<DisplayInfo>(screens.Length);
        for (var i = 0; i < screens.Length; i++)
        {
            var bounds = GetPhysicalBounds(screens[i]);
            displays.Add(new DisplayInfo
            {
                Index = i,
                Name = screens[i].DeviceName,
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height,
                IsPrimary = screens[i].Primary
            });
        }
        return displays;
    }

    public Rectangle GetCurrentDisplayBounds()
    {
        var display = CurrentDisplay();
        return display == null ? Rectangle.Empty : Screen.AllScreens[display.Index].Bounds;
    }

    public (int width, int height) GetCurrentPhysicalResolution()
    {
        var display = CurrentDisplay();
        return display == null ? (0, 0) : (display.Width, display.Height);
    }

    public (int x, int y) GetCurrentPhysicalOrigin()
    {
        var display = CurrentDisplay();
        return display == null ? (0, 0) : (display.X, display.Y);
    }

    public CaptureMetricsSnapshot GetMetricsSnapshot()
    {
        lock (_lock)
        {
            // Every frame carries the full image, so no change ratio is measured and no bytes are
            // saved against a key frame.
            return new CaptureMetricsSnapshot(
                _keyFrames,
                _deltaFrames,
                _keyframeBytes,
                _deltaBytes,
                0, 0, 0, 0)
            {
                AverageEncodeMilliseconds = _encodedFrames == 0 ? 0 : _encodeMillisecondsSum / _encodedFrames
            };
        }
    }

    private DisplayInfo? CurrentDisplay()
    {
        int index;
        lock (_lock) index = _displayIndex;
        return SelectDisplay(GetDisplays(), index);
    }

    private ScreenFrame CaptureFrame()
    {
        lock (_captureGate)
        {
            int displayIndex, quality, targetWidth, targetHeight;
            bool drawCursor, keyFrame;
            lock (_lock)
            {
                displayIndex = _displayIndex;
                quality = _quality;
                targetWidth = _targetWidth;
                targetHeight = _targetHeight;
                drawCursor = _drawCursor;
                keyFrame = _keyFramePending;
                _keyFramePending = false;
            }

            try
            {
                return CaptureDisplay(displayIndex, quality, targetWidth, targetHeight, drawCursor, keyFrame);
            }
            catch
            {
                // A frame that never went out must not use up a pending key frame.
                if (keyFrame) RequestKeyFrame();
                throw;
            }
        }
    }

    private ScreenFrame CaptureDisplay(int displayIndex, int quality, int targetWidth, int targetHeight, bool drawCursor, bool keyFrame)
    {
        var display = SelectDisplay(GetDisplays(), displayIndex)
            ?? throw new InvalidOperationException("No display is available for capture.");

        using var screen = new Bitmap(display.Width, display.Height, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(screen))
        {
            graphics.CopyFromScreen(display.X, display.Y, 0, 0, new Size(display.Width, display.Height), CopyPixelOperation.SourceCopy);
            if (drawCursor) DrawCursor(graphics, display.X, display.Y);
        }

        // A frame of another size than the previous one becomes a key frame.
        if (_previousWidth != screen.Width || _previousHeight != screen.Height) keyFrame = true;
        (_previousWidth, _previousHeight) = (screen.Width, screen.Height);

        var encodeTimer = Stopwatch.StartNew();
        var (width, height) = ComputeCaptureSize(display.Width, display.Height, targetWidth, targetHeight);
        byte[] data;
        if (width == display.Width && height == display.Height)
        {
            data = EncodeJpeg(screen, quality);
        }
        else
        {
            using var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(screen, 0, 0, width, height);
            }
            data = EncodeJpeg(scaled, quality);
        }
        encodeTimer.Stop();

        lock (_lock)
        {
            if (keyFrame)
            {
                _keyFrames++;
                _keyframeBytes += data.Length;
            }
            else
            {
                _deltaFrames++;
                _deltaBytes += data.Length;
            }
            _encodedFrames++;
            _encodeMillisecondsSum += encodeTimer.Elapsed.TotalMilliseconds;
        }

        return new ScreenFrame
        {
            Data = data,
            Width = width,
            Height = height,
            DisplayIndex = display.Index,
            IsKeyFrame = keyFrame,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    private byte[] EncodeJpeg(Bitmap bitmap, int quality)
    {
        _jpegCodec ??= ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
        using var stream = new MemoryStream();
        bitmap.Save(stream, _jpegCodec, parameters);
        return stream.ToArray();
    }

    private static void DrawCursor(Graphics graphics, int originX, int originY)
    {
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref info) || (info.flags & CURSOR_SHOWING) == 0 || info.hCursor == IntPtr.Zero) return;

        int hotspotX = 0, hotspotY = 0;
        if (GetIconInfo(info.hCursor, out var icon))
        {
            hotspotX = icon.xHotspot;
            hotspotY = icon.yHotspot;
            if (icon.hbmMask != IntPtr.Zero) DeleteObject(icon.hbmMask);
            if (icon.hbmColor != IntPtr.Zero) DeleteObject(icon.hbmColor);
        }

        var hdc = graphics.GetHdc();
        try
        {
            DrawIconEx(hdc, info.ptScreenPos.X - originX - hotspotX, info.ptScreenPos.Y - originY - hotspotY, info.hCursor, 0, 0, 0, IntPtr.Zero, DI_NORMAL);
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
        }
    }

    private static Rectangle GetPhysicalBounds(Screen screen)
    {
        var mode = NewDevMode();
        if (EnumDisplaySettings(screen.DeviceName, ENUM_CURRENT_SETTINGS, ref mode) && mode.dmPelsWidth > 0 && mode.dmPelsHeight > 0)
            return new Rectangle(mode.dmPositionX, mode.dmPositionY, mode.dmPelsWidth, mode.dmPelsHeight);
        return screen.Bounds;
    }

    private static DEVMODE NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    /// <summary>The requested display, else the primary one, else the first; null when there is none.</summary>
    internal static DisplayInfo? SelectDisplay(IReadOnlyList<DisplayInfo> displays, int requestedIndex) =>
        displays.FirstOrDefault(d => d.Index == requestedIndex)
        ?? displays.FirstOrDefault(d => d.IsPrimary)
        ?? displays.FirstOrDefault();

    /// <summary>
    /// Fits the display into the requested size keeping its aspect ratio and never enlarging it; a
    /// side given as 0 or less does not limit.
    /// </summary>
    internal static (int width, int height) ComputeCaptureSize(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        var scale = 1.0;
        if (targetWidth > 0) scale = Math.Min(scale, (double)targetWidth / sourceWidth);
        if (targetHeight > 0) scale = Math.Min(scale, (double)targetHeight / sourceHeight);
        if (scale >= 1.0) return (sourceWidth, sourceHeight);
        var width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        if (targetWidth > 0) width = Math.Min(width, targetWidth);
        if (targetHeight > 0) height = Math.Min(height, targetHeight);
        return (width, height);
    }

    internal static int ClampQuality(int quality) => Math.Clamp(quality, 1, 100);

    /// <summary>Null when the request can be tried; otherwise the reason it is refused.</summary>
    internal static string? ValidateResolutionRequest(int displayIndex, int displayCount, int width, int height)
    {
        if (width <= 0 || height <= 0) return $"Invalid resolution {width}x{height}.";
        if (displayIndex < 0 || displayIndex >= displayCount) return $"Display {displayIndex} does not exist.";
        return null;
    }

    /// <summary>A mode of exactly the requested size, with the deepest colour and then the highest refresh rate.</summary>
    internal static DisplayMode? SelectDisplayMode(IEnumerable<DisplayMode> modes, int width, int height) =>
        modes.Where(m => m.Width == width && m.Height == height)
            .OrderByDescending(m => m.BitsPerPixel)
            .ThenByDescending(m => m.Frequency)
            .Select(m => (DisplayMode?)m)
            .FirstOrDefault();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CURSORINFO info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon, int width, int height, int step, IntPtr brush, int flags);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}

using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

public class CaptureInputTests
{
    private static List<DisplayInfo> Displays(params (int index, bool primary)[] items) =>
        items.Select(i => new DisplayInfo { Index = i.index, Width = 1000 + i.index, Height = 700, IsPrimary = i.primary }).ToList();

    [Theory]
    [InlineData(1, 1)]   // the requested display exists
    [InlineData(5, 2)]   // missing index: the primary display
    public void SelectDisplay_PrefersRequestedThenPrimary(int requested, int expected)
    {
        var displays = Displays((0, false), (1, false), (2, true));

        Assert.Equal(expected, DxgiScreenCaptureService.SelectDisplay(displays, requested)!.Index);
    }

    [Fact]
    public void SelectDisplay_FallsBackToFirstWithoutPrimary_AndNullWithoutDisplays()
    {
        Assert.Equal(3, DxgiScreenCaptureService.SelectDisplay(Displays((3, false), (4, false)), 9)!.Index);
        Assert.Null(DxgiScreenCaptureService.SelectDisplay(new List<DisplayInfo>(), 0));
    }

    [Theory]
    [InlineData(1920, 1080, 0, 0, 1920, 1080)]      // 0x0 (the broker's manual quality reset) keeps the display size
    [InlineData(1920, 1080, 1280, 0, 1280, 720)]    // one side given limits both
    [InlineData(1920, 1080, 0, 540, 960, 540)]
    [InlineData(1920, 1200, 1280, 720, 1152, 720)]  // aspect ratio kept inside the box
    [InlineData(1280, 720, 3840, 2160, 1280, 720)]  // never enlarged
    public void ComputeCaptureSize_FitsInsideRequestKeepingAspect(int sw, int sh, int tw, int th, int ew, int eh)
    {
        Assert.Equal((ew, eh), DxgiScreenCaptureService.ComputeCaptureSize(sw, sh, tw, th));
    }

    [Theory]
    [InlineData(0, 2, 1920, 1080, true)]
    [InlineData(2, 2, 1920, 1080, false)]  // past the last display
    [InlineData(0, 2, 0, 1080, false)]
    public void ValidateResolutionRequest_RefusesBadIndexOrSize(int index, int count, int width, int height, bool accepted)
    {
        var error = DxgiScreenCaptureService.ValidateResolutionRequest(index, count, width, height);

        Assert.Equal(accepted, error == null);
    }

    [Fact]
    public void SelectDisplayMode_TakesExactSizeWithDeepestColourThenHighestRate()
    {
        var modes = new[]
        {
            new DxgiScreenCaptureService.DisplayMode(1920, 1080, 32, 60),
            new DxgiScreenCaptureService.DisplayMode(1920, 1080, 16, 144),
            new DxgiScreenCaptureService.DisplayMode(1920, 1080, 32, 120),
            new DxgiScreenCaptureService.DisplayMode(2560, 1440, 32, 165),
        };

        Assert.Equal(new DxgiScreenCaptureService.DisplayMode(1920, 1080, 32, 120), DxgiScreenCaptureService.SelectDisplayMode(modes, 1920, 1080));
        Assert.Null(DxgiScreenCaptureService.SelectDisplayMode(modes, 1366, 768));
    }

    // ---- Input translation ----

    [Theory]
    [InlineData(65, null, "a", 0x41)]          // the viewer's virtual-key code wins
    [InlineData(300, "KeyA", null, 0x41)]      // out-of-range KeyCode is ignored
    [InlineData(0, "KeyQ", "a", 0x51)]         // physical key code before the key name
    [InlineData(0, "Digit7", "&", 0x37)]
    [InlineData(0, "Numpad3", null, 0x63)]
    [InlineData(0, "F11", null, 0x7A)]
    [InlineData(0, "ArrowLeft", null, 0x25)]
    [InlineData(0, null, "Enter", 0x0D)]
    [InlineData(0, null, "b", 0x42)]
    [InlineData(0, null, "5", 0x35)]
    [InlineData(0, null, "F5", 0x74)]
    [InlineData(0, null, "F25", 0)]
    [InlineData(0, "Unidentified", "\u00e9", 0)]  // a character only
    public void ResolveVirtualKey_KeyCodeThenCodeThenKeyName(int keyCode, string? code, string? key, int expected)
    {
        Assert.Equal(expected, InputInjectionService.ResolveVirtualKey(keyCode, code, key));
    }

    [Fact]
    public void TranslateKey_MarksExtendedKeysAndReleases()
    {
        var down = InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "down", Key = "ArrowUp", Code = "ArrowUp" });
        var up = InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "keyup", Key = "Enter", Code = "NumpadEnter" });
        var plain = InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "down", Key = "a", Code = "KeyA" });

        Assert.Equal((ushort)0x26, Assert.Single(down).vk);
        Assert.Equal(InputInjectionService.KEYEVENTF_EXTENDEDKEY, down[0].flags);
        Assert.Equal(InputInjectionService.KEYEVENTF_EXTENDEDKEY | InputInjectionService.KEYEVENTF_KEYUP, Assert.Single(up).flags);
        Assert.Equal(0u, Assert.Single(plain).flags);
    }

    [Theory]
    [InlineData(17, "ControlRight", true)]   // KeyCode is the generic VK; only the code tells the right-hand key
    [InlineData(17, "ControlLeft", false)]
    [InlineData(111, "NumpadDivide", true)]
    public void TranslateKey_MarksRightHandModifiersExtended_WhenKeyCodeIsGeneric(int keyCode, string code, bool extended)
    {
        var step = Assert.Single(InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "down", KeyCode = keyCode, Code = code }));

        Assert.Equal(extended ? InputInjectionService.KEYEVENTF_EXTENDEDKEY : 0u, step.flags);
    }

    [Fact]
    public void TranslateKey_TypesUnmappedCharactersAsUnicode_AndIgnoresUnknownActions()
    {
        var steps = InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "press", Key = "\u00e9" });

        Assert.Equal(new[]
        {
            ((ushort)0, '\u00e9', InputInjectionService.KEYEVENTF_UNICODE),
            ((ushort)0, '\u00e9', InputInjectionService.KEYEVENTF_UNICODE | InputInjectionService.KEYEVENTF_KEYUP)
        }, steps);
        Assert.Empty(InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "hold", Key = "a" }));
        Assert.Empty(InputInjectionService.TranslateKey(new KeyboardInputEvent { Action = "down", Key = "Unidentified" }));
    }

    [Theory]
    [InlineData("move", "", new uint[0])]
    [InlineData("down", "left", new uint[] { InputInjectionService.MOUSEEVENTF_LEFTDOWN })]
    [InlineData("up", "right", new uint[] { InputInjectionService.MOUSEEVENTF_RIGHTUP })]
    [InlineData("Down", "1", new uint[] { InputInjectionService.MOUSEEVENTF_MIDDLEDOWN })]  // browser button number
    [InlineData("click", "left", new uint[] { InputInjectionService.MOUSEEVENTF_LEFTDOWN, InputInjectionService.MOUSEEVENTF_LEFTUP })]
    [InlineData("dblclick", "left", new uint[] { InputInjectionService.MOUSEEVENTF_LEFTDOWN, InputInjectionService.MOUSEEVENTF_LEFTUP, InputInjectionService.MOUSEEVENTF_LEFTDOWN, InputInjectionService.MOUSEEVENTF_LEFTUP })]
    public void TranslateMouse_MapsActionAndButtonToSendInputFlags(string action, string button, uint[] expected)
    {
        Assert.Equal(expected, InputInjectionService.TranslateMouse(action, button, 0)!.Select(s => s.flags));
    }

    [Fact]
    public void TranslateMouse_WheelFlipsBrowserDirection_AndRejectsUnknowns()
    {
        Assert.Equal((InputInjectionService.MOUSEEVENTF_WHEEL, -120), Assert.Single(InputInjectionService.TranslateMouse("wheel", "", 120)!));
        Assert.Null(InputInjectionService.TranslateMouse("hover", "left", 0));
        Assert.Null(InputInjectionService.TranslateMouse("down", "x1", 0));
    }

    [Theory]
    [InlineData(0, 0, -1920, 0, 3840, 1080, 32776, 0)]        // primary to the right of a second display
    [InlineData(-50, 5000, 0, 0, 1920, 1080, 0, 65535)]       // outside the desktop: clamped
    public void NormalizeAbsolute_MapsDesktopPixelsOntoVirtualScreen(int x, int y, int vx, int vy, int vw, int vh, int ex, int ey)
    {
        Assert.Equal((ex, ey), InputInjectionService.NormalizeAbsolute(x, y, vx, vy, vw, vh));
    }

    [Theory]
    [InlineData("Ctrl + Alt + Delete", "ctrl+alt+del")]
    [InlineData("Control-Shift-Escape", "ctrl+shift+esc")]
    [InlineData("Windows+R", "win+r")]
    [InlineData("meta", "win")]
    public void NormalizeSpecialKey_UnifiesSpellings(string name, string expected)
    {
        Assert.Equal(expected, InputInjectionService.NormalizeSpecialKey(name));
    }

    [Fact]
    public void SpecialKeySteps_PressInOrderReleaseInReverse()
    {
        var steps = InputInjectionService.SpecialKeySteps("alt+tab")!;
        var up = InputInjectionService.KEYEVENTF_KEYUP;

        Assert.Equal(new (ushort, uint)[] { (0x12, 0), (0x09, 0), (0x09, up), (0x12, up) }, steps.Select(s => (s.vk, s.flags)));
        Assert.Equal(InputInjectionService.KEYEVENTF_EXTENDEDKEY, InputInjectionService.SpecialKeySteps("win")![0].flags);
        Assert.Null(InputInjectionService.SpecialKeySteps("ctrl+alt+del"));  // not a SendInput chord
        Assert.Null(InputInjectionService.SpecialKeySteps("f13"));
    }

    [Theory]
    [InlineData("Ctrl+Alt+Del", "Secure attention sequence request failed")]  // off Windows no service answers
    [InlineData("ctrl+alt+bogus", "Unknown special key ctrl+alt+bogus")]
    public async Task InjectSpecialKey_SendsCtrlAltDelThroughSecureAttention(string name, string expectedLog)
    {
        var logger = new ListLogger<InputInjectionService>();
        var service = new InputInjectionService(logger, null!);

        await service.InjectSpecialKeyAsync(name);

        Assert.Contains(expectedLog, logger.Messages);
    }

    private sealed class ListLogger<T> : Microsoft.Extensions.Logging.ILogger<T>
    {
        public List<string> Messages { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => true;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Messages.Add(formatter(state, exception));
    }

    // ---- Clipboard monitor (sequence number and clipboard reader injected) ----

    public enum ClipboardSkip { AckedEcho, OversizeText, OversizeImage, Empty }

    [Fact]
    public async Task ClipboardMonitor_SendsNewContentOnce()
    {
        var reads = new Queue<ClipboardData?>(new[] { Text("hello"), Text("hello"), Text("world") });
        var sent = await RunMonitorAsync(reads, expected: 2, maxBytes: 1000, ack: null);

        Assert.Equal(new[] { "hello", "world" }, sent.Select(d => d.Text));
    }

    [Theory]
    [InlineData(ClipboardSkip.AckedEcho)]
    [InlineData(ClipboardSkip.OversizeText)]
    [InlineData(ClipboardSkip.OversizeImage)]
    [InlineData(ClipboardSkip.Empty)]
    public async Task ClipboardMonitor_SkipsEchoesOversizeAndEmpty(ClipboardSkip skip)
    {
        var skipped = skip switch
        {
            ClipboardSkip.AckedEcho => Text("from viewer"),
            ClipboardSkip.OversizeText => Text(new string('x', 17)),
            ClipboardSkip.OversizeImage => new ClipboardData { Type = "image", Data = new byte[17] },
            _ => null
        };
        var reads = new Queue<ClipboardData?>(new[] { skipped, Text("local") });

        var sent = await RunMonitorAsync(reads, expected: 1, maxBytes: 16,
            ack: skip == ClipboardSkip.AckedEcho ? Text("from viewer") : null);

        Assert.Equal("local", Assert.Single(sent).Text);
    }

    [Fact]
    public async Task ClipboardMonitor_FilesAreComparedByName()
    {
        var files = new ClipboardData { Type = "files", FileNames = ["C:\\a.txt", "C:\\b.txt"] };
        var sameFiles = new ClipboardData { Type = "files", FileNames = ["C:\\a.txt", "C:\\b.txt"] };
        var otherFiles = new ClipboardData { Type = "files", FileNames = ["C:\\c.txt"] };
        var reads = new Queue<ClipboardData?>(new[] { files, sameFiles, otherFiles });

        var sent = await RunMonitorAsync(reads, expected: 2, maxBytes: 16, ack: null);

        Assert.Equal(new[] { "C:\\a.txt", "C:\\c.txt" }, sent.Select(d => d.FileNames![0]));
    }

    private static ClipboardData Text(string text) => new() { Type = "text", Text = text, Data = [] };

    /// <summary>
    /// Runs the monitor with a new sequence number on every poll, feeding it the queued reads, until
    /// it has sent the expected count (or 5 s pass), then stops it.
    /// </summary>
    private static async Task<List<ClipboardData>> RunMonitorAsync(Queue<ClipboardData?> reads, int expected, long maxBytes, ClipboardData? ack)
    {
        uint sequence = 0;
        var sent = new List<ClipboardData>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var service = new ClipboardService(
            NullLogger<ClipboardService>.Instance,
            () => ++sequence,
            () => Task.FromResult(reads.Count > 0 ? reads.Dequeue() : null));
        if (ack != null) service.AckApplied(ack);

        service.StartMonitoring(data =>
        {
            lock (sent)
            {
                sent.Add(data);
                if (sent.Count == expected) done.TrySetResult();
            }
            return Task.CompletedTask;
        }, maxBytes, intervalMs: 1);
        try
        {
            await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // A few more polls with nothing new must send nothing more.
            await Task.Delay(30);
        }
        finally
        {
            service.StopMonitoring();
        }
        lock (sent) return sent.ToList();
    }
}

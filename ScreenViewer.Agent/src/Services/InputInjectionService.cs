using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Replays the viewer's mouse and keyboard input with SendInput. Mouse positions are physical pixels
/// relative to the display being captured; keys come as browser key names and codes.
/// </summary>
public partial class InputInjectionService : IInputInjectionService
{
    private const uint INPUT_MOUSE = 0;
    private const uint INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const int SM_XVIRTUALSCREEN = 76;
    private const int SM_YVIRTUALSCREEN = 77;
    private const int SM_CXVIRTUALSCREEN = 78;
    private const int SM_CYVIRTUALSCREEN = 79;

    private readonly ILogger<InputInjectionService> _logger;
    private readonly IScreenCaptureService _capture;

    public InputInjectionService(ILogger<InputInjectionService> logger, IScreenCaptureService capture)
    {
        _logger = logger;
        _capture = capture;
    }

    public Task InjectMouseEventAsync(MouseInputEvent mouseEvent)
    {
        var steps = TranslateMouse(mouseEvent.Action, mouseEvent.Button, mouseEvent.ScrollDelta);
        if (steps == null)
        {
            _logger.LogDebug("Ignoring mouse event {Action}/{Button}", mouseEvent.Action, mouseEvent.Button);
            return Task.CompletedTask;
        }

        var (originX, originY) = _capture.GetCurrentPhysicalOrigin();
        var (x, y) = NormalizeAbsolute(
            originX + mouseEvent.X, originY + mouseEvent.Y,
            GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

        var inputs = new List<INPUT> { MouseInput(x, y, MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, 0) };
        foreach (var (flags, data) in steps)
            inputs.Add(MouseInput(0, 0, flags, data));
        Send(inputs);
        return Task.CompletedTask;
    }

    public Task InjectKeyboardEventAsync(KeyboardInputEvent keyboardEvent)
    {
        var steps = TranslateKey(keyboardEvent);
        if (steps.Count == 0)
        {
            _logger.LogDebug("No key for {Action} {Key}/{Code}", keyboardEvent.Action, keyboardEvent.Key, keyboardEvent.Code);
            return Task.CompletedTask;
        }
        Send(steps.Select(KeyInput).ToList());
        return Task.CompletedTask;
    }

    public async Task InjectSpecialKeyAsync(string specialKey)
    {
        var name = NormalizeSpecialKey(specialKey);
        if (SecureAttentionNames.Contains(name))
        {
            // SendInput cannot raise the secure attention sequence; the service process does it.
            var sent = await SecureAttentionBrokerService.RequestSecureAttentionAsync();
            if (sent) _logger.LogInformation("Secure attention sequence requested");
            else _logger.LogWarning("Secure attention sequence request failed");
            return;
        }

        var steps = SpecialKeySteps(name);
        if (steps == null)
        {
            _logger.LogWarning("Unknown special key {SpecialKey}", specialKey);
            return;
        }
        Send(steps.Select(KeyInput).ToList());
    }

    private void Send(List<INPUT> inputs)
    {
        var array = inputs.ToArray();
        var sent = SendInput((uint)array.Length, array, Marshal.SizeOf<INPUT>());
        if (sent != array.Length)
        {
            // Typically UIPI (an elevated window has focus) or the secure desktop is shown.
            _logger.LogDebug("SendInput injected {Sent}/{Total} inputs (error {Error})", sent, array.Length, Marshal.GetLastWin32Error());
        }
    }

    private static INPUT MouseInput(int dx, int dy, uint flags, int data) => new()
    {
        type = INPUT_MOUSE,
        u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = unchecked((uint)data), dwFlags = flags } }
    };

    /// <summary>A virtual key is sent with its scan code; a character (no key) as Unicode.</summary>
    private static INPUT KeyInput((ushort vk, char unicode, uint flags) step) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion
        {
            ki = step.vk != 0
                ? new KEYBDINPUT { wVk = step.vk, wScan = (ushort)MapVirtualKey(step.vk, 0), dwFlags = step.flags }
                : new KEYBDINPUT { wScan = step.unicode, dwFlags = step.flags }
        }
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}

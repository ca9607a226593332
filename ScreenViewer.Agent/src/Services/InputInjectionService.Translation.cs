using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// The rules that turn a viewer's mouse and key events into SendInput steps.
/// </summary>
public partial class InputInjectionService
{
    internal const uint MOUSEEVENTF_MOVE = 0x0001;
    internal const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    internal const uint MOUSEEVENTF_LEFTUP = 0x0004;
    internal const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    internal const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    internal const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    internal const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    internal const uint MOUSEEVENTF_WHEEL = 0x0800;
    internal const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    internal const uint KEYEVENTF_KEYUP = 0x0002;
    internal const uint KEYEVENTF_UNICODE = 0x0004;

    private const ushort VK_TAB = 0x09, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_ESCAPE = 0x1B,
        VK_SNAPSHOT = 0x2C, VK_LWIN = 0x5B, VK_F4 = 0x73;

    /// <summary>Browser <c>KeyboardEvent.code</c> names that are not letters, digits, F-keys or numpad digits.</summary>
    private static readonly Dictionary<string, ushort> CodeKeys = new(StringComparer.Ordinal)
    {
        ["Enter"] = 0x0D, ["NumpadEnter"] = 0x0D, ["Escape"] = 0x1B, ["Backspace"] = 0x08, ["Tab"] = 0x09,
        ["Space"] = 0x20, ["ShiftLeft"] = 0xA0, ["ShiftRight"] = 0xA1, ["ControlLeft"] = 0xA2,
        ["ControlRight"] = 0xA3, ["AltLeft"] = 0xA4, ["AltRight"] = 0xA5, ["MetaLeft"] = 0x5B,
        ["MetaRight"] = 0x5C, ["OSLeft"] = 0x5B, ["OSRight"] = 0x5C, ["ContextMenu"] = 0x5D,
        ["CapsLock"] = 0x14, ["NumLock"] = 0x90, ["ScrollLock"] = 0x91, ["Pause"] = 0x13,
        ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26,
        ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28, ["NumpadMultiply"] = 0x6A, ["NumpadAdd"] = 0x6B,
        ["NumpadSubtract"] = 0x6D, ["NumpadDecimal"] = 0x6E, ["NumpadDivide"] = 0x6F,
        ["Semicolon"] = 0xBA, ["Equal"] = 0xBB, ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE,
        ["Slash"] = 0xBF, ["Backquote"] = 0xC0, ["BracketLeft"] = 0xDB, ["Backslash"] = 0xDC,
        ["BracketRight"] = 0xDD, ["Quote"] = 0xDE, ["IntlBackslash"] = 0xE2
    };

    /// <summary>Browser <c>KeyboardEvent.key</c> names of keys that type no character.</summary>
    private static readonly Dictionary<string, ushort> NamedKeys = new(StringComparer.Ordinal)
    {
        ["Enter"] = 0x0D, ["Escape"] = 0x1B, ["Esc"] = 0x1B, ["Backspace"] = 0x08, ["Tab"] = 0x09,
        [" "] = 0x20, ["Shift"] = 0x10, ["Control"] = 0x11, ["Alt"] = 0x12, ["AltGraph"] = 0xA5,
        ["Meta"] = 0x5B, ["OS"] = 0x5B, ["ContextMenu"] = 0x5D, ["CapsLock"] = 0x14, ["NumLock"] = 0x90,
        ["ScrollLock"] = 0x91, ["Pause"] = 0x13, ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D,
        ["Delete"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
        ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26, ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28
    };

    /// <summary>Virtual keys that SendInput must mark as extended.</summary>
    private static readonly HashSet<ushort> ExtendedKeys =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5
    ];

    /// <summary>Key chords a viewer can ask for by name; Ctrl+Alt+Del goes through the secure-attention service instead.</summary>
    private static readonly Dictionary<string, ushort[]> SpecialKeyChords = new(StringComparer.Ordinal)
    {
        ["ctrl+shift+esc"] = [VK_CONTROL, VK_SHIFT, VK_ESCAPE],
        ["ctrl+esc"] = [VK_CONTROL, VK_ESCAPE],
        ["alt+tab"] = [VK_MENU, VK_TAB],
        ["alt+f4"] = [VK_MENU, VK_F4],
        ["win"] = [VK_LWIN],
        ["win+d"] = [VK_LWIN, 'D'],
        ["win+e"] = [VK_LWIN, 'E'],
        ["win+r"] = [VK_LWIN, 'R'],
        ["printscreen"] = [VK_SNAPSHOT]
    };

    private static readonly HashSet<string> SecureAttentionNames = ["ctrl+alt+del", "ctrlaltdel", "sas"];

    /// <summary>
    /// The SendInput button steps for a viewer mouse action, after the pointer has moved; null for an
    /// action or button this agent does not know. Buttons are names or browser button numbers.
    /// </summary>
    internal static IReadOnlyList<(uint flags, int data)>? TranslateMouse(string? action, string? button, int scrollDelta)
    {
        var act = (action ?? string.Empty).Trim().ToLowerInvariant();
        if (act is "move" or "mousemove") return [];
        // Browser wheel deltas grow downwards; Windows wheel data grows away from the user.
        if (act is "wheel" or "scroll") return [(MOUSEEVENTF_WHEEL, -scrollDelta)];

        (uint down, uint up)? pair = (button ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "left" or "0" => (MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP),
            "middle" or "1" => (MOUSEEVENTF_MIDDLEDOWN, MOUSEEVENTF_MIDDLEUP),
            "right" or "2" => (MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP),
            _ => null
        };
        if (pair == null) return null;
        var (d, u) = pair.Value;
        return act switch
        {
            "down" or "mousedown" => [(d, 0)],
            "up" or "mouseup" => [(u, 0)],
            "click" => [(d, 0), (u, 0)],
            "dblclick" or "doubleclick" => [(d, 0), (u, 0), (d, 0), (u, 0)],
            _ => null
        };
    }

    /// <summary>A desktop pixel as SendInput's 0..65535 position across the virtual screen.</summary>
    internal static (int x, int y) NormalizeAbsolute(int x, int y, int virtualX, int virtualY, int virtualWidth, int virtualHeight)
    {
        static int Scale(int value, int start, int length) =>
            length <= 1 ? 0 : Math.Clamp((int)Math.Round((value - start) * 65535.0 / (length - 1)), 0, 65535);
        return (Scale(x, virtualX, virtualWidth), Scale(y, virtualY, virtualHeight));
    }

    /// <summary>Whether an action presses, releases or does both ("press").</summary>
    internal static (bool down, bool up) TranslateKeyAction(string? action) =>
        (action ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "down" or "keydown" => (true, false),
            "up" or "keyup" => (false, true),
            "press" or "keypress" => (true, true),
            _ => (false, false)
        };

    /// <summary>
    /// The SendInput key steps for a viewer key event: the virtual key, or the typed character as
    /// Unicode when no key stands for it; empty for an unknown action or key.
    /// </summary>
    internal static List<(ushort vk, char unicode, uint flags)> TranslateKey(KeyboardInputEvent keyboardEvent)
    {
        var steps = new List<(ushort vk, char unicode, uint flags)>();
        var (down, up) = TranslateKeyAction(keyboardEvent.Action);
        if (!down && !up) return steps;

        var vk = ResolveVirtualKey(keyboardEvent.KeyCode, keyboardEvent.Code, keyboardEvent.Key);
        if (vk != 0)
        {
            var flags = IsExtendedKey(vk, keyboardEvent.Code) ? KEYEVENTF_EXTENDEDKEY : 0;
            if (down) steps.Add((vk, '\0', flags));
            if (up) steps.Add((vk, '\0', flags | KEYEVENTF_KEYUP));
        }
        else if (!string.IsNullOrEmpty(keyboardEvent.Key) && keyboardEvent.Key.Length <= 2)
        {
            // A character with no key of its own (one UTF-16 unit, or a surrogate pair).
            foreach (var ch in keyboardEvent.Key)
            {
                if (down) steps.Add((0, ch, KEYEVENTF_UNICODE));
                if (up) steps.Add((0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
            }
        }
        return steps;
    }

    /// <summary>A named chord pressed in order and released in reverse; null for an unknown name.</summary>
    internal static List<(ushort vk, char unicode, uint flags)>? SpecialKeySteps(string normalizedName)
    {
        if (!SpecialKeyChords.TryGetValue(normalizedName, out var chord)) return null;
        var steps = new List<(ushort vk, char unicode, uint flags)>();
        foreach (var vk in chord)
            steps.Add((vk, '\0', ExtendedKeys.Contains(vk) ? KEYEVENTF_EXTENDEDKEY : 0));
        for (var i = chord.Length - 1; i >= 0; i--)
            steps.Add((chord[i], '\0', (ExtendedKeys.Contains(chord[i]) ? KEYEVENTF_EXTENDEDKEY : 0) | KEYEVENTF_KEYUP));
        return steps;
    }

    /// <summary>
    /// The virtual key for a viewer key: its KeyCode when given, else the physical key code, else the
    /// key name; 0 when the key only types a character.
    /// </summary>
    internal static ushort ResolveVirtualKey(int keyCode, string? code, string? key)
    {
        if (keyCode is > 0 and < 255) return (ushort)keyCode;
        if (!string.IsNullOrEmpty(code))
        {
            if (CodeKeys.TryGetValue(code, out var vk)) return vk;
            if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal) && code[3] is >= 'A' and <= 'Z') return code[3];
            if (code.Length == 6 && code.StartsWith("Digit", StringComparison.Ordinal) && char.IsAsciiDigit(code[5])) return code[5];
            if (code.Length == 7 && code.StartsWith("Numpad", StringComparison.Ordinal) && char.IsAsciiDigit(code[6])) return (ushort)(0x60 + code[6] - '0');
            if (FunctionKey(code) is var fk && fk != 0) return fk;
        }
        if (!string.IsNullOrEmpty(key))
        {
            if (NamedKeys.TryGetValue(key, out var vk)) return vk;
            if (key.Length == 1 && char.IsAsciiLetter(key[0])) return char.ToUpperInvariant(key[0]);
            if (key.Length == 1 && char.IsAsciiDigit(key[0])) return key[0];
            if (FunctionKey(key) is var fk && fk != 0) return fk;
        }
        return 0;
    }

    private static ushort FunctionKey(string name) =>
        name.Length is 2 or 3 && name[0] == 'F' && int.TryParse(name.AsSpan(1), out var n) && n is >= 1 and <= 24
            ? (ushort)(0x70 + n - 1)
            : (ushort)0;

    /// <summary>A KeyCode gives the generic Ctrl/Alt key; the physical code tells the right-hand one.</summary>
    internal static bool IsExtendedKey(ushort vk, string? code) =>
        ExtendedKeys.Contains(vk) || code is "NumpadEnter" or "ControlRight" or "AltRight" or "MetaRight";

    /// <summary>Lower case, no spaces, '-' as '+', and the usual spellings of the modifier names unified.</summary>
    internal static string NormalizeSpecialKey(string? specialKey)
    {
        var parts = (specialKey ?? string.Empty).Replace(" ", string.Empty).Replace('-', '+').ToLowerInvariant().Split('+');
        for (var i = 0; i < parts.Length; i++)
        {
            parts[i] = parts[i] switch
            {
                "control" => "ctrl",
                "delete" => "del",
                "escape" => "esc",
                "windows" or "meta" => "win",
                _ => parts[i]
            };
        }
        return string.Join('+', parts);
    }
}

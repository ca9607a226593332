namespace ScreenViewer.Shared.Models;

public class ClipboardData
{
    /// <summary>"text", "image" or "files".</summary>
    public string Type { get; set; } = "text";
    public string? Text { get; set; }
    public byte[]? Data { get; set; }
    public List<string>? FileNames { get; set; }
}

public class ChatMessage
{
    public string From { get; set; } = string.Empty;
    public string? Message { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string? SenderName { get; set; }
}

public class AudioChunk
{
    public byte[] Data { get; set; } = [];
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int BitsPerSample { get; set; }
    /// <summary>Capture time in Unix milliseconds.</summary>
    public long Timestamp { get; set; }
}

/// <summary>
/// One encoded screen image of the shown display.
/// </summary>
public class ScreenFrame
{
    public byte[] Data { get; set; } = [];
    public int Width { get; set; }
    public int Height { get; set; }
    public int DisplayIndex { get; set; }
    public bool IsKeyFrame { get; set; }
    /// <summary>Capture time in Unix milliseconds.</summary>
    public long Timestamp { get; set; }
}

public class DisplayInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>
/// A viewer's request to open a session on this agent.
/// </summary>
public class ConnectRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ViewerConnectionId { get; set; } = string.Empty;
    public string? ViewerEmail { get; set; }
    public string? ViewerName { get; set; }
    public string? AuthenticationRequestId { get; set; }
    public bool IsUnattended { get; set; }
    public bool RequireConsent { get; set; }
}

public class SessionPassword
{
    public string Password { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

public class ConsentPrompt
{
    public string? RequestId { get; set; }
    public string? OperatorName { get; set; }
    public string? OperatorEmail { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
}

using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Infrastructure;

internal static class SessionPasswordHandoff
{
    private static readonly TimeSpan HandoffTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SharedStateTtl = TimeSpan.FromHours(24);
    private const string HandoffFileName = "session-handoff.json";

    public static bool TryWrite(uint sessionId, string password, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        try
        {
            var path = GetHandoffPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var payload = new SessionPasswordHandoffData
            {
                SessionId = sessionId,
                Password = password.Trim(),
                CreatedUtc = DateTime.UtcNow,
            };

            var json = JsonSerializer.Serialize(payload);
            File.WriteAllText(path, json);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to write session password handoff file.");
            return false;
        }
    }

    public static bool TryConsume(uint sessionId, ILogger logger, out string? password)
    {
        return TryReadCore(sessionId, logger, deleteAfterRead: true, HandoffTtl, out password);
    }

    public static bool TryRead(uint sessionId, ILogger logger, out string? password)
    {
        return TryReadCore(sessionId, logger, deleteAfterRead: false, SharedStateTtl, out password);
    }

    private static bool TryReadCore(uint sessionId, ILogger logger, bool deleteAfterRead, TimeSpan maxAge, out string? password)
    {
        password = null;
        var path = GetHandoffPath();
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            var payload = JsonSerializer.Deserialize<SessionPasswordHandoffData>(json);
            if (payload is null || string.IsNullOrWhiteSpace(payload.Password))
            {
                DeleteHandoff(path, logger);
                return false;
            }

            if (payload.SessionId != sessionId)
            {
                DeleteHandoff(path, logger);
                return false;
            }

            if (DateTime.UtcNow - payload.CreatedUtc > maxAge)
            {
                DeleteHandoff(path, logger);
                return false;
            }

            password = payload.Password;
            if (deleteAfterRead)
            {
                DeleteHandoff(path, logger);
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to read session password handoff file.");
            DeleteHandoff(path, logger);
            return false;
        }
    }

    private static void DeleteHandoff(string path, ILogger logger)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to delete session password handoff file.");
        }
    }

    private static string GetHandoffPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ScreenViewer",
            "Agent");

        return Path.Combine(dir, HandoffFileName);
    }

    private sealed class SessionPasswordHandoffData
    {
        public uint SessionId { get; set; }
        public string Password { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
    }
}

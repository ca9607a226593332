using System.Diagnostics;

namespace ScreenViewer.Agent.Infrastructure;

/// <summary>
/// Early plain-text log that works before Serilog is configured, so failures during argument
/// parsing, configuration loading or host startup are still recorded. Writing never throws.
/// </summary>
public static class BootstrapLogger
{
    private const long MaxBytes = 1024 * 1024;
    private const long TrimTo = 512 * 1024;
    private const string FileName = "agent-bootstrap.log";

    private static string? _logPath;

    public static void Initialize(string[] args)
    {
        // ProgramData is shared by the service and its session helpers; a process that cannot
        // write there (a standard user) falls back to its own temp folder.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScreenViewer", "Logs"),
            Path.Combine(Path.GetTempPath(), "ScreenViewer", "Logs")
        };

        foreach (var directory in candidates)
        {
            if (Initialize(args, directory))
            {
                return;
            }
        }
    }

    internal static bool Initialize(string[] args, string directory)
    {
        try
        {
            var path = Path.Combine(directory, FileName);
            using var process = Process.GetCurrentProcess();
            // The password given to --make-unattended-hash is not written to the shared log.
            var logged = args.Select((a, i) => i > 0 && string.Equals(args[i - 1], "--make-unattended-hash", StringComparison.OrdinalIgnoreCase) ? "***" : a);
            LogFileLimiter.AppendLine(path, FormatLine("START", $"session={process.SessionId} args={string.Join(' ', logged)}"), MaxBytes, TrimTo);
            _logPath = path;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Write(string tag, string message)
    {
        var path = _logPath;
        if (path == null)
        {
            return;
        }

        try
        {
            LogFileLimiter.AppendLine(path, FormatLine(tag, message), MaxBytes, TrimTo);
        }
        catch
        {
            // The bootstrap log is best effort; a failed write must never stop startup.
        }
    }

    public static void RecordException(string tag, Exception ex)
    {
        Write(tag, ex.ToString());
    }

    private static string FormatLine(string tag, string message) =>
        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] pid={Environment.ProcessId} {message}";
}

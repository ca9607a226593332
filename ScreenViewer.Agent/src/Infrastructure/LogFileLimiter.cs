using System.Text;

namespace ScreenViewer.Agent.Infrastructure;

/// <summary>
/// Appends lines to a plain log file and keeps it under a size cap: once the file grows past
/// maxBytes, only its newest trimTo bytes (cut at a line start, and never less than the newest line)
/// are kept.
/// </summary>
public static class LogFileLimiter
{
    private static readonly object _sync = new();

    public static void AppendLine(string path, string line, long maxBytes = 5242880, long trimTo = 2097152)
    {
        // Callers may pass a line that already ends with a newline; only a bare line gets one added.
        var text = line.EndsWith('\n') ? line : line + Environment.NewLine;
        var bytes = Encoding.UTF8.GetBytes(text);

        lock (_sync)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(0, SeekOrigin.End);
            stream.Write(bytes, 0, bytes.Length);

            if (stream.Length > maxBytes)
            {
                Trim(stream, Math.Max(Math.Clamp(trimTo, 0, maxBytes), bytes.Length), bytes.Length);
            }
        }
    }

    private static void Trim(FileStream stream, long keepBytes, int newestBytes)
    {
        var tail = new byte[keepBytes];
        stream.Seek(-keepBytes, SeekOrigin.End);
        stream.ReadExactly(tail, 0, tail.Length);

        // The kept part starts after the first line break before the newest line, so no torn line is
        // left at the top and the newest line is always kept, even when it is longer than the cap.
        var start = Array.IndexOf(tail, (byte)'\n', 0, tail.Length - newestBytes) + 1;

        stream.SetLength(0);
        stream.Write(tail, start, tail.Length - start);
        stream.Flush();
    }
}

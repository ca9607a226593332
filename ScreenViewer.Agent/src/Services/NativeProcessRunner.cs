using System.ComponentModel;
using System.Diagnostics;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Outcome of one native process run. Output and Error hold at most the requested number of UTF-8
/// bytes each; OutputIncomplete means a child process kept the pipes open past the drain deadline.
/// </summary>
internal sealed record NativeProcessResult(
    bool Success,
    int ExitCode,
    string Output,
    string Error,
    bool TimedOut,
    bool OutputTruncated,
    bool OutputIncomplete);

/// <summary>
/// Result of a command run for a management job (printer, patching, installer).
/// </summary>
internal sealed record CommandResult(bool Success, int ExitCode, string Output, string Error);

/// <summary>
/// Text kept under a byte cap, the full UTF-8 size that was read, and whether anything was dropped.
/// </summary>
internal sealed record LimitedTextResult(string Text, long TotalBytes, bool Truncated);

/// <summary>
/// Runs a process without a shell, captures stdout and stderr with a size cap and kills the whole
/// process tree when the timeout passes or the caller cancels.
/// </summary>
internal static class NativeProcessRunner
{
    private static readonly TimeSpan DrainDeadline = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A timeout of zero or less means no timeout. Caller cancellation kills the process tree and
    /// then throws OperationCanceledException; a process that cannot be started is a failed result
    /// with exit code -1.
    /// </summary>
    public static async Task<NativeProcessResult> RunAsync(ProcessStartInfo start, int timeoutSeconds, CancellationToken ct, int maxOutputBytes)
    {
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.RedirectStandardInput = false;
        start.CreateNoWindow = true;

        using var process = new Process { StartInfo = start };
        try
        {
            if (!process.Start())
                return new NativeProcessResult(false, -1, string.Empty, "Process did not start.", false, false, false);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return new NativeProcessResult(false, -1, string.Empty, ex.Message, false, false, false);
        }

        var cap = Math.Max(0, maxOutputBytes);
        var stdout = BrokerConnectionService.ReadLimitedTextAsync(process.StandardOutput, cap);
        var stderr = BrokerConnectionService.ReadLimitedTextAsync(process.StandardError, cap);

        var timedOut = false;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            if (timeoutSeconds > 0) timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                BrokerConnectionService.TryKillProcessTree(process);
                if (ct.IsCancellationRequested)
                    throw;
                timedOut = true;
                try { process.WaitForExit(TimeSpan.FromSeconds(5)); } catch (InvalidOperationException) { }
            }
        }

        // A grandchild that inherited the pipes can keep them open after the process exits; the
        // capture stops at the drain deadline instead of waiting for it.
        var drained = Task.WhenAll(stdout, stderr);
        var incomplete = await Task.WhenAny(drained, Task.Delay(DrainDeadline, CancellationToken.None)) != drained;
        if (incomplete)
        {
            try { process.StandardOutput.BaseStream.Dispose(); } catch { }
            try { process.StandardError.BaseStream.Dispose(); } catch { }
        }

        var output = stdout.IsCompletedSuccessfully ? stdout.Result : new LimitedTextResult(string.Empty, 0, false);
        var error = stderr.IsCompletedSuccessfully ? stderr.Result : new LimitedTextResult(string.Empty, 0, false);
        var exitCode = -1;
        try
        {
            if (process.HasExited) exitCode = process.ExitCode;
        }
        catch (InvalidOperationException) { }

        var errorText = timedOut
            ? (string.IsNullOrEmpty(error.Text) ? "" : error.Text + Environment.NewLine) + $"Process timed out after {timeoutSeconds} seconds."
            : error.Text;
        return new NativeProcessResult(
            !timedOut && exitCode == 0,
            exitCode,
            output.Text,
            errorText,
            timedOut,
            output.Truncated || error.Truncated,
            incomplete);
    }
}

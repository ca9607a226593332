/*
 * Holds two helpers the agent uses around application actions. One polls a detector until it
 * reports the wanted state or a time limit ends. The other checks that the current Windows
 * identity fits a "user" or "system" context.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace ScreenViewer.Agent.Services;

internal static class ApplicationDetectionVerifier
{
    /// <summary>
    /// Calls detect repeatedly until it returns desired, sleeping interval between calls but never
    /// past the timeout. With timeout 5s and interval 2s, the waits are 2s, 2s and 1s. A timeout of
    /// zero or less means exactly one call.
    /// </summary>
    internal static async Task<bool> WaitAsync(
        Func<CancellationToken, Task<bool>> detect,
        bool desired,
        TimeSpan timeout,
        TimeSpan interval,
        CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Cancellation from this deadline returns the last result, while cancellation by the
        // caller's ct propagates.
        if (timeout > TimeSpan.Zero) deadline.CancelAfter(timeout);
        var elapsed = Stopwatch.StartNew();
        var last = !desired;
        try
        {
            while (true)
            {
                last = await detect(deadline.Token);
                if (last == desired || elapsed.Elapsed >= timeout) return last;
                var remaining = timeout - elapsed.Elapsed;
                if (remaining <= TimeSpan.Zero) return last;
                await Task.Delay(interval < remaining ? interval : remaining, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A bounded observation timeout returns the last detector result.
            return last;
        }
    }
}

internal static class ApplicationExecutionContext
{
    internal static bool IsValid(string context) => context == "system" || context == "user";

    /// <summary>
    /// "user" needs a non-SYSTEM, non-administrator identity outside session 0. "system" needs only
    /// administrator membership. Any other string is refused.
    /// </summary>
    internal static bool CanExecute(string context, bool isSystem, bool isElevated, int sessionId)
    {
        return context switch
        {
            "user" => !isSystem && !isElevated && sessionId > 0,
            "system" => isElevated,
            _ => false
        };
    }

    /// <summary>
    /// Fail-closed identity evaluation. A context that cannot be proven safe is rejected.
    /// </summary>
    internal static bool CanExecute(string context)
    {
        using var identity = WindowsIdentity.GetCurrent();
        using var process = Process.GetCurrentProcess();
        var principal = new WindowsPrincipal(identity);
        return CanExecute(
            context,
            identity.IsSystem,
            principal.IsInRole(WindowsBuiltInRole.Administrator),
            process.SessionId);
    }
}

/*
 * Sets the process's DPI awareness once, trying the per-monitor V2 context first and falling back
 * to the older process-wide call. Failures are logged as warnings and never thrown, so callers can
 * run it at startup without guarding it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent;

internal static class DpiHelper
{
    /// <summary>
    /// Native handle value passed to SetProcessDpiAwarenessContext to select per-monitor V2
    /// awareness.
    /// </summary>
    private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);
    private static bool _initialized;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

    public static void Initialize(ILogger? logger = null)
    {
        // The flag is set before either native call, so a call that failed is not retried by later
        // calls to Initialize.
        if (_initialized)
            return;
        _initialized = true;

        try
        {
            // Prefer PerMonitor V2 for correct capture dimensions on mixed-DPI setups
            if (SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
            {
                logger?.LogInformation("DPI awareness set: PerMonitorV2 context");
                return;
            }

            // Reached only when the V2 context call returned false; this call gives system-wide
            // awareness, not per-monitor.
            if (SetProcessDPIAware())
            {
                logger?.LogInformation("DPI awareness set: Process DPI aware fallback");
                return;
            }

            logger?.LogWarning("Failed to set DPI awareness (both APIs returned false)");
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to initialize DPI awareness (continuing without)");
        }
    }
}

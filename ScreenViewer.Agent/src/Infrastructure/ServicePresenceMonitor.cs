/*
 * Keeps this agent running only while the main service is present, polling every 10 seconds.
 * Presence means another process with this process's name running in session 0, or, failing that,
 * a service found by service name and then by display name whose state is anything other than
 * Stopped. Twelve consecutive misses call StopApplication on the host. A gap of more than 45
 * seconds between polls is read as a resume from sleep: the miss counter resets and a grace window
 * opens during which misses are not counted. The counter, last check time and grace end are
 * touched only by the single loop in ExecuteAsync.
 */
using ScreenViewer.Shared.Models;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Infrastructure;

/// <summary>
/// Worker monitors the main service process presence.
/// If service process stays absent for multiple checks, worker stops itself.
/// </summary>
internal sealed class ServicePresenceMonitor : BackgroundService
{
    /// <summary>
    /// PollInterval times MissingServiceStopThreshold gives roughly 120 seconds of unbroken absence
    /// before the agent stops, plus whatever time the checks themselves take.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Set well above PollInterval, since a normal iteration takes about 10 seconds; only a
    /// suspended or badly stalled loop produces a gap this long.
    /// </summary>
    private static readonly TimeSpan ResumeGapThreshold = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan LegacyPostResumeServiceGrace = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RoleAwarePostResumeServiceGrace = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Counts consecutive misses outside the grace window; a successful check or a miss inside the
    /// grace window puts it back to zero.
    /// </summary>
    private const int MissingServiceStopThreshold = 12;
    /// <summary>
    /// Tried first as a direct SCM lookup; ServiceDisplayName is only used when that lookup fails.
    /// </summary>
    private const string ServiceName = "ScreenViewerAgent";
    private const string ServiceDisplayName = "ScreenViewer Agent";
    private readonly Microsoft.Extensions.Logging.ILogger<ServicePresenceMonitor> _logger;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _lifetime;
    private readonly AgentRuntimeContext _runtimeContext;
    private int _missingCount;
    /// <summary>
    /// MinValue marks "no check yet", so the first iteration can never be treated as a resume gap.
    /// </summary>
    private DateTime _lastPresenceCheckUtc = DateTime.MinValue;
    /// <summary>
    /// MinValue means no grace window has been opened since startup.
    /// </summary>
    private DateTime _missingServiceGraceUntilUtc = DateTime.MinValue;

    public ServicePresenceMonitor(
        Microsoft.Extensions.Logging.ILogger<ServicePresenceMonitor> logger,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
        AgentRuntimeContext runtimeContext)
    {
        _logger = logger;
        _lifetime = lifetime;
        _runtimeContext = runtimeContext;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var nowUtc = DateTime.UtcNow;

            // Example: previous check at t=0 s and this one at t=180 s gives a 180 s gap, which is
            // over 45 s, so a User-role agent gets grace until t=480 s.
            if (IsLikelyResumeGap(_lastPresenceCheckUtc, nowUtc))
            {
                _missingCount = 0;
                _missingServiceGraceUntilUtc = nowUtc.Add(GetPostResumeServiceGrace(_runtimeContext.SessionRole));
                _logger.LogInformation(
                    "Detected a long service-presence polling gap; keeping {SessionRole} session agent alive until {GraceUntil:o} while the service settles after resume.",
                    _runtimeContext.SessionRole,
                    _missingServiceGraceUntilUtc);
            }

            // Recorded before the checks run, so the next gap is measured start to start and
            // includes the time the checks took.
            _lastPresenceCheckUtc = nowUtc;

            if (IsServicePresent())
            {
                _missingCount = 0;
            }
            else if (IsWithinMissingServiceGrace(nowUtc, _missingServiceGraceUntilUtc))
            {
                // Also reset here so that misses seen before the grace window are not carried past
                // its end.
                _missingCount = 0;
                _logger.LogDebug(
                    "Service process not detected after resume; keeping user-session agent alive during grace period until {GraceUntil:o}.",
                    _missingServiceGraceUntilUtc);
            }
            else
            {
                _missingCount++;

                // The stop fires on the 12th consecutive miss, about 110 seconds after the first
                // one at 10-second polling.
                if (_missingCount >= MissingServiceStopThreshold)
                {
                    _logger.LogInformation(
                        "Service process not detected after {MissingCount} checks; stopping user-session agent.",
                        _missingCount);
                    // Returning right away ends the loop without waiting for stoppingToken to be
                    // cancelled by the shutdown.
                    _lifetime.StopApplication();
                    return;
                }

                _logger.LogDebug(
                    "Service process not detected ({MissingCount}/{Threshold}); keeping user-session agent alive during grace period.",
                    _missingCount,
                    MissingServiceStopThreshold);
            }

            try
            {
                // Delay throws once stoppingToken is cancelled during host shutdown; catching it
                // ends the loop without a fault.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    private static bool IsLikelyResumeGap(DateTime previousCheckUtc, DateTime nowUtc)
    {
        // Requiring nowUtc to be later means a clock set backwards never counts as a gap.
        return previousCheckUtc != DateTime.MinValue &&
               nowUtc > previousCheckUtc &&
               (nowUtc - previousCheckUtc) > ResumeGapThreshold;
    }

    private static bool IsWithinMissingServiceGrace(DateTime nowUtc, DateTime graceUntilUtc)
    {
        // Once the end time passes, the window stays closed until a new resume gap reopens it.
        return graceUntilUtc != DateTime.MinValue && nowUtc < graceUntilUtc;
    }

    private static TimeSpan GetPostResumeServiceGrace(AgentSessionRole sessionRole)
    {
        // User and Elevated roles get five minutes; any other role, including Service, gets two.
        return sessionRole is AgentSessionRole.User or AgentSessionRole.Elevated
            ? RoleAwarePostResumeServiceGrace
            : LegacyPostResumeServiceGrace;
    }

    private static bool IsServicePresent()
    {
        // Short-circuits: the SCM is only asked when no session-0 process with this name turns up.
        return IsServiceProcessRunning() || IsWindowsServiceRunningOrStarting();
    }

    private static bool IsServiceProcessRunning()
    {
        try
        {
            var current = System.Diagnostics.Process.GetCurrentProcess();
            // The service is matched by this process's own name, so it must run from an executable
            // with the same process name.
            var candidates = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);

            foreach (var candidate in candidates)
            {
                try
                {
                    // Skips this process so that an agent running in session 0 does not count
                    // itself.
                    if (candidate.Id == current.Id)
                    {
                        continue;
                    }

                    // Session 0 = LocalSystem service process.
                    if (candidate.SessionId == 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Ignore process access issues for this candidate.
                }
            }
        }
        catch
        {
            // If process enumeration fails, fall back to SCM check below.
        }

        // Reached when no other same-named session-0 process was found or enumeration failed.
        return false;
    }

    private static bool IsWindowsServiceRunningOrStarting()
    {
        try
        {
            // The constructor does not query the SCM; Refresh or Status throws for an unknown
            // name, which makes the lookup fail and leads to the display-name scan.
            if (TryGetServiceStatus(ServiceName, out var status))
            {
                return IsLiveServiceStatus(status);
            }

            var services = ServiceController.GetServices();
            // Case-insensitive display-name match; the first matching service decides the result
            // and the scan stops there.
            foreach (var service in services)
            {
                using (service)
                {
                    if (!string.Equals(service.DisplayName, ServiceDisplayName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Refresh makes Status read the SCM's current state.
                    service.Refresh();
                    return IsLiveServiceStatus(service.Status);
                }
            }
        }
        catch
        {
            // If service state cannot be determined, treat as absent.
            return false;
        }

        return false;
    }

    private static bool TryGetServiceStatus(string serviceName, out ServiceControllerStatus status)
    {
        // Callers read status only when true is returned.
        status = default;

        try
        {
            using var service = new ServiceController(serviceName);
            service.Refresh();
            status = service.Status;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsLiveServiceStatus(ServiceControllerStatus status)
    {
        // Every state except Stopped counts as present, so pausing or stopping a service does not
        // count as a miss until it reaches Stopped.
        return status is ServiceControllerStatus.Running
            or ServiceControllerStatus.StartPending
            or ServiceControllerStatus.StopPending
            or ServiceControllerStatus.ContinuePending
            or ServiceControllerStatus.PausePending
            or ServiceControllerStatus.Paused;
    }
}

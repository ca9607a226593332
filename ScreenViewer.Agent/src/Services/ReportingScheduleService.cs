/*
 * Runs agent reporting work on a schedule and paces resource reports. ReportingScheduleService
 * loops once a minute while the broker is connected. On each pass it refreshes a reporting policy
 * from the server over HTTPS and compares each operation's last-run UTC time with that operation's
 * policy interval. When an operation is due, it calls the matching broker method; for application
 * detection, it instead fetches the deployed-application list, evaluates each detection rule set
 * locally and posts one status report per application. ResourceReportingSchedule works on its own:
 * callers extend a viewing lease with WatchUntil, and WaitAsync sleeps until the next report is
 * due, waking early when the lease changes.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Background service that periodically checks whether reporting-category managed
/// operations (Windows Update scanning, hardware/software/printer inventory, and
/// third-party patch scanning) should fire based on the ring's ReportingPolicy
/// interval settings. Re-checks every minute (a ~1-minute jitter window is
/// acceptable for daily/weekly intervals) and fetches the policy every 5 minutes.
/// Tracks last-run UTC timestamps per operation; when the interval has elapsed,
/// invokes the existing periodic collection methods on IBrokerConnectionService. It only does so
/// while the broker connection is up.
/// </summary>
public class ReportingScheduleService : BackgroundService
{
    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly IBrokerConnectionService _brokerConnection;
    private readonly ILogger<ReportingScheduleService> _logger;
    /// <summary>
    /// Created and owned by this service and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly AgentRuntimeContext _runtime;

    /// <summary>
    /// Minutes between policy refreshes while connected, compared against _lastPolicyFetch in
    /// ExecuteAsync.
    /// </summary>
    private const int PolicyPollMinutes = 5;
    /// <summary>
    /// Lower bound, in hours, on any scheduled interval; each positive policy interval is combined
    /// with it through Math.Max.
    /// </summary>
    private const int MinIntervalHours = 1;

    /// <summary>
    /// Set on the first policy that parses, so the per-operation start delays are applied once per
    /// service lifetime even though the policy is refetched every few minutes.
    /// </summary>
    private bool _initialDelaysApplied;

    private ReportingPolicy _policy = new();
    /// <summary>
    /// MinValue makes an operation due on the first check once its interval is positive, because
    /// now minus MinValue far exceeds any interval, unless an initial delay moves the timestamp
    /// forward first.
    /// </summary>
    private DateTime _lastWindowsUpdateScan = DateTime.MinValue;
    private DateTime _lastHardwareInventory = DateTime.MinValue;
    private DateTime _lastSoftwareInventory = DateTime.MinValue;
    private DateTime _lastPrinterDiscovery = DateTime.MinValue;
    private DateTime _lastThirdPartyPatchScan = DateTime.MinValue;
    private DateTime _lastApplicationDetection = DateTime.MinValue;
    /// <summary>
    /// Updated only after FetchPolicyAsync completes without throwing, so a thrown failure is
    /// retried on the next one-minute pass, while a non-success HTTP status still counts as a fetch
    /// and waits the full poll period.
    /// </summary>
    private DateTime _lastPolicyFetch = DateTime.MinValue;

    public ReportingScheduleService(
        IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider,
        IBrokerConnectionService brokerConnection,
        ILogger<ReportingScheduleService> logger,
        AgentRuntimeContext runtime)
    {
        _configService = configService;
        _tokenProvider = tokenProvider;
        _brokerConnection = brokerConnection;
        _logger = logger;
        _runtime = runtime;

        // Every server certificate is judged by AgentTlsValidation, using the configuration
        // service and logger, in place of the default platform check.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
                AgentTlsValidation.Validate(msg, cert, chain, errors, _configService, _logger)
        };
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // While disconnected nothing is fetched or run and the run timestamps stay untouched,
            // so overdue operations fire on the first pass after the connection returns.
            if (!_brokerConnection.IsConnected)
            {
                // Wait a while before checking again
                try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); } catch (TaskCanceledException) { break; }
                continue;
            }

            // Attempt policy fetch (cheap) and scheduled scans (broker calls).
            // Wrapped in try/catch so transient errors do not tear down the SignalR connection.
            try
            {
                // Re-fetch policy every 5 minutes
                if ((DateTime.UtcNow - _lastPolicyFetch).TotalMinutes >= PolicyPollMinutes)
                {
                    // Refreshing before the scans lets a pass use the newest intervals; if this
                    // throws, the scans below still run with the policy already held.
                    await FetchPolicyAsync(stoppingToken);
                    _lastPolicyFetch = DateTime.UtcNow;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Reporting policy fetch failed");
            }

            try
            {
                // A broker call that throws ends this pass early, and the operations after it wait
                // for the next minute.
                await RunScheduledScansAsync(stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Reporting schedule scan failed");
            }

            // The one-minute sleep sets the scheduling resolution: an operation that becomes due
            // between passes fires up to about a minute late.
            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// Envelope returned by the management-policy endpoint; the policy arrives as a JSON string
    /// inside it and is parsed in a second step.
    /// </summary>
    private sealed class PolicyWrapper
    {
        public string? PolicyJson { get; set; }
    }

    /// <summary>
    /// Intervals are in hours and delays in minutes; zero or negative disables an operation or its
    /// delay. A policy that omits HardwareInventoryHours still schedules hardware inventory every
    /// 24 hours.
    /// </summary>
    private sealed class ReportingPolicy
    {
        public int WindowsUpdateScanHours { get; set; }
        public int SoftwareInventoryHours { get; set; }
        public int PrinterDiscoveryHours { get; set; }
        public int ThirdPartyPatchScanHours { get; set; }
        public string? ThirdPartyPatchProvider { get; set; }
        public int ApplicationDetectionHours { get; set; }
        public int WindowsUpdateDelayMinutes { get; set; }
        public int HardwareInventoryDelayMinutes { get; set; }
        public int SoftwareInventoryDelayMinutes { get; set; }
        public int PrinterDiscoveryDelayMinutes { get; set; }
        public int ThirdPartyPatchDelayMinutes { get; set; }
        public int ApplicationDetectionDelayMinutes { get; set; }
        public int HardwareInventoryHours { get; set; } = 24;
    }

    private async Task FetchPolicyAsync(CancellationToken ct)
    {
        var cfg = _configService.GetConfiguration();
        var serverUrl = cfg.ServerUrl;
        var clientId = cfg.ClientId;
        // Without a server address or client id there is nothing to query, and the current policy
        // is kept as it is.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(clientId)) return;

        var token = await _tokenProvider.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) return;

        // TrimEnd keeps a ServerUrl ending in '/' from producing a double slash before api.
        var url = serverUrl.TrimEnd('/') + $"/api/v1/agents/{clientId}/management-policy?type=reporting";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request, ct);
        // A non-success status keeps the previous policy instead of resetting it.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogDebug("Reporting policy fetch failed: {Status}", response.StatusCode);
            return;
        }

        var json = await response.Content.ReadAsStringAsync(ct);
        // Case-insensitive matching accepts camelCase property names; a body that is JSON null
        // yields a null wrapper and takes the missing-PolicyJson path below.
        var wrapper = JsonSerializer.Deserialize<PolicyWrapper>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // Resetting to defaults disables every operation except hardware inventory at 24 hours,
        // and leaves the initial delays unapplied for a later fetch.
        if (wrapper?.PolicyJson == null)
        {
            _policy = new();
            return;
        }

        try
        {
            var policy = JsonSerializer.Deserialize<ReportingPolicy>(wrapper.PolicyJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A PolicyJson holding literal null also falls back to defaults.
            _policy = policy ?? new();
            _logger.LogDebug(
                "Reporting policy loaded: WU={WuHours}h, HW={HwHours}h, SW={SwHours}h, Printer={PrinterHours}h, ThirdParty={TpHours}h",
                _policy.WindowsUpdateScanHours,
                _policy.HardwareInventoryHours,
                _policy.SoftwareInventoryHours,
                _policy.PrinterDiscoveryHours,
                _policy.ThirdPartyPatchScanHours);

            // Apply initial delays once, on the first successful fetch.
            if (!_initialDelaysApplied)
            {
                _initialDelaysApplied = true;
                var now = DateTime.UtcNow;
                // Backdating makes the operation due exactly delay minutes from now. With a
                // 24-hour interval and a 30-minute delay, the timestamp becomes now minus 23.5
                // hours, so elapsed time reaches 24 hours 30 minutes later. With no delay, the
                // MinValue start makes it due immediately.
                if (_policy.WindowsUpdateDelayMinutes > 0 && _policy.WindowsUpdateScanHours > 0)
                    _lastWindowsUpdateScan = now - TimeSpan.FromHours(_policy.WindowsUpdateScanHours) + TimeSpan.FromMinutes(_policy.WindowsUpdateDelayMinutes);
                if (_policy.HardwareInventoryDelayMinutes > 0 && _policy.HardwareInventoryHours > 0)
                    _lastHardwareInventory = now - TimeSpan.FromHours(_policy.HardwareInventoryHours) + TimeSpan.FromMinutes(_policy.HardwareInventoryDelayMinutes);
                if (_policy.SoftwareInventoryDelayMinutes > 0 && _policy.SoftwareInventoryHours > 0)
                    _lastSoftwareInventory = now - TimeSpan.FromHours(_policy.SoftwareInventoryHours) + TimeSpan.FromMinutes(_policy.SoftwareInventoryDelayMinutes);
                if (_policy.PrinterDiscoveryDelayMinutes > 0 && _policy.PrinterDiscoveryHours > 0)
                    _lastPrinterDiscovery = now - TimeSpan.FromHours(_policy.PrinterDiscoveryHours) + TimeSpan.FromMinutes(_policy.PrinterDiscoveryDelayMinutes);
                if (_policy.ThirdPartyPatchDelayMinutes > 0 && _policy.ThirdPartyPatchScanHours > 0)
                    _lastThirdPartyPatchScan = now - TimeSpan.FromHours(_policy.ThirdPartyPatchScanHours) + TimeSpan.FromMinutes(_policy.ThirdPartyPatchDelayMinutes);
                if (_policy.ApplicationDetectionDelayMinutes > 0 && _policy.ApplicationDetectionHours > 0)
                    _lastApplicationDetection = now - TimeSpan.FromHours(_policy.ApplicationDetectionHours) + TimeSpan.FromMinutes(_policy.ApplicationDetectionDelayMinutes);
            }
        }
        catch (Exception ex)
        {
            // Malformed PolicyJson resets to defaults without marking the delays applied, because
            // the flag is set only after parsing succeeds.
            _logger.LogWarning(ex, "Failed to parse reporting policy JSON");
            _policy = new();
        }
    }

    private async Task RunScheduledScansAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // The broker-driven operations below run only when the process is not a role-aware session
        // helper.
        if (_runtime.IsRoleAwareSessionHelper)
        {
            // The system-side helper fetches/caches policy, but only the
            // attached user helper is authorized to report user detection.
            if (_runtime.IsUserSessionHelper)
                await RunScheduledApplicationDetectionAsync(now, ct);
            return;
        }

        // Each operation uses the same test: a positive interval, and hours elapsed since its last
        // run of at least that interval, never below MinIntervalHours. The timestamp is the pass
        // start time and is written only after the broker call returns, so a throwing call leaves
        // the operation due again on the next pass.
        if (_policy.WindowsUpdateScanHours > 0 &&
            (now - _lastWindowsUpdateScan).TotalHours >= Math.Max(_policy.WindowsUpdateScanHours, MinIntervalHours))
        {
            _logger.LogInformation("Reporting schedule: triggering Windows Update scan (interval={Hours}h)", _policy.WindowsUpdateScanHours);
            await _brokerConnection.PerformPeriodicWindowsUpdateScanAsync(false);
            _lastWindowsUpdateScan = now;
        }

        if (_policy.HardwareInventoryHours > 0 &&
            (now - _lastHardwareInventory).TotalHours >= Math.Max(_policy.HardwareInventoryHours, MinIntervalHours))
        {
            _logger.LogInformation("Reporting schedule: triggering hardware inventory (interval={Hours}h)", _policy.HardwareInventoryHours);
            await _brokerConnection.PerformPeriodicHardwareInventoryAsync();
            _lastHardwareInventory = now;
        }

        if (_policy.SoftwareInventoryHours > 0 &&
            (now - _lastSoftwareInventory).TotalHours >= Math.Max(_policy.SoftwareInventoryHours, MinIntervalHours))
        {
            _logger.LogInformation("Reporting schedule: triggering software inventory (interval={Hours}h)", _policy.SoftwareInventoryHours);
            await _brokerConnection.PerformPeriodicSoftwareInventoryAsync();
            _lastSoftwareInventory = now;
        }

        if (_policy.PrinterDiscoveryHours > 0 &&
            (now - _lastPrinterDiscovery).TotalHours >= Math.Max(_policy.PrinterDiscoveryHours, MinIntervalHours))
        {
            _logger.LogInformation("Reporting schedule: triggering printer discovery (interval={Hours}h)", _policy.PrinterDiscoveryHours);
            await _brokerConnection.PerformPeriodicPrinterDiscoveryAsync();
            _lastPrinterDiscovery = now;
        }

        if (_policy.ThirdPartyPatchScanHours > 0 &&
            (now - _lastThirdPartyPatchScan).TotalHours >= Math.Max(_policy.ThirdPartyPatchScanHours, MinIntervalHours))
        {
            _logger.LogInformation("Reporting schedule: triggering third-party patch scan (interval={Hours}h)", _policy.ThirdPartyPatchScanHours);
            // The provider string from the policy is passed through unchanged, possibly null.
            await _brokerConnection.PerformPeriodicThirdPartyPatchScanAsync(_policy.ThirdPartyPatchProvider);
            _lastThirdPartyPatchScan = now;
        }

        // Runs last, after every broker operation in this pass.
        await RunScheduledApplicationDetectionAsync(now, ct);
    }

    /// <summary>
    /// Both the normal path and the user-helper path use this method, so they share one timestamp
    /// and one due test. The timestamp advances even when detection returns early, for example on a
    /// non-Windows host.
    /// </summary>
    private async Task RunScheduledApplicationDetectionAsync(DateTime now, CancellationToken ct)
    {
        if (_policy.ApplicationDetectionHours > 0 &&
            (now - _lastApplicationDetection).TotalHours >= Math.Max(_policy.ApplicationDetectionHours, MinIntervalHours))
        {
            _logger.LogInformation("Reporting schedule: triggering application detection (interval={Hours}h)", _policy.ApplicationDetectionHours);
            await RunApplicationDetectionAsync(ct);
            _lastApplicationDetection = now;
        }
    }

    private async Task RunApplicationDetectionAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;

        // The user context is preferred whenever it is permitted; the second check returns when
        // neither user nor system is allowed.
        var executionContext = ApplicationExecutionContext.CanExecute("user")
            ? "user"
            : "system";
        if (!ApplicationExecutionContext.CanExecute(executionContext)) return;

        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // Only the user context carries a SID; a user context whose SID is not an interactive user
        // ends the whole pass.
        var userSid = executionContext == "user" ? identity.User?.Value : null;
        if (executionContext == "user" &&
            !ScreenViewer.Shared.Models.SoftwareInstallationIdentity.IsInteractiveUserSid(userSid))
            return;

        var cfg = _configService.GetConfiguration();
        var serverUrl = cfg.ServerUrl;
        var clientId = cfg.ClientId;
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(clientId)) return;

        var token = await _tokenProvider.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) return;

        var baseUrl = serverUrl.TrimEnd('/');

        // Example: the user context with SID S sends ?executionContext=user&userSid=S, with S
        // URL-escaped; the system context sends only the context.
        var executionFilter = $"?executionContext={executionContext}";
        if (userSid != null)
            executionFilter += $"&userSid={Uri.EscapeDataString(userSid)}";
        using var listRequest = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/v1/agents/{clientId}/applications{executionFilter}");
        listRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var listResponse = await _httpClient.SendAsync(listRequest, ct);

        if (!listResponse.IsSuccessStatusCode)
        {
            _logger.LogDebug("Application detection list fetch failed: {Status}", listResponse.StatusCode);
            return;
        }

        var json = await listResponse.Content.ReadAsStringAsync(ct);
        List<DeployedApplicationInfo>? apps;
        try
        {
            apps = JsonSerializer.Deserialize<List<DeployedApplicationInfo>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse deployed applications list");
            return;
        }

        // A null or empty list ends the pass without reporting anything.
        if (apps == null || apps.Count == 0) return;

        foreach (var app in apps)
        {
            // The server list is filtered again here. Entries are skipped when they lack an id or
            // rules, target another context (compared exactly), or, in the user context, belong to
            // a different user (SIDs compared ignoring case).
            if (app.ApplicationId == Guid.Empty) continue;
            if (string.IsNullOrWhiteSpace(app.DetectionJson)) continue;
            if (app.ExecutionContext != executionContext) continue;
            if (executionContext == "user" &&
                !string.Equals(app.ExecutionUserSid, userSid, StringComparison.OrdinalIgnoreCase))
                continue;

            DetectionRuleSet? rules;
            try
            {
                rules = JsonSerializer.Deserialize<DetectionRuleSet>(app.DetectionJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                // Unparsable rules skip only this application.
                continue;
            }

            // A rule set with no clauses is not evaluated, so no report is sent for it.
            if (rules == null || !rules.HasClauses) continue;

            bool isInstalled;
            try
            {
                // An evaluation failure skips the report for this application rather than
                // reporting it not-installed.
                isInstalled = await DetectionEvaluator.EvaluateAsync(rules, ct, executionContext);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Application detection evaluation failed for {AppId}", app.ApplicationId);
                continue;
            }

            // One report per evaluated application; the job run id is echoed from the list entry,
            // and the SID is null in the system context.
            var report = new ApplicationStatusReport
            {
                ApplicationId = app.ApplicationId,
                State = isInstalled ? "installed" : "not-installed",
                EvaluatedAtUtc = DateTime.UtcNow,
                ExecutionContext = executionContext,
                ExecutionUserSid = userSid,
                ManagementJobRunId = app.ManagementJobRunId
            };

            // A failed post is logged and the loop moves on; every post reuses the access token
            // fetched at the start of the pass.
            try
            {
                var statusUrl = baseUrl + $"/api/v1/agents/{clientId}/application-status";
                using var statusRequest = new HttpRequestMessage(HttpMethod.Post, statusUrl);
                statusRequest.Content = new StringContent(JsonSerializer.Serialize(report), Encoding.UTF8, "application/json");
                statusRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var statusResponse = await _httpClient.SendAsync(statusRequest, ct);
                if (!statusResponse.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Application detection report returned HTTP {Status} for {AppId}", statusResponse.StatusCode, app.ApplicationId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to report application detection for {AppId}", app.ApplicationId);
            }
        }
    }

    private sealed class DeployedApplicationInfo
    {
        public Guid ApplicationId { get; set; }
        public string? Name { get; set; }
        public string? DetectionJson { get; set; }
        /// <summary>
        /// Defaults to system when the server omits the field.
        /// </summary>
        public string ExecutionContext { get; set; } = "system";
        public string? ExecutionUserSid { get; set; }
        public Guid? ManagementJobRunId { get; set; }
    }

    public override void Dispose()
    {
        _httpClient.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Rate governor for resource reports: 30 s while a viewer watches the device,
/// 5 min otherwise. Viewer criticality is reported for a bounded lease and
/// expires automatically; a reliable broker-control message signals changes.
/// </summary>
public sealed class ResourceReportingSchedule
{
    /// <summary>
    /// DelayAfter and the wait timer both read this source, so a test clock drives the whole
    /// schedule.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Capacity one with DropWrite coalesces any number of lease changes into a single pending
    /// wake-up; the bool value carries no meaning.
    /// </summary>
    private readonly System.Threading.Channels.Channel<bool> _changed =
        System.Threading.Channels.Channel.CreateBounded<bool>(
            new System.Threading.Channels.BoundedChannelOptions(1)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite
            });
    /// <summary>
    /// Guards _activeUntil, which WatchUntil writes and DelayAfter reads from different callers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts at the default minimum, so no viewing lease is active until WatchUntil extends it.
    /// </summary>
    private DateTimeOffset _activeUntil;

    public ResourceReportingSchedule(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    public void WatchUntil(DateTime expiresAtUtc)
    {
        var now = _clock.GetUtcNow();
        // The input is treated as UTC whatever its Kind, giving a zero-offset instant.
        var requestedUntil = new DateTimeOffset(DateTime.SpecifyKind(expiresAtUtc, DateTimeKind.Utc));
        // An already-expired lease is ignored and no signal is raised.
        if (requestedUntil <= now) return;

        // A far-future expiry is cut to now plus ViewingLease, so criticality lapses unless it is
        // renewed.
        if (requestedUntil > now + ResourceReportingCadence.ViewingLease)
            requestedUntil = now + ResourceReportingCadence.ViewingLease;

        lock (_gate)
        {
            // The lease only ever extends; a shorter request never ends an existing one early.
            if (requestedUntil > _activeUntil) _activeUntil = requestedUntil;
        }

        // Signals even when the lease did not grow. If the slot already holds a signal, the write
        // is dropped, which is enough because a single wake-up recomputes the delay.
        _changed.Writer.TryWrite(true);
    }

    /// <summary>
    /// Uses the active interval while the lease is live and the background interval otherwise, then
    /// returns the time left until lastReport plus that interval, never negative. Example: with a
    /// 5-minute interval, a report 3 minutes ago gives 2 minutes and one 6 minutes ago gives zero.
    /// </summary>
    internal TimeSpan DelayAfter(DateTimeOffset lastReport)
    {
        var now = _clock.GetUtcNow();
        TimeSpan interval;
        lock (_gate)
        {
            interval = now < _activeUntil
                ? ResourceReportingCadence.ActiveInterval
                : ResourceReportingCadence.BackgroundInterval;
        }

        var delay = lastReport + interval - now;
        return delay <= TimeSpan.Zero ? TimeSpan.Zero : delay;
    }

    public async Task WaitAsync(DateTimeOffset lastReport, CancellationToken ct)
    {
        // Each wake-up, from the timer or a lease change, recomputes the delay against the current
        // lease.
        while (true)
        {
            var delay = DelayAfter(lastReport);
            if (delay == TimeSpan.Zero) return;

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Reading consumes the pending signal, so a signal raised while nobody was waiting
            // wakes the next wait at once.
            var changeTask = _changed.Reader.ReadAsync(wait.Token).AsTask();
            var timerTask = Task.Delay(delay, _clock, wait.Token);
            await Task.WhenAny(changeTask, timerTask);
            // Cancels whichever task lost, so its pending read or timer is released before the
            // next iteration.
            wait.Cancel();
            // WhenAny does not throw on cancellation, so caller cancellation surfaces here as
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
        }
    }
}

/*
 * Periodically posts an asset inventory report to the server while the broker connection is up,
 * waking every 15 seconds. Each pass may fetch the reporting policy, at most once per five
 * minutes, to learn the number of hours between scheduled reports. It then uploads a report when a
 * refresh was requested or that interval has passed since the last success. Attempts are spaced at
 * least one minute apart, and failures are logged and retried on a later pass.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Interfaces;
using ScreenViewer.Agent.Core.Models;
using ScreenViewer.Shared.Models;
namespace ScreenViewer.Agent.Core.Services;

public sealed class AssetInventoryReportingService(
    IAgentConfigurationService config,
    IAgentTokenProvider tokens,
    IBrokerConnectionService broker,
    IAssetInventoryCollector collector,
    ILogger<AssetInventoryReportingService> logger) : BackgroundService
{
    /// <summary>
    /// Single-slot gate tried with a zero timeout, so a pass skips the upload instead of waiting if
    /// one is already running.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts at DateTime.MinValue, so the first eligible pass counts as overdue and reports at
    /// once.
    /// </summary>
    private DateTime _lastSuccess;
    private DateTime _lastAttempt;
    private DateTime _lastPolicyFetch;
    /// <summary>
    /// Hours between scheduled reports; 0 turns scheduled reports off and leaves only requested
    /// refreshes.
    /// </summary>
    private int _hardwareHours = 24;
    private int _requested;

    /// <summary>
    /// Sets a flag that the next pass consumes; several calls before then collapse into one report.
    /// </summary>
    public void RequestRefresh() => Interlocked.Exchange(ref _requested, 1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, chain, errors) => AgentTlsValidation.Validate(m, c, chain, errors, config, logger) };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // _lastAttempt is set only when an upload starts, so a requested refresh within a
                // minute of the last attempt waits for a later pass.
                if (broker.IsConnected && DateTime.UtcNow - _lastAttempt > TimeSpan.FromMinutes(1))
                {
                    var cfg = config.GetConfiguration();
                    var token = await tokens.GetAccessTokenAsync(stoppingToken);
                    var root = cfg.ServerUrl?.TrimEnd('/') + "/api/v1/agents/" + Uri.EscapeDataString(cfg.ClientId ?? "");
                    if (DateTime.UtcNow - _lastPolicyFetch >= TimeSpan.FromMinutes(5))
                    {
                        // Stamped before the request, so a failed or slow policy fetch is still
                        // not retried for five minutes.
                        _lastPolicyFetch = DateTime.UtcNow;
                        using var policyRequest = new HttpRequestMessage(HttpMethod.Get, root + "/management-policy?type=reporting");
                        policyRequest.Headers.Authorization = new("Bearer", token);
                        using var policyResponse = await client.SendAsync(policyRequest, stoppingToken);
                        if (policyResponse.IsSuccessStatusCode)
                        {
                            var policy = await policyResponse.Content.ReadFromJsonAsync<JsonElement>(stoppingToken);
                            // Reset before parsing, so a policy that omits the setting restores
                            // the 24-hour default instead of keeping an older value.
                            _hardwareHours = 24;
                            if (policy.TryGetProperty("policyJson", out var policyJson) && policyJson.ValueKind == JsonValueKind.String)
                            {
                                var settings = JsonSerializer.Deserialize<JsonElement>(policyJson.GetString()!);
                                if (settings.TryGetProperty("hardwareInventoryHours", out var hours))
                                {
                                    // Clamped to 0..720 hours: 1000 becomes 720, and -5 becomes 0,
                                    // which disables scheduled reports.
                                    _hardwareHours = Math.Clamp(hours.GetInt32(), 0, 720);
                                }
                            }
                        }
                    }

                    // Exchange reads and clears the flag in one step, so a racing RequestRefresh
                    // is either taken now or kept for the next pass; with 24 hours and a last
                    // success 25 hours ago, the report is due.
                    var due = Interlocked.Exchange(ref _requested, 0) == 1
                        || (_hardwareHours > 0 && DateTime.UtcNow - _lastSuccess >= TimeSpan.FromHours(_hardwareHours));
                    if (due && await _gate.WaitAsync(0, stoppingToken))
                    {
                        try
                        {
                            _lastAttempt = DateTime.UtcNow;
                            var report = await collector.CollectAsync(stoppingToken);
                            using var request = new HttpRequestMessage(HttpMethod.Post, root + "/asset-inventory") { Content = JsonContent.Create(report) };
                            request.Headers.Authorization = new("Bearer", token);
                            using var response = await client.SendAsync(request, stoppingToken);
                            response.EnsureSuccessStatusCode();
                            // Only a successful post moves _lastSuccess, so after a failure the
                            // report stays due and is retried a minute later.
                            _lastSuccess = DateTime.UtcNow;
                        }
                        finally { _gate.Release(); }
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex) { logger.LogWarning(ex, "Asset inventory was not reported; saved Broker data is unchanged"); }
            // The pause follows every pass, including failed ones; cancellation during it ends the
            // service.
            try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}

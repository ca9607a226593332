using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Infrastructure;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Pulls the agent's management policy from the broker every few minutes while connected and
/// applies the agent settings it holds (assigned policy id, shell idle timeout, automatic updates)
/// to the agent configuration. Settings the policy leaves out keep their current value.
/// </summary>
public sealed class ManagementPolicySyncService : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan PolicyPollInterval = TimeSpan.FromMinutes(5);

    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly IBrokerConnectionService _brokerConnection;
    private readonly ILogger<ManagementPolicySyncService> _logger;
    private readonly AgentRuntimeContext _runtime;
    private readonly HttpClient _httpClient;

    public ManagementPolicySyncService(
        IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider,
        IBrokerConnectionService brokerConnection,
        ILogger<ManagementPolicySyncService> logger,
        AgentRuntimeContext runtime)
    {
        _configService = configService;
        _tokenProvider = tokenProvider;
        _brokerConnection = brokerConnection;
        _logger = logger;
        _runtime = runtime;
        _httpClient = AgentTlsValidation.CreateBrokerClient(_configService, _logger, TimeSpan.FromSeconds(15));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The configuration is the service's; a session helper reads what the service saved.
        if (_runtime.IsRoleAwareSessionHelper) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(15);
            if (_brokerConnection.IsConnected)
            {
                try
                {
                    await SyncAsync(stoppingToken);
                    delay = PolicyPollInterval;
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // A failed fetch is retried on the next pass; the applied settings stay.
                    _logger.LogDebug(ex, "Management policy sync failed");
                    delay = TimeSpan.FromMinutes(1);
                }
            }

            try { await Task.Delay(delay, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    internal sealed class PolicyWrapper
    {
        public string? PolicyId { get; set; }
        public string? PolicyJson { get; set; }
    }

    /// <summary>
    /// GETs the agent's management policy (of the given type, or the agent's own without one) and
    /// unwraps it; null when the agent is not configured, has no token or the broker refuses.
    /// </summary>
    internal static async Task<PolicyWrapper?> FetchPolicyAsync(HttpClient http, IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider, ILogger logger, string? type, CancellationToken ct)
    {
        var cfg = configService.GetConfiguration();
        if (string.IsNullOrWhiteSpace(cfg.ServerUrl) || string.IsNullOrWhiteSpace(cfg.ClientId)) return null;

        var token = await tokenProvider.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) return null;

        var url = cfg.ServerUrl.TrimEnd('/') + $"/api/v1/agents/{Uri.EscapeDataString(cfg.ClientId)}/management-policy" +
                  (type == null ? "" : "?type=" + type);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) tokenProvider.Invalidate();
        if (!response.IsSuccessStatusCode)
        {
            logger.LogDebug("Management policy {Type} fetch failed: {Status}", type ?? "(agent)", response.StatusCode);
            return null;
        }

        return JsonSerializer.Deserialize<PolicyWrapper>(await response.Content.ReadAsStringAsync(ct), JsonOptions);
    }

    private sealed class ManagementPolicy
    {
        public string? PolicyId { get; set; }
        public int? ShellIdleTimeoutMinutes { get; set; }
        public bool? AutoUpdate { get; set; }
    }

    internal async Task SyncAsync(CancellationToken ct)
    {
        var wrapper = await FetchPolicyAsync(_httpClient, _configService, _tokenProvider, _logger, null, ct);
        if (string.IsNullOrWhiteSpace(wrapper?.PolicyJson)) return;
        var cfg = _configService.GetConfiguration();

        ManagementPolicy? policy;
        try
        {
            policy = JsonSerializer.Deserialize<ManagementPolicy>(wrapper.PolicyJson, JsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse management policy JSON");
            return;
        }
        if (policy == null) return;

        if (Apply(cfg, policy, wrapper.PolicyId))
        {
            await _configService.SaveConfigurationAsync(cfg);
            _logger.LogInformation(
                "Management policy {PolicyId} applied: shell idle timeout {IdleMinutes} min, auto-update {AutoUpdate}",
                cfg.PolicyId, cfg.ShellIdleTimeoutMinutes, cfg.AutoUpdate);
        }
    }

    /// <summary>Copies the settings the policy holds; returns whether any of them changed.</summary>
    private static bool Apply(AgentConfiguration cfg, ManagementPolicy policy, string? wrapperPolicyId)
    {
        var changed = false;
        var policyId = !string.IsNullOrWhiteSpace(policy.PolicyId) ? policy.PolicyId : wrapperPolicyId;
        if (!string.IsNullOrWhiteSpace(policyId) && policyId != cfg.PolicyId)
        {
            cfg.PolicyId = policyId;
            changed = true;
        }

        // Zero turns idle revocation off; the broker connection caps the timeout at one day.
        if (policy.ShellIdleTimeoutMinutes is { } minutes && minutes >= 0 &&
            Math.Min(minutes, 1440) != cfg.ShellIdleTimeoutMinutes)
        {
            cfg.ShellIdleTimeoutMinutes = Math.Min(minutes, 1440);
            changed = true;
        }

        if (policy.AutoUpdate is { } autoUpdate && autoUpdate != cfg.AutoUpdate)
        {
            cfg.AutoUpdate = autoUpdate;
            changed = true;
        }

        return changed;
    }

    public override void Dispose()
    {
        _httpClient.Dispose();
        base.Dispose();
    }
}

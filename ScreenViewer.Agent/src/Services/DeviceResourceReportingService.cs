using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Collects a <see cref="DeviceResourceReport"/> and posts it to
/// <c>/api/v1/agents/{clientId}/device-resources</c> while the broker is connected, at the cadence
/// of <see cref="ResourceReportingSchedule"/> (fast while a viewer lease is active, background
/// otherwise).
/// </summary>
public sealed class DeviceResourceReportingService : BackgroundService
{
    private readonly IDeviceResourceCollector _collector;
    private readonly ResourceReportingSchedule _schedule;
    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly IBrokerConnectionService _brokerConnection;
    private readonly ILogger<DeviceResourceReportingService> _logger;
    private readonly AgentRuntimeContext _runtime;
    private readonly HttpClient _httpClient;

    public DeviceResourceReportingService(
        IDeviceResourceCollector collector,
        ResourceReportingSchedule schedule,
        IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider,
        IBrokerConnectionService brokerConnection,
        ILogger<DeviceResourceReportingService> logger,
        AgentRuntimeContext runtime)
    {
        _collector = collector;
        _schedule = schedule;
        _configService = configService;
        _tokenProvider = tokenProvider;
        _brokerConnection = brokerConnection;
        _logger = logger;
        _runtime = runtime;
        _httpClient = AgentTlsValidation.CreateBrokerClient(_configService, _logger, TimeSpan.FromSeconds(15));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The main agent reports for the device; session helpers would only send the same figures.
        if (_runtime.IsRoleAwareSessionHelper) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (!_brokerConnection.IsConnected)
                {
                    await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
                    continue;
                }

                var report = await _collector.CollectAsync(stoppingToken);
                await PostAsync(report, stoppingToken);
                // A failed post is not retried early; the next report follows at the cadence.
                await _schedule.WaitAsync(DateTimeOffset.UtcNow, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Device resource report failed");
                try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task PostAsync(DeviceResourceReport report, CancellationToken ct)
    {
        var cfg = _configService.GetConfiguration();
        if (string.IsNullOrWhiteSpace(cfg.ServerUrl) || string.IsNullOrWhiteSpace(cfg.ClientId)) return;
        var token = await _tokenProvider.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) return;

        var url = $"{cfg.ServerUrl.TrimEnd('/')}/api/v1/agents/{Uri.EscapeDataString(cfg.ClientId)}/device-resources";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(report), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) _tokenProvider.Invalidate();
        if (!response.IsSuccessStatusCode) _logger.LogDebug("Device resource report failed: {Status}", response.StatusCode);
    }

    public override void Dispose()
    {
        _httpClient.Dispose();
        base.Dispose();
    }
}

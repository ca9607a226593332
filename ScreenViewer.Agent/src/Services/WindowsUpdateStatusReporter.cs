/*
 * Sends Windows Update status reports to the server and delivers the reports queued in the
 * schedule store. FlushAsync sends up to 20 pending reports in completion order and acknowledges
 * each one only after the server accepts it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Posts one Windows Update status report (a scan result or an install outcome) to the management
/// server. It returns false instead of throwing for any failure except caller cancellation.
/// </summary>
public class WindowsUpdateStatusReporter : IWindowsUpdateStatusReporter, IDisposable
{
    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly ILogger<WindowsUpdateStatusReporter> _logger;
    private readonly HttpClient _httpClient;

    public WindowsUpdateStatusReporter(IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider, ILogger<WindowsUpdateStatusReporter> logger)
    {
        _configService = configService;
        _tokenProvider = tokenProvider;
        _logger = logger;
        // Server certificate checks are handed to AgentTlsValidation, together with the agent
        // configuration and logger.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
                AgentTlsValidation.Validate(msg, cert, chain, errors, _configService, _logger)
        };
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<bool> ReportAsync(WindowsUpdateStatusReport report, CancellationToken ct = default)
    {
        try
        {
            var token = await _tokenProvider.GetAccessTokenAsync(ct);
            var configuration = _configService.GetConfiguration();
            // Without a token, server URL or client id, nothing is sent and the result is false.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(configuration.ServerUrl) ||
                string.IsNullOrWhiteSpace(configuration.ClientId)) return false;
            // Trailing slashes are trimmed from the server URL, and the client id is escaped as
            // one path segment.
            var url = $"{configuration.ServerUrl.TrimEnd('/')}/api/v1/agents/{Uri.EscapeDataString(configuration.ClientId)}/windows-update-status";
            var json = JsonSerializer.Serialize(report);
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request, ct);
            // On 401 the token provider is told to invalidate its token, and the call still
            // returns false.
            if (response.StatusCode == HttpStatusCode.Unauthorized) _tokenProvider.Invalidate();
            if (!response.IsSuccessStatusCode) _logger.LogDebug("Windows update status report failed: {Status}", response.StatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogDebug(ex, "Failed to report Windows update status"); return false; }
    }

    public void Dispose() => _httpClient.Dispose();
}

internal static class WindowsUpdateScheduleReporter
{
    public static async Task FlushAsync(WindowsUpdateScheduleStore store, IWindowsUpdateStatusReporter reporter, CancellationToken ct)
    {
        // The store is read once. Entries whose pending report is replaced later in the flush keep
        // their old report here.
        var pending = store.Read().Where(i => i.PendingStatusReport is not null && i.StatusReportId is not null)
            .OrderBy(i => i.CompletedUtc).Take(20);
        foreach (var item in pending)
        {
            ct.ThrowIfCancellationRequested();
            // Stops at the first failed send, so later reports wait for the next flush and stay in
            // order.
            if (!await reporter.ReportAsync(item.PendingStatusReport!, ct)) break;
            // The result is ignored. If the report id changed meanwhile, the newer report stays
            // pending.
            store.AcknowledgeReport(item.ScheduleId, item.StatusReportId!.Value, DateTime.UtcNow);
        }
    }
}

using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Gets the agent's access token from the broker (<c>POST {ServerUrl}/api/v1/agents/token</c>) with
/// the device secret, or with the provisioning key on first enrolment, and keeps it until shortly
/// before it expires. The ClientId and device secret the broker hands out are saved to the
/// configuration.
/// </summary>
public sealed class AgentTokenProvider : IAgentTokenProvider, IDisposable
{
    // A token is renewed this long before the broker's expiry so no call carries a dying token.
    private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IAgentConfigurationService _configService;
    private readonly ILogger<AgentTokenProvider> _logger;
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _fetchGate = new(1, 1);
    private string? _token;
    private DateTime _renewAtUtc;

    private sealed record TokenResponse(string? ClientId, string? DeviceSecret, string? AccessToken, int ExpiresInSeconds);

    public AgentTokenProvider(IAgentConfigurationService configService, ILogger<AgentTokenProvider> logger)
    {
        _configService = configService;
        _logger = logger;
        _httpClient = AgentTlsValidation.CreateBrokerClient(_configService, _logger, TimeSpan.FromSeconds(15));
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var cached = _token;
        if (cached != null && DateTime.UtcNow < _renewAtUtc) return cached;

        await _fetchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have fetched it while this one waited.
            if (_token != null && DateTime.UtcNow < _renewAtUtc) return _token;
            return await FetchTokenAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _fetchGate.Release();
        }
    }

    public void Invalidate()
    {
        _token = null;
        _renewAtUtc = DateTime.MinValue;
    }

    private async Task<string?> FetchTokenAsync(CancellationToken ct)
    {
        var config = _configService.GetConfiguration();
        if (string.IsNullOrWhiteSpace(config.ServerUrl))
        {
            _logger.LogWarning("No broker URL configured; cannot obtain an access token");
            return null;
        }

        if (string.IsNullOrWhiteSpace(config.DeviceSecret) && string.IsNullOrWhiteSpace(config.ProvisioningKey))
        {
            _logger.LogWarning("Neither a device secret nor a provisioning key is configured; cannot obtain an access token");
            return null;
        }

        var request = new AgentRegistrationRequest
        {
            TenantId = config.TenantId ?? string.Empty,
            ProvisioningKey = string.IsNullOrWhiteSpace(config.ProvisioningKey) ? null : config.ProvisioningKey,
            DeviceSecret = string.IsNullOrWhiteSpace(config.DeviceSecret) ? null : config.DeviceSecret,
            DeviceInfo = DescribeDevice(config),
            Tags = config.Tags ?? new Dictionary<string, string>(),
            GroupPath = config.GroupPath
        };

        var url = $"{config.ServerUrl.TrimEnd('/')}/api/v1/agents/token";
        TokenResponse? answer;
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(url, request, JsonOptions, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Broker refused the token request: {Status}", (int)response.StatusCode);
                return null;
            }

            answer = await response.Content.ReadFromJsonAsync<TokenResponse>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Token request to {Url} failed", url);
            return null;
        }

        if (answer == null || string.IsNullOrWhiteSpace(answer.AccessToken))
        {
            _logger.LogWarning("Broker answered the token request without a token");
            return null;
        }

        await StoreIdentityAsync(config, answer).ConfigureAwait(false);

        _token = answer.AccessToken;
        var lifetime = TimeSpan.FromSeconds(Math.Max(0, answer.ExpiresInSeconds));
        _renewAtUtc = DateTime.UtcNow + (lifetime > RenewBeforeExpiry * 2 ? lifetime - RenewBeforeExpiry : lifetime / 2);
        return _token;
    }

    /// <summary>
    /// Saves the ClientId the broker assigned and a newly issued device secret, so later runs
    /// reconnect as the same device without the provisioning key.
    /// </summary>
    private async Task StoreIdentityAsync(AgentConfiguration sent, TokenResponse answer)
    {
        var newClientId = !string.IsNullOrWhiteSpace(answer.ClientId) &&
                          !string.Equals(answer.ClientId, sent.ClientId, StringComparison.Ordinal);
        var newSecret = !string.IsNullOrWhiteSpace(answer.DeviceSecret) &&
                        !string.Equals(answer.DeviceSecret, sent.DeviceSecret, StringComparison.Ordinal);
        if (!newClientId && !newSecret) return;

        var config = _configService.GetConfiguration();
        if (newClientId) config.ClientId = answer.ClientId!;
        if (newSecret) config.DeviceSecret = answer.DeviceSecret!;
        config.LastRegistration = DateTime.UtcNow;
        await _configService.SaveConfigurationAsync(config).ConfigureAwait(false);
        _logger.LogInformation("Broker assigned ClientId {ClientId}", config.ClientId);
    }

    /// <summary>
    /// This machine as the broker registers it.
    /// </summary>
    internal static DeviceInfo DescribeDevice(AgentConfiguration config)
    {
        var memoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new DeviceInfo
        {
            ClientId = config.ClientId ?? string.Empty,
            Hostname = Environment.MachineName,
            Os = RuntimeInformation.OSDescription,
            OsVersion = Environment.OSVersion.VersionString,
            MemoryGb = memoryBytes > 0 ? (int)Math.Round(memoryBytes / (1024.0 * 1024 * 1024)) : null,
            LastBootAtUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64),
            HasUnattendedPassword = !string.IsNullOrWhiteSpace(config.UnattendedPassword),
            UnattendedEnabled = !string.IsNullOrWhiteSpace(config.UnattendedPassword),
            GroupPath = config.GroupPath,
            HardwareIdentity = OperatingSystem.IsWindows() ? WindowsMachineIdentity.HardwareIdentity : null,
            PendingHostname = OperatingSystem.IsWindows() ? WindowsMachineIdentity.PendingHostname : null
        };
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _fetchGate.Dispose();
    }
}

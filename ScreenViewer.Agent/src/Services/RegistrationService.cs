using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Re-registers the device with the broker. The token exchange carries the registration (device
/// details with the device secret or provisioning key), so a fresh token is a fresh registration.
/// </summary>
public sealed class RegistrationService : IRegistrationService
{
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly ILogger<RegistrationService> _logger;

    public RegistrationService(IAgentTokenProvider tokenProvider, ILogger<RegistrationService> logger)
    {
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<bool> UpdateRegistrationAsync()
    {
        _tokenProvider.Invalidate();
        var token = await _tokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        var updated = !string.IsNullOrEmpty(token);
        if (!updated) _logger.LogWarning("Registration update with the broker failed");
        return updated;
    }
}

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// The agent's main loop: loads the configuration, connects to the broker (retrying with back-off),
/// keeps the session service listening for viewers, sends the heartbeat and reconnects once the
/// connection's own reconnect has given up. Status changes reach the GUI through StatusChanged.
/// </summary>
public class AgentWorker : BackgroundService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(1);
    // Longer than the hub client's own automatic reconnect (0 + 2 + 10 + 30 s), so a reconnect in
    // progress is not cut short by a new connection.
    private static readonly TimeSpan DisconnectedGrace = TimeSpan.FromSeconds(60);

    private readonly ILogger<AgentWorker> _logger;
    private readonly IAgentConfigurationService _configService;
    private readonly IBrokerConnectionService _broker;
    private readonly ISessionService _sessionService;

    public static event EventHandler<AgentStatusEventArgs>? StatusChanged;

    // The session service is taken here so it exists, and listens for the broker's viewer requests,
    // from the start.
    public AgentWorker(
        ILogger<AgentWorker> logger,
        IAgentConfigurationService configService,
        IBrokerConnectionService broker,
        ISessionService sessionService)
    {
        _logger = logger;
        _configService = configService;
        _broker = broker;
        _sessionService = sessionService;
    }

    public static void RaiseStatusChanged(AgentStatusEventArgs e) => StatusChanged?.Invoke(null, e);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _configService.LoadConfigurationAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Agent configuration could not be loaded");
            RaiseStatus(false, "Configuration error: " + ex.Message);
            return;
        }

        await ConnectWithRetryAsync(stoppingToken);

        DateTime? disconnectedSince = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(HeartbeatInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (_broker.IsConnected)
            {
                disconnectedSince = null;
                await _broker.SendHeartbeatAsync();
                continue;
            }

            disconnectedSince ??= DateTime.UtcNow;
            if (DateTime.UtcNow - disconnectedSince >= DisconnectedGrace)
            {
                _logger.LogWarning("Broker connection lost; connecting again");
                await ConnectWithRetryAsync(stoppingToken);
                disconnectedSince = null;
            }
        }
    }

    private async Task ConnectWithRetryAsync(CancellationToken stoppingToken)
    {
        var delay = FirstRetryDelay;
        while (!stoppingToken.IsCancellationRequested)
        {
            RaiseStatus(false, "Connecting...");
            try
            {
                await _broker.ConnectAsync();
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Connecting to the broker failed: {Message}; retrying in {Delay}", ex.Message, delay);
                RaiseStatus(false, $"Connection failed - retrying in {(int)delay.TotalSeconds}s");
            }

            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxRetryDelay.Ticks));
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _sessionService.StopAsync().ConfigureAwait(false);
            await _broker.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error while stopping the broker connection");
        }

        RaiseStatus(false, "Stopped");
    }

    private void RaiseStatus(bool connected, string status)
    {
        string clientId;
        try
        {
            clientId = _configService.GetConfiguration()?.ClientId ?? "";
        }
        catch
        {
            clientId = "";
        }

        RaiseStatusChanged(new AgentStatusEventArgs
        {
            IsConnected = connected,
            Status = status,
            ClientId = clientId,
            SessionPassword = "",
            ExpiresAt = DateTime.MinValue
        });
    }
}

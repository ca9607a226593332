using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Hosts the persistent Windows Update scheduler loop of the broker connection, which installs
/// scheduled updates when they fall due and reports their outcome. The loop itself returns at
/// once in session helpers and in processes without administrator rights.
/// </summary>
public sealed class WindowsUpdateSchedulerService : BackgroundService
{
    private readonly IBrokerConnectionService _brokerConnection;
    private readonly ILogger<WindowsUpdateSchedulerService> _logger;

    public WindowsUpdateSchedulerService(IBrokerConnectionService brokerConnection, ILogger<WindowsUpdateSchedulerService> logger)
    {
        _brokerConnection = brokerConnection;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows()) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _brokerConnection.RunWindowsUpdateScheduleAsync(stoppingToken);
                return;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // A failed loop is restarted after a pause so scheduled installs still run.
                _logger.LogError(ex, "Windows Update scheduler stopped; restarting in one minute");
            }

            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}

using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Service for managing the system tray UI component
    /// </summary>
    public class TrayService : ITrayService
    {
        private readonly ILogger<TrayService> _logger;

        public TrayService(ILogger<TrayService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Start the tray service (service-mode no-op)
        /// </summary>
        public async Task StartAsync()
        {
            // Completes synchronously, so callers continue at once and no tray UI is created.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Stop the tray service
        /// </summary>
        public async Task StopAsync()
        {
            // Start created nothing, so there is nothing to release here.
            await Task.CompletedTask;
        }
    }
}

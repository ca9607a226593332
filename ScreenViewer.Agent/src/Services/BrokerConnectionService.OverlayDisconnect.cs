/*
 * Handles a disconnect request raised from the viewer overlay by tearing down the current viewing
 * session. The event handler starts an async routine without waiting for it. That routine clears
 * the overlay's viewer count, stops the session and closes the chat window. If the hub is
 * connected and a client id is known, it asks the broker to drop every viewer, waiting at most
 * three seconds. Finally it publishes a "Ready" status carrying the current session password.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using ScreenViewer.Agent;
using ScreenViewer.Agent.Core.Models;
using ScreenViewer.Agent.Core.Services;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    private void OnOverlayDisconnectRequested()
    {
        // The discarded task lets the event handler return at once; failures inside the routine's
        // try block are logged there.
        _ = HandleOverlayDisconnectRequestAsync();
    }

    private async Task HandleOverlayDisconnectRequestAsync()
    {
        // GetService returns null for unregistered services, so each step that needs one is
        // skipped when it is absent.
        var overlayService = _serviceProvider.GetService<IViewerOverlayService>();
        var sessionService = _serviceProvider.GetService<ISessionService>();

        try
        {
            // Falls back to an empty string, which later skips the broker call.
            var clientId = _configService.GetConfiguration()?.ClientId ?? "";

            _logger.LogInformation("Remote user requested disconnect of all viewers via overlay");

            // Update overlay immediately to hide disconnect UI
            if (overlayService != null)
            {
                overlayService.UpdateViewers(new ViewerSessionUpdate { ViewerCount = 0 });
            }

            // Call session stop to trigger unregister and broker notification
            if (sessionService != null)
            {
                await sessionService.StopAsync();
            }

            try
            {
                // Errors while closing chat are swallowed so the broker request and status update
                // still run.
                _serviceProvider.GetService<IChatWindowService>()?.Close();
            }
            catch
            {
            }

            if (_connection?.State == HubConnectionState.Connected && !string.IsNullOrEmpty(clientId))
            {
                var disconnectTask = _connection.InvokeAsync("RequestDisconnectAllViewers", clientId);
                // If the three-second delay finishes first, a warning is logged and the status
                // update proceeds without awaiting the hub call.
                var completed = await Task.WhenAny(disconnectTask, Task.Delay(TimeSpan.FromSeconds(3)));
                if (completed != disconnectTask)
                {
                    _logger.LogWarning("Timed out waiting for broker to disconnect viewers for {ClientId}", clientId);
                }
                else
                {
                    // Awaiting the finished task rethrows any hub error into the outer catch,
                    // which skips the status update.
                    await disconnectTask;
                }
            }
            
            // Also update status to ready
            var password = sessionService?.GetCurrentSessionPassword();
            AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
            {
                IsConnected = true,
                Status = "Ready - Waiting for Connection",
                ViewerEmail = null,
                ClientId = clientId,
                SessionPassword = password?.Password ?? ""
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling overlay disconnect request");
        }
    }
}

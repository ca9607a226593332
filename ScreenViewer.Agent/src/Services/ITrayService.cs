/*
 * Contract with asynchronous start and stop calls for a tray component.
 */
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Services
{
    public interface ITrayService
    {
        Task StartAsync();
        Task StopAsync();
    }
}

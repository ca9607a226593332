/*
 * Starts and stops a tray component asynchronously.
 */
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface ITrayService
{
	Task StartAsync();
	Task StopAsync();
}

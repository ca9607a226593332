/*
 * Starts and stops audio capture; neither method returns any captured data.
 */
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IAudioCaptureService
{
	void Start();
	void Stop();
}

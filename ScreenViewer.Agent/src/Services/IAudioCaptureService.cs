/*
 * Contract for audio capture with only Start and Stop members, and nothing that returns data.
 */
namespace ScreenViewer.Agent.Services
{
    public interface IAudioCaptureService
    {
        void Start();
        void Stop();
    }
}

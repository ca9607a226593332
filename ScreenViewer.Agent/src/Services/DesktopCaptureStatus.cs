/*
 * Names three possible results of a desktop capture: Unavailable, Unchanged and Frame.
 */
namespace ScreenViewer.Agent.Services
{
    internal enum DesktopCaptureStatus
    {
        Unavailable,
        Unchanged,
        Frame
    }
}

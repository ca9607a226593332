using System.Collections.Generic;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    public interface IScreenCaptureService
    {
        Task<ScreenFrame> CaptureScreenAsync();

        /// <summary>
        /// Ask capture service to produce a full frame on the next capture cycle.
        /// </summary>
        void RequestKeyFrame();
        void SetCaptureQuality(int quality);
        void SetCaptureResolution(int width, int height);
        void SetDisplay(int displayIndex);
        /// <summary>
        /// Returns a result object instead of throwing, so the caller must check it.
        /// </summary>
        DisplayResolutionChangeResult SetDisplayResolution(int displayIndex, int width, int height);
        IReadOnlyList<DisplayInfo> GetDisplays();
        void SetDrawCursor(bool draw);
        /// <summary>
        /// Gives the display bounds without saying which units; the two methods below state
        /// physical pixels.
        /// </summary>
        System.Drawing.Rectangle GetCurrentDisplayBounds();
        /// <summary>
        /// Physical pixel dimensions of the active display.
        /// </summary>
        (int width, int height) GetCurrentPhysicalResolution();

        /// <summary>Physical pixel origin (X, Y) of the active display.</summary>
        (int x, int y) GetCurrentPhysicalOrigin();

        /// <summary>Snapshot of capture-perf counters.</summary>
        CaptureMetricsSnapshot GetMetricsSnapshot();
    }
}

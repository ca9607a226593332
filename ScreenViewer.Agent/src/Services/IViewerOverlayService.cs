using System;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Renders the on-host indicator shown while a technician is viewing the machine.
    /// </summary>
    public interface IViewerOverlayService
    {
        /// <summary>
        /// Apply the current viewer set.
        /// </summary>
        void UpdateViewers(ViewerSessionUpdate update);

        /// <summary>
        /// Raised when the local user asks to disconnect the technician.
        /// </summary>
        event Action? DisconnectRequested;
    }
}

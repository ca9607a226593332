using System;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    public interface IClipboardService
    {
        Task<ClipboardData?> GetClipboardDataAsync();
        Task SetClipboardDataAsync(ClipboardData data);

        /// <summary>
        /// Start polling the local clipboard. The callback is invoked whenever the content
        /// changes and the payload is within <paramref name="maxBytes"/>.
        /// <see cref="AckApplied"/> should be called after we write peer content locally so
        /// the echo is suppressed.
        /// </summary>
        void StartMonitoring(Func<ClipboardData, Task> onChange, long maxBytes = 8_000_000, int intervalMs = 600);
        void StopMonitoring();

        /// <summary>
        /// Tell the monitor "I just set the clipboard to <paramref name="data"/> from a peer sync".
        /// </summary>
        void AckApplied(ClipboardData data);
    }
}

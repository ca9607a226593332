using System;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Surfaces an operator chat message to the local device user.
    /// </summary>
    public interface IChatNotifier : IDisposable
    {
        /// <summary>Show a notification with the supplied message text.</summary>
        void Show(string message, string? title = null, int timeoutMs = 4000);
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Provides the current agent access token for SignalR auth and authenticated helper APIs.
    /// </summary>
    public interface IAgentTokenProvider
    {
        /// <summary>
        /// Returns the current access token, or null when none is available.
        /// </summary>
        Task<string?> GetAccessTokenAsync(CancellationToken ct = default);

        /// <summary>
        /// Drops the cached token (e.g. after a 401 from the broker).
        /// </summary>
        void Invalidate();
    }
}

using System.Threading;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Carries Windows Update scan results and install outcomes from the agent to the broker.
    /// </summary>
    public interface IWindowsUpdateStatusReporter
    {
        /// <summary>
        /// Returns false when the report could not be delivered.
        /// </summary>
        Task<bool> ReportAsync(WindowsUpdateStatusReport report, CancellationToken ct = default);
    }
}

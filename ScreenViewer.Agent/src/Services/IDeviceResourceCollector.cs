/*
 * Contract for building a DeviceResourceReport asynchronously, where the caller's
 * CancellationToken can stop collection.
 */
using System.Threading;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    public interface IDeviceResourceCollector
    {
        Task<DeviceResourceReport> CollectAsync(CancellationToken ct);
    }
}

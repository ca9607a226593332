/*
 * Collects an asset inventory report asynchronously and accepts a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IAssetInventoryCollector
{
    Task<AssetInventoryReport> CollectAsync(CancellationToken ct);
}

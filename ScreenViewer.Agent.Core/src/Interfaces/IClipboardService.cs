/*
 * Reads and writes clipboard data, and can watch for clipboard changes and hand each change to an
 * async callback.
 */
using System;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IClipboardService
{
	Task<ClipboardData> GetClipboardDataAsync();
	Task SetClipboardDataAsync(ClipboardData data);

	/// <summary>
	/// The default limits are 8,000,000 bytes and an interval of 600 ms.
	/// </summary>
	void StartMonitoring(Func<ClipboardData, Task> onChange, long maxBytes = 8_000_000L, int intervalMs = 600);
	void StopMonitoring();
	
	void AckApplied(ClipboardData data);
}

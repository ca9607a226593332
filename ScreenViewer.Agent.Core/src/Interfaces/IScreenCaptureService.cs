/*
 * Captures screen frames from a chosen display with settable quality, resolution and cursor
 * drawing, and reports the display list, the current bounds, the physical size and origin, and the
 * capture metrics.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

/// <summary>
/// A rectangle given as an integer origin plus a width and a height.
/// </summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height);

/// <summary>
/// Counts and byte totals kept apart for key frames and delta frames, with the two delta ratios
/// stored as doubles.
/// </summary>
public readonly record struct CaptureMetricsSnapshot(
	long KeyFrames,
	long DeltaFrames,
	long KeyframeBytes,
	long DeltaBytes,
	double AverageDeltaRatio,
	double LastDeltaRatio,
	long PromotedDeltaFrames,
	long EstimatedBytesSaved);

public interface IScreenCaptureService
{
	Task<ScreenFrame> CaptureScreenAsync();
	void SetCaptureQuality(int quality);
	void SetCaptureResolution(int width, int height);
	void SetDisplay(int displayIndex);
	IReadOnlyList<DisplayInfo> GetDisplays();
	void SetDrawCursor(bool draw);
	ScreenRect GetCurrentDisplayBounds();
	(int Width, int Height) GetCurrentPhysicalResolution();
	(int X, int Y) GetCurrentPhysicalOrigin();
	CaptureMetricsSnapshot GetMetricsSnapshot();
}

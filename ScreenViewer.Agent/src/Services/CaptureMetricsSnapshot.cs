namespace ScreenViewer.Agent.Services;

/// <summary>
/// Counters of a screen capture service at one moment; AverageEncodeMilliseconds is set separately,
/// through an initializer.
/// </summary>
public readonly record struct CaptureMetricsSnapshot(
    long KeyFrames,
    long DeltaFrames,
    long KeyframeBytes,
    long DeltaBytes,
    double AverageDeltaRatio,
    double LastDeltaRatio,
    long PromotedDeltaFrames,
    long EstimatedBytesSaved)
{
    /// <summary>
    /// Set through an initializer, so the snapshot stays immutable after creation.
    /// </summary>
    public double AverageEncodeMilliseconds { get; init; }
}

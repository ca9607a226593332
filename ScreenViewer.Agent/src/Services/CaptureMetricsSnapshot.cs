namespace ScreenViewer.Agent.Services;

/// <summary>
/// Positional members define value equality and ToString output; AverageEncodeMilliseconds is set
/// separately.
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

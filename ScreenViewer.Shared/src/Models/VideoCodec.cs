namespace ScreenViewer.Shared.Models;

/// <summary>
/// Numeric values travel on the wire; do not renumber.
/// </summary>
public enum VideoCodec
{
    JPEG = 0,
    H264 = 1
}

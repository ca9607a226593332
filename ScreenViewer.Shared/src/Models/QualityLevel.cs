/*
 * Auto is -1; Low to Ultra run 0 to 3.
 */
namespace ScreenViewer.Shared.Models;

public enum QualityLevel
{
    Auto = -1,
    Low = 0,
    Medium = 1,
    High = 2,
    Ultra = 3
}

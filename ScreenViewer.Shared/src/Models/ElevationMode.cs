/*
 * Two elevation choices with fixed values: System 0, Credentials 1.
 */
namespace ScreenViewer.Shared.Models;

public enum ElevationMode
{
    System = 0,
    Credentials = 1,
}

/*
 * Exposes the current process's CPU architecture, which can differ from the operating system's.
 */
namespace ScreenViewer.Agent.Services;

internal static class AppMetadata
{
    public static System.Runtime.InteropServices.Architecture ProcessArchitecture
        => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
}

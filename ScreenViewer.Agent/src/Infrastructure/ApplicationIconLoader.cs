/*
 * Returns a new icon that the caller owns. It is the icon associated with the running executable,
 * or a copy of the system application icon when no readable path exists or extraction throws.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenViewer.Agent.Infrastructure;

internal static class ApplicationIconLoader
{
    public static Icon GetApplicationIcon()
    {
        try
        {
            var candidate = Process.GetCurrentProcess().MainModule?.FileName ?? Application.ExecutablePath;

            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                // The extracted icon is disposed at the end of this scope, so a clone is returned
                // instead.
                using var icon = Icon.ExtractAssociatedIcon(candidate);
                if (icon != null)
                    return (Icon)icon.Clone();
            }
        }
        catch
        {
            // Fall back to the shared system icon when the executable icon cannot be read.
        }

        return (Icon)SystemIcons.Application.Clone();
    }
}

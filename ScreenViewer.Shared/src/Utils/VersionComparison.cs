/*
 * Compares and formats version strings through System.Version, mapping a missing build or revision
 * to zero so that comparison always runs over four numbers. IsNewer and IsAtLeast return false
 * whenever either string fails to parse.
 */
using System;

namespace ScreenViewer.Shared.Utils;

/// <summary>
/// Compares release-version strings without sending them through SemVer
/// parsing. A revision component is significant, so 3.0.0.3 is newer than
/// 3.0.0.
/// </summary>
public static class VersionComparison
{
    public static bool IsNewer(string? available, string? current)
        => TryCompare(available, current, out int compare) && compare > 0;

    public static bool IsAtLeast(string? current, string? minimum)
        => TryCompare(current, minimum, out int compare) && compare >= 0;

    public static string NormalizeForDisplay(string? version)
    {
        if (!Version.TryParse(version?.Trim(), out Version? value) || value == null)
            return version?.Trim() ?? string.Empty;
        int[] parts = { value.Major, value.Minor,
            value.Build >= 0 ? value.Build : 0, value.Revision >= 0 ? value.Revision : 0 };
        // Retain a computed fourth component; remove only unused zero tail.
        int count = 3;
        while (count > 1 && parts[count] == 0) count--;
        return count switch { 1 => $"{parts[0]}.{parts[1]}", 2 => $"{parts[0]}.{parts[1]}.{parts[2]}",
            _ => $"{parts[0]}.{parts[1]}.{parts[2]}.{parts[3]}" };
    }

    public static bool TryCompare(string? left, string? right, out int compare)
    {
        compare = 0;
        if (!Version.TryParse(left?.Trim(), out Version? a) || a == null) return false;
        if (!Version.TryParse(right?.Trim(), out Version? b) || b == null) return false;
        int[] av = { a.Major, a.Minor, a.Build >= 0 ? a.Build : 0, a.Revision >= 0 ? a.Revision : 0 };
        int[] bv = { b.Major, b.Minor, b.Build >= 0 ? b.Build : 0, b.Revision >= 0 ? b.Revision : 0 };
        for (int i = 0; i < av.Length; i++)
            if (av[i] != bv[i]) { compare = av[i].CompareTo(bv[i]); return true; }
        compare = 0; return true;
    }
}

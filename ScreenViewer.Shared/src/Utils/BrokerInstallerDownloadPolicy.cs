/*
 * Decides whether an installer download URL may be used. Both it and the broker URL must be
 * absolute HTTPS with no user info, query or fragment. The host (IDN form, case-insensitive) and
 * port must then match, and the path must equal the broker's base path plus the application's
 * download route. On success the candidate Uri is returned; otherwise the out error holds one
 * generic message.
 */
using System.Diagnostics.CodeAnalysis;

namespace ScreenViewer.Shared.Utils;

/// <summary>
/// Accepts only the same-origin application download endpoint of the configured
/// HTTPS Broker for the selected application.
/// </summary>
public static class BrokerInstallerDownloadPolicy
{
    public static bool TryValidate(string? brokerUrl, string? downloadUrl, Guid applicationId,
        [NotNullWhen(true)] out Uri? download, out string? error)
    {
        download = null;
        // The error is set up front so every early false return reports the same message; only
        // success clears it.
        error = "Uploaded installers require a download URL on the configured HTTPS Broker.";
        if (!TryHttpsUri(brokerUrl, out var broker) ||
            !TryHttpsUri(downloadUrl, out var candidate))
        {
            return false;
        }

        // Uri.Port gives the effective port, so an omitted port and an explicit 443 compare equal.
        if (!string.Equals(broker.IdnHost, candidate.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            broker.Port != candidate.Port)
        {
            return false;
        }

        // Trimming the trailing slash turns a broker path of "/" or "/base/" into "/api/..." or
        // "/base/api/..." without a double slash; the D format is the hyphenated 36-character
        // GUID.
        var expectedPath = broker.AbsolutePath.TrimEnd('/') +
                           $"/api/v1/applications/{applicationId:D}/download";
        // Case is ignored here, so a differently cased GUID or route segment still matches.
        if (!string.Equals(candidate.AbsolutePath, expectedPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        download = candidate;
        error = null;
        return true;
    }

    private static bool TryHttpsUri(string? value, out Uri uri) =>
        Uri.TryCreate(value, UriKind.Absolute, out uri!) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
}

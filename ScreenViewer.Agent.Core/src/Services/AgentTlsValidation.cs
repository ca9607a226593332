/*
 * Decides whether a server certificate is accepted for an HTTPS connection by combining the
 * platform's TLS verdict (SslPolicyErrors) with optional thumbprint pinning from the agent
 * configuration. When pinning is enabled or a thumbprint is stored, a matching thumbprint is
 * accepted on its own. A mismatch, or a first connection with no stored pin, can store the
 * presented thumbprint only if the platform reported no errors and the extra validity-window and
 * hostname checks pass. Storing a pin mutates the configuration object returned by the service and
 * saves it in the background. Without pinning, only the platform verdict counts.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Interfaces;
using ScreenViewer.Agent.Core.Models;

namespace ScreenViewer.Agent.Core.Services
{
    public static class AgentTlsValidation
    {
        /// <summary>
        /// Resolves the URI from the request, falling back to fallbackUri when the message or its
        /// RequestUri is null. With no URI there is no scheme or host to check, so only a result
        /// with no platform errors is accepted.
        /// </summary>
        public static bool Validate(HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors, IAgentConfigurationService configService, ILogger logger, Uri? fallbackUri = null)
        {
            var uri = message?.RequestUri ?? fallbackUri;
            if (uri is null)
            {
                return errors == SslPolicyErrors.None;
            }

            return Validate(uri, cert, errors, configService, logger);
        }

        /// <summary>
        /// Checks run in a fixed order: scheme, certificate presence, thumbprint, then the pinning
        /// branch or the platform verdict. Each rejection returns false immediately, so later
        /// checks never run on an earlier failure.
        /// </summary>
        public static bool Validate(Uri uri, X509Certificate2? cert, SslPolicyErrors errors, IAgentConfigurationService configService, ILogger logger)
        {
            if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                // Any scheme other than https, compared case-insensitively, is accepted without
                // looking at the certificate or the errors.
                return true;
            }

            if (cert == null)
            {
                return false;
            }

            // The configuration is read on every call. This same object is the one UpdatePin
            // changes, so a pin stored here is seen by later calls that get the same instance.
            var cfg = configService.GetConfiguration();
            // After normalization an unset or blank pin becomes an empty string, which the checks
            // below treat as "no pin stored".
            var pinnedThumb = NormalizeThumbprint(cfg.TrustedCertificateThumbprint);
            var presented = NormalizeThumbprint(cert.Thumbprint);

            // Rejecting an empty presented thumbprint also means an empty value can never be
            // written as the pin.
            if (string.IsNullOrWhiteSpace(presented))
            {
                return false;
            }

            // If pin configured or enabled
            if (cfg.CertificatePinning || !string.IsNullOrWhiteSpace(pinnedThumb))
            {
                // If we have a stored pin
                if (!string.IsNullOrWhiteSpace(pinnedThumb))
                {
                    // Check match
                    if (string.Equals(pinnedThumb, presented, StringComparison.OrdinalIgnoreCase))
                    {
                        // A matching pin is accepted even when errors is not None, so a pinned
                        // self-signed certificate passes without platform trust.
                        return true; // Match!
                    }

                    // Mismatch
                    if (cfg.AutoReplacePinnedOnMismatch)
                    {
                        // Replacement requires a clean platform verdict, so a mismatching
                        // certificate can only become the new pin if the platform accepts its
                        // chain and name.
                        if (errors != SslPolicyErrors.None)
                        {
                            logger?.LogWarning("Pinned certificate replacement for {Host} requires a valid platform trust chain and hostname.", uri.Host);
                            return false;
                        }

                        // These time and hostname checks repeat parts of what the platform verdict
                        // covers. They are applied independently before any pin is written.
                        if (!IsCertificateTimeValid(cert))
                        {
                            logger?.LogWarning("Pinned certificate mismatch for {Host}. Presented certificate is expired or not yet valid. Connection rejected.", uri.Host);
                            return false;
                        }

                        if (!IsCertificateValidForHost(cert, uri.Host))
                        {
                            logger?.LogWarning("Pinned certificate mismatch for {Host}. Presented certificate does not match hostname. Connection rejected.", uri.Host);
                            return false;
                        }

                        logger?.LogWarning("Pinned certificate mismatch for {Host}. Auto-replacing pin.", uri.Host);
                        // The outcome of UpdatePin becomes the validation result. It is false only
                        // if setting the pin throws.
                        return UpdatePin(cfg, presented, configService, logger);
                    }

                    logger?.LogWarning("Pinned certificate mismatch for {Host}. Connection rejected.", uri.Host);
                    return false;
                }

                // Pinning enabled but no thumbprint stored yet (First use)
                logger?.LogInformation("First-use pinning for {Host}.", uri.Host);

                // Without a stored pin there is nothing to compare against, so the first
                // certificate must earn trust from the platform before its thumbprint is stored.
                if (errors != SslPolicyErrors.None)
                {
                    logger?.LogWarning("First-use pinning for {Host} requires platform trust. Provision a verified thumbprint for a self-signed broker.", uri.Host);
                    return false;
                }

                if (!IsCertificateTimeValid(cert))
                {
                    logger?.LogWarning("First-use pinning rejected for {Host}. Presented certificate is expired or not yet valid.", uri.Host);
                    return false;
                }

                if (!IsCertificateValidForHost(cert, uri.Host))
                {
                    logger?.LogWarning("First-use pinning rejected for {Host}. Presented certificate does not match hostname.", uri.Host);
                    return false;
                }

                return UpdatePin(cfg, presented, configService, logger);
            }

            // Not pinning, rely on standard validation
            // If errors is None, it passed standard validation (including chain, expiry, hostname).
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the thumbprint and turns pinning on in the shared configuration object, so later
        /// calls with this object take the pinned-match path. Saving runs on the thread pool
        /// without being awaited, so true is returned before anything is persisted. A failed save
        /// is only logged, and the in-memory pin stays in effect.
        /// </summary>
        private static bool UpdatePin(AgentConfiguration cfg, string presented, IAgentConfigurationService configService, ILogger logger)
        {
            try
            {
                cfg.TrustedCertificateThumbprint = presented;
                cfg.CertificatePinning = true;

                Task.Run(async () =>
                {
                    try
                    {
                        await configService.SaveConfigurationAsync(cfg);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogWarning(ex, "Failed to persist pinned certificate thumbprint");
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                // Only the in-memory assignments or scheduling the task can land here; a failed
                // save is handled inside the task.
                logger?.LogDebug(ex, "Failed to update pinned certificate thumbprint");
                return false;
            }
        }

        /// <summary>
        /// Allows five minutes of clock skew on both ends. For example, with NotAfter at 12:00 UTC,
        /// a check at 12:04 passes and one at 12:06 fails.
        /// </summary>
        private static bool IsCertificateTimeValid(X509Certificate2 cert)
        {
            var now = DateTimeOffset.UtcNow;
            var notBefore = cert.NotBefore.ToUniversalTime().AddMinutes(-5);
            var notAfter = cert.NotAfter.ToUniversalTime().AddMinutes(5);
            return now >= notBefore && now <= notAfter;
        }

        private static bool IsCertificateValidForHost(X509Certificate2 cert, string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            var normalizedHost = NormalizeHost(host);
            if (IPAddress.TryParse(normalizedHost, out var hostIp))
            {
                var ipAddresses = GetIpAddressesFromSan(cert);
                foreach (var ip in ipAddresses)
                {
                    if (ip.Equals(hostIp))
                    {
                        return true;
                    }
                }
                return false;
            }

            var dnsNames = GetDnsNamesFromSan(cert);
            // According to RFC 2818 and modern practice, DNS 'Subject Alternative Names' are authoritative.
            // If any DNS SAN entries exist, we do NOT fall back to the subject common name (CN).
            if (dnsNames.Count > 0)
            {
                foreach (var name in dnsNames)
                {
                    if (IsDnsNameMatch(name, normalizedHost))
                    {
                        return true;
                    }
                }
                return false;
            }

            // Reached only when the certificate has no DNS SAN entries. The false argument reads
            // the subject rather than the issuer.
            var subjectCn = cert.GetNameInfo(X509NameType.DnsName, false);
            if (!string.IsNullOrWhiteSpace(subjectCn))
            {
                return IsDnsNameMatch(subjectCn, normalizedHost);
            }

            return false;
        }

        private static string NormalizeHost(string host)
        {
            // Trimming the trailing dot lets a fully qualified "Host.Corp.Test." compare equal to
            // "host.corp.test".
            return host.Trim().TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>
        /// Handles an exact match, or a wildcard only as the whole leftmost label. For example,
        /// "*.corp.test" matches "a.corp.test" but not "a.b.corp.test" or "corp.test".
        /// </summary>
        private static bool IsDnsNameMatch(string pattern, string host)
        {
            var normalizedPattern = NormalizeHost(pattern);
            var normalizedHost = NormalizeHost(host);

            if (string.Equals(normalizedPattern, normalizedHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalizedPattern.StartsWith("*.", StringComparison.Ordinal))
            {
                // Substring(1) keeps the leading dot, so the suffix is ".corp.test". Because of
                // that dot, "corp.test" itself fails the EndsWith check.
                var patternSuffix = normalizedPattern.Substring(1);
                if (!normalizedHost.EndsWith(patternSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var hostPrefix = normalizedHost.Substring(0, normalizedHost.Length - patternSuffix.Length);
                // The remaining prefix must be one non-empty label. "a.b" contains a dot and is
                // rejected, so the wildcard never spans more than one level.
                return hostPrefix.Length > 0 && !hostPrefix.Contains('.');
            }

            return false;
        }

        /// <summary>
        /// Walks the DER-encoded GeneralNames sequence of the Subject Alternative Name extension
        /// and collects dNSName entries. Any parse error is swallowed and the names read so far are
        /// returned. An empty result sends the host check on to the common-name fallback.
        /// </summary>
        private static List<string> GetDnsNamesFromSan(X509Certificate2 cert)
        {
            var dnsNames = new List<string>();
            // This OID identifies the Subject Alternative Name extension.
            const string sanOid = "2.5.29.17";
            var sanExtension = cert.Extensions[sanOid];
            if (sanExtension == null)
            {
                return dnsNames;
            }

            try
            {
                var reader = new AsnReader(sanExtension.RawData, AsnEncodingRules.DER);
                var sanSeq = reader.ReadSequence();

                while (sanSeq.HasData)
                {
                    var tag = sanSeq.PeekTag();

                    // [2] IMPLICIT IA5String (dNSName)
                    if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                    {
                        // The value is read with the implicit context tag, because in SAN the
                        // IA5String is stored under tag [2] rather than its universal tag.
                        var dns = sanSeq.ReadCharacterString(
                            UniversalTagNumber.IA5String,
                            new Asn1Tag(TagClass.ContextSpecific, 2));

                        if (!string.IsNullOrWhiteSpace(dns))
                        {
                            dnsNames.Add(dns);
                        }
                    }
                    else
                    {
                        // Other entry types are skipped whole so the reader stays aligned on the
                        // next GeneralName.
                        sanSeq.ReadEncodedValue();
                    }
                }
            }
            catch
            {
            }

            return dnsNames;
        }

        /// <summary>
        /// Parses the same extension as GetDnsNamesFromSan but keeps iPAddress entries instead. It
        /// has the same swallow-and-return-partial behaviour on malformed data.
        /// </summary>
        private static List<IPAddress> GetIpAddressesFromSan(X509Certificate2 cert)
        {
            var ips = new List<IPAddress>();
            const string sanOid = "2.5.29.17";
            var sanExtension = cert.Extensions[sanOid];
            if (sanExtension == null)
            {
                return ips;
            }

            try
            {
                var reader = new AsnReader(sanExtension.RawData, AsnEncodingRules.DER);
                var sanSeq = reader.ReadSequence();

                while (sanSeq.HasData)
                {
                    var tag = sanSeq.PeekTag();

                    // [7] IMPLICIT OCTET STRING (iPAddress)
                    if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 7)
                    {
                        var bytes = sanSeq.ReadOctetString(
                            new Asn1Tag(TagClass.ContextSpecific, 7));

                        // Four bytes is an IPv4 address and sixteen is IPv6. Entries of any other
                        // length are dropped rather than passed to the IPAddress constructor.
                        if (bytes.Length == 4 || bytes.Length == 16)
                        {
                            ips.Add(new IPAddress(bytes));
                        }
                    }
                    else
                    {
                        sanSeq.ReadEncodedValue();
                    }
                }
            }
            catch
            {
            }

            return ips;
        }

        private static string NormalizeThumbprint(string? thumb)
        {
            // Strips spaces and upper-cases, so "ab cd 12" and "ABCD12" compare equal. Null or
            // whitespace becomes an empty string.
            return string.IsNullOrWhiteSpace(thumb) ? string.Empty : thumb.Replace(" ", "").ToUpperInvariant();
        }

        private static bool IsPrivateDevHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Dotless hosts are typically local NetBIOS names.
            if (!host.Contains('.'))
            {
                return true;
            }

            if (IPAddress.TryParse(host, out var ip))
            {
                if (IPAddress.IsLoopback(ip))
                {
                    return true;
                }

                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    var bytes = ip.GetAddressBytes();
                    if (bytes.Length == 4)
                    {
                        if (bytes[0] == 10) return true;
                        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                        if (bytes[0] == 192 && bytes[1] == 168) return true;
                        if (bytes[0] == 169 && bytes[1] == 254) return true; // link-local
                    }
                }
                else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}

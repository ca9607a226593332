/*
 * Decides whether to accept a broker's TLS server certificate by combining the platform's
 * SslPolicyErrors verdict with a thumbprint pin held in the agent configuration. URIs that are not
 * HTTPS pass unchecked. Otherwise, when pinning is on or a pin is configured, the presented
 * thumbprint must equal the pin. With no pin yet, or with auto-replace enabled, the certificate
 * must instead pass platform trust, a validity window and a host-name check before it becomes the
 * new pin. Adopting a pin changes the configuration object in place, may install the certificate
 * into an X509 store, and saves the configuration on a background task.
 */
using System;
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Services
{
    internal static class AgentTlsValidation
    {
        /// <summary>An HttpClient for broker calls whose server certificate goes through Validate.</summary>
        internal static HttpClient CreateBrokerClient(IAgentConfigurationService configService, ILogger logger, TimeSpan timeout) =>
            new(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
                    Validate(msg, cert, chain, errors, configService, logger)
            }) { Timeout = timeout };

        /// <summary>
        /// Used by the HttpClient callback. When the message carries no RequestUri, fallbackUri is
        /// used. When neither exists there is no host to check, so the platform verdict alone
        /// decides.
        /// </summary>
        public static bool Validate(HttpRequestMessage message, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors, IAgentConfigurationService configService, ILogger logger, Uri? fallbackUri = null)
        {
            var uri = message?.RequestUri ?? fallbackUri;
            if (uri == null)
            {
                return errors == SslPolicyErrors.None;
            }

            return Validate(uri, cert, errors, configService, logger);
        }

        /// <summary>
        /// The checks run in order: scheme, missing certificate, empty thumbprint, then either the
        /// pin path or the plain platform path.
        /// </summary>
        public static bool Validate(Uri uri, X509Certificate2? cert, SslPolicyErrors errors, IAgentConfigurationService configService, ILogger logger)
        {
            // Scheme comparison ignores case; any scheme other than HTTPS returns true without
            // looking at the certificate or the errors.
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (cert == null) return false;

            var cfg = configService.GetConfiguration();
            // Both thumbprints are normalized, so a configured "ab cd" becomes "ABCD" and compares
            // equal to the certificate's thumbprint.
            var pinnedThumbprint = NormalizeThumbprint(cfg.TrustedCertificateThumbprint);
            var presentedThumbprint = NormalizeThumbprint(cert.Thumbprint);
            // A certificate without a thumbprint can match no pin and cannot be stored as one, so
            // it is rejected.
            if (string.IsNullOrWhiteSpace(presentedThumbprint)) return false;

            // A configured pin is enforced even when the CertificatePinning flag is off.
            if (cfg.CertificatePinning || !string.IsNullOrWhiteSpace(pinnedThumbprint))
            {
                if (!string.IsNullOrWhiteSpace(pinnedThumbprint))
                {
                    // A matching pin accepts the certificate whatever the errors are, which lets a
                    // self-signed broker work once its thumbprint is provisioned.
                    if (string.Equals(pinnedThumbprint, presentedThumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    else if (cfg.AutoReplacePinnedOnMismatch)
                    {
                        // Replacing a pin requires the same three checks as first use: no platform
                        // errors, a current validity window and a host match. Failing any of them
                        // rejects the connection and leaves the old pin in place.
                        if (errors != SslPolicyErrors.None)
                        {
                            logger?.LogWarning("Pinned certificate replacement for {Host} requires a valid platform trust chain and hostname.", uri.Host);
                            return false;
                        }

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

                        return UpdatePinAndInstall(cfg, presentedThumbprint, cert, configService, logger);
                    }
                    else
                    {
                        // With auto-replace off, any mismatch is final for this connection.
                        logger?.LogWarning("Pinned certificate mismatch for {Host}. Connection rejected.", uri.Host);
                        return false;
                    }
                }

                // Reached only when pinning is on and no pin is configured; the first certificate
                // that passes the checks below becomes the pin.
                logger?.LogInformation("First-use pinning for {Host}.", uri.Host);

                // Without platform trust nothing vouches for the first certificate, so a
                // self-signed broker needs its thumbprint set in configuration beforehand.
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

                return UpdatePinAndInstall(cfg, presentedThumbprint, cert, configService, logger);
            }

            // If no pinning, only accept certificates that pass platform validation
            if (errors == SslPolicyErrors.None) return true;
            // Any SslPolicyErrors value other than None lands here.
            return false;
        }

        /// <summary>
        /// Allows five minutes of clock skew at each end. A NotBefore of 12:00 UTC is accepted from
        /// 11:55, and a NotAfter of 18:00 until 18:05.
        /// </summary>
        private static bool IsCertificateTimeValid(X509Certificate2 cert)
        {
            var now = DateTimeOffset.UtcNow;
            var notBefore = cert.NotBefore.ToUniversalTime().AddMinutes(-5);
            var notAfter = cert.NotAfter.ToUniversalTime().AddMinutes(5);
            return now >= notBefore && now <= notAfter;
        }

        /// <summary>
        /// An IP-literal host matches only IP entries. A DNS host matches only DNS entries when the
        /// certificate lists any. The subject's DNS name is consulted only when there are no DNS
        /// entries at all.
        /// </summary>
        private static bool IsCertificateValidForHost(X509Certificate2 cert, string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;

            var normalizedHost = NormalizeHost(host);

            // An IP host never falls back to DNS names or the subject, so an address written only
            // as DNS text does not match.
            if (IPAddress.TryParse(normalizedHost, out var targetIp))
            {
                foreach (var ip in GetIpAddressesFromSan(cert))
                {
                    if (ip.Equals(targetIp))
                        return true;
                }

                return false;
            }

            var dnsNames = GetDnsNamesFromSan(cert);
            // When any DNS names are listed, the subject name is ignored even if it would match.
            if (dnsNames.Count > 0)
            {
                foreach (var pattern in dnsNames)
                {
                    if (IsDnsNameMatch(pattern, normalizedHost))
                        return true;
                }

                return false;
            }

            var subject = cert.GetNameInfo(X509NameType.DnsName, false);
            if (!string.IsNullOrWhiteSpace(subject))
            {
                return IsDnsNameMatch(subject, normalizedHost);
            }

            return false;
        }

        /// <summary>
        /// Strips whitespace and a trailing root dot and lower-cases, so "Broker.Example.com." and
        /// "broker.example.com" compare equal.
        /// </summary>
        private static string NormalizeHost(string host)
        {
            return host.Trim().TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>
        /// Accepts an exact match or a wildcard covering a single leading label. With
        /// "*.example.com" the suffix is ".example.com". "a.example.com" leaves the prefix "a" and
        /// matches. "a.b.example.com" leaves "a.b", which contains a dot, and fails. "example.com"
        /// lacks the suffix and fails.
        /// </summary>
        private static bool IsDnsNameMatch(string pattern, string host)
        {
            var normalizedPattern = NormalizeHost(pattern);
            var normalizedHost = NormalizeHost(host);

            if (string.Equals(normalizedPattern, normalizedHost, StringComparison.OrdinalIgnoreCase))
                return true;

            if (normalizedPattern.StartsWith("*.", StringComparison.Ordinal))
            {
                var suffix = normalizedPattern[1..];
                if (!normalizedHost.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return false;

                var labelPrefix = normalizedHost[..^suffix.Length];
                return labelPrefix.Length > 0 && !labelPrefix.Contains('.');
            }

            return false;
        }

        /// <summary>
        /// Walks the GeneralNames sequence in the extension's DER bytes and keeps context-specific
        /// tag 2 entries, which are IA5String DNS names. Every other entry is skipped with
        /// ReadEncodedValue so the reader keeps advancing. A missing extension gives an empty list.
        /// A decoding error is swallowed, leaving whatever names were read before it.
        /// </summary>
        private static System.Collections.Generic.List<string> GetDnsNamesFromSan(X509Certificate2 cert)
        {
            var list = new System.Collections.Generic.List<string>();
            var ext = cert.Extensions["2.5.29.17"];
            if (ext == null)
                return list;

            try
            {
                var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
                var seq = reader.ReadSequence();
                while (seq.HasData)
                {
                    var tag = seq.PeekTag();
                    if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                    {
                        var dns = seq.ReadCharacterString(UniversalTagNumber.IA5String, new Asn1Tag(TagClass.ContextSpecific, 2));
                        if (!string.IsNullOrWhiteSpace(dns))
                            list.Add(dns);
                    }
                    else
                    {
                        seq.ReadEncodedValue();
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Same walk for context-specific tag 7. Only 4-byte (IPv4) or 16-byte (IPv6) octet strings
        /// become addresses; other lengths are skipped.
        /// </summary>
        private static System.Collections.Generic.List<IPAddress> GetIpAddressesFromSan(X509Certificate2 cert)
        {
            var list = new System.Collections.Generic.List<IPAddress>();
            var ext = cert.Extensions["2.5.29.17"];
            if (ext == null)
                return list;

            try
            {
                var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
                var seq = reader.ReadSequence();
                while (seq.HasData)
                {
                    var tag = seq.PeekTag();
                    if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 7)
                    {
                        var bytes = seq.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 7));
                        if (bytes.Length == 4 || bytes.Length == 16)
                        {
                            list.Add(new IPAddress(bytes));
                        }
                    }
                    else
                    {
                        seq.ReadEncodedValue();
                    }
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Writes the new pin into the object returned by GetConfiguration and turns pinning on, so
        /// it takes effect in memory at once. Returns true without waiting for the save to finish.
        /// </summary>
        private static bool UpdatePinAndInstall(AgentConfiguration cfg, string presented, X509Certificate2 cert, IAgentConfigurationService configService, ILogger logger)
        {
            try
            {
                cfg.TrustedCertificateThumbprint = presented;
                cfg.CertificatePinning = true;
                if (cfg.AutoInstallBrokerCertificate)
                {
                    // Installation errors are caught inside TryInstallServerCertificate, so they
                    // never turn this acceptance into a rejection.
                    TryInstallServerCertificate(cert, cfg, logger);
                }

                // Persist in background without blocking
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // A failed save is only logged; the connection is still accepted and the
                        // pin stays in memory.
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
                logger?.LogDebug(ex, "Failed to update pinned certificate thumbprint");
                return false;
            }
        }

        private static void TryInstallServerCertificate(X509Certificate2 cert, AgentConfiguration cfg, ILogger logger)
        {
            try
            {
                // Blank settings default to Root in LocalMachine. Names that do not parse,
                // case-insensitively, as StoreName or StoreLocation fall back to the same
                // defaults.
                var storeName = !string.IsNullOrWhiteSpace(cfg.CertificateInstallStore) ? cfg.CertificateInstallStore : "Root";
                var loc = !string.IsNullOrWhiteSpace(cfg.CertificateInstallLocation) ? cfg.CertificateInstallLocation : "LocalMachine";
                if (!Enum.TryParse<StoreName>(storeName, true, out var sn)) sn = StoreName.Root;
                if (!Enum.TryParse<StoreLocation>(loc, true, out var sl)) sl = StoreLocation.LocalMachine;

                using var store = new X509Store(sn, sl);
                store.Open(OpenFlags.ReadWrite);
                // The certificate is added only when no entry with the same thumbprint exists, so
                // repeated pin updates do not duplicate it.
                var existing = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                if (existing == null || existing.Count == 0)
                {
                    store.Add(cert);
                    logger?.LogInformation("Installed broker certificate to {Location}/{Store} with thumbprint {Thumb}", sl, sn, cert.Thumbprint);
                }
            }
            catch (System.Security.Cryptography.CryptographicException ce)
            {
                // Common when running without admin; user can install manually.
                logger?.LogWarning(ce, "Failed to install broker certificate (likely permissions). You can pre-trust it in {Location}/{Store} store.", cfg.CertificateInstallLocation, cfg.CertificateInstallStore);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "TryInstallServerCertificate unexpected error");
            }
        }

        /// <summary>
        /// Null or blank input becomes empty, which the callers treat as no pin. Otherwise spaces
        /// are removed and letters upper-cased.
        /// </summary>
        private static string NormalizeThumbprint(string thumb)
        {
            return string.IsNullOrWhiteSpace(thumb) ? string.Empty : thumb.Replace(" ", "").ToUpperInvariant();
        }

        private static bool IsPrivateDevHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;

            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
            
            // Support short names / flat hostnames
            if (!host.Contains('.')) return true;

            if (IPAddress.TryParse(host, out var ip))
            {
                if (IPAddress.IsLoopback(ip)) return true;

                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    var bytes = ip.GetAddressBytes();
                    if (bytes.Length != 4) return false;
                    // 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16, 169.254.0.0/16
                    if (bytes[0] == 10) return true;
                    if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                    if (bytes[0] == 192 && bytes[1] == 168) return true;
                    if (bytes[0] == 169 && bytes[1] == 254) return true;
                }
                else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    // Link-local and site-local addresses count as private
                    if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return true;
                }
            }

            return false;
        }
    }
}

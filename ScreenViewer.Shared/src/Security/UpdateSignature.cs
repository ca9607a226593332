/*
 * Signs and verifies update manifests with detached RSA signatures, and loads RSA keys from text.
 * A manifest is turned into a fixed-order, newline-separated list of key=value lines, UTF-8
 * encoded, then signed or verified with SHA-256 and PKCS#1 v1.5 padding. The signature travels
 * base64-encoded in the manifest. Signer and verifier resolve the algorithm the same way and build
 * the same payload, so any change to normalization or field order invalidates existing signatures.
 * The key loaders accept PEM, or base64 DER that they try in several encodings, and return errors
 * instead of throwing.
 */
namespace ScreenViewer.Shared.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ScreenViewer.Shared.Models;

/// <summary>
/// Detached signature helpers for HTTP-served update manifests.
/// </summary>
public static class UpdateSignature
{
    public const string DefaultAlgorithm = "rsa-sha256";

    /// <summary>
    /// Canonical payload that is signed and verified for a manifest.
    /// Keep this byte-for-byte identical on server, updater, and tests.
    /// </summary>
    public static byte[] BuildPayload(UpdateManifest manifest, string? algorithm = null)
    {
        // An explicit argument wins over the manifest's own field, and blank falls back to the
        // default. The resolved name is itself a signed line, so " RSA-SHA256" and "rsa-sha256"
        // give identical payloads.
        var alg = NormalizeAlgorithm(algorithm ?? manifest.SignatureAlgorithm) ?? DefaultAlgorithm;
        var sb = new StringBuilder(512);
        Append(sb, "alg", alg);
        Append(sb, "version", Normalize(manifest.Version));
        // Only the channel and the hash are lowercased; version, URL and minimum version are
        // trimmed but keep their case.
        Append(sb, "channel", Normalize(manifest.Channel).ToLowerInvariant());
        Append(sb, "downloadUrl", Normalize(manifest.DownloadUrl));
        Append(sb, "sha256", NormalizeHash(manifest.Sha256Hash));
        // Invariant culture keeps the digits free of locale-specific formatting.
        Append(sb, "sizeBytes", manifest.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Append(sb, "minimumVersion", Normalize(manifest.MinimumVersion));
        Append(sb, "isMandatory", manifest.IsMandatory ? "true" : "false");
        Append(sb, "publishedAt", FormatDate(manifest.PublishedAt));
        // Release notes are not trimmed, only line-ending normalized, so leading or trailing
        // whitespace is part of the signed text.
        Append(sb, "releaseNotes", NormalizeText(manifest.ReleaseNotes));
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static string SignManifest(UpdateManifest manifest, RSA privateKey, string? algorithm = null)
    {
        var alg = NormalizeAlgorithm(algorithm ?? manifest.SignatureAlgorithm) ?? DefaultAlgorithm;
        // Checked after normalization, so any casing of the one supported name passes.
        if (!IsSupportedAlgorithm(alg))
        {
            throw new InvalidOperationException("Unsupported signature algorithm: " + alg);
        }

        var payload = BuildPayload(manifest, alg);
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    public static bool VerifyManifest(UpdateManifest manifest, RSA publicKey, out string? error, string? algorithm = null)
    {
        error = null;
        // A missing or whitespace-only signature fails before any decoding.
        if (string.IsNullOrWhiteSpace(manifest.Signature))
        {
            error = "Manifest signature is missing";
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.Signature);
        }
        catch
        {
            error = "Manifest signature is not valid base64";
            return false;
        }

        // Resolution mirrors SignManifest exactly; otherwise the rebuilt payload would differ and
        // verification would fail.
        var alg = NormalizeAlgorithm(algorithm ?? manifest.SignatureAlgorithm) ?? DefaultAlgorithm;
        if (!IsSupportedAlgorithm(alg))
        {
            error = "Unsupported signature algorithm: " + alg;
            return false;
        }

        var payload = BuildPayload(manifest, alg);
        // A mismatch returns false rather than throwing, and it is turned into an error message
        // below.
        var ok = publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (!ok)
        {
            error = "Signature verification failed";
        }

        return ok;
    }

    /// <summary>
    /// Loads an RSA public key from PEM/PKIX/SubjectPublicKeyInfo/base64 material or an X.509 certificate PEM.
    /// </summary>
    public static bool TryLoadPublicKey(string key, out RSA? rsa, out string? error)
    {
        rsa = null;
        error = null;
        if (string.IsNullOrWhiteSpace(key))
        {
            error = "Public key is empty";
            return false;
        }

        try
        {
            if (LooksLikePem(key))
            {
                if (key.Contains("BEGIN CERTIFICATE", StringComparison.OrdinalIgnoreCase))
                {
                    // The using disposes the certificate, while the RSA key returned by
                    // GetRSAPublicKey is a separate object the caller keeps.
                    using var cert = X509Certificate2.CreateFromPem(key.AsSpan());
                    rsa = cert.GetRSAPublicKey();
                    if (rsa is null)
                    {
                        error = "Certificate does not contain an RSA public key";
                        return false;
                    }

                    return true;
                }

                rsa = RSA.Create();
                // Any other PEM block goes to ImportFromPem, and an unrecognized label throws into
                // the catch below.
                rsa.ImportFromPem(key.AsSpan());
                return true;
            }

            // Text that is not PEM is treated as base64 DER. Bad base64 throws FormatException,
            // and its message becomes the error.
            var raw = Convert.FromBase64String(key);
            rsa = RSA.Create();
            if (TryImportPublicKey(rsa, raw))
            {
                return true;
            }

            error = "Unsupported public key format";
            // The instance is disposed and nulled, so the caller never receives a key without
            // imported material.
            rsa.Dispose();
            rsa = null;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            rsa?.Dispose();
            rsa = null;
            return false;
        }
    }

    /// <summary>
    /// Loads an RSA private key from PKCS#8 PEM or base64 PKCS#8/PKCS#1 RSA private key material.
    /// </summary>
    public static bool TryLoadPrivateKey(string key, out RSA? rsa, out string? error)
    {
        rsa = null;
        error = null;
        if (string.IsNullOrWhiteSpace(key))
        {
            error = "Private key is empty";
            return false;
        }

        try
        {
            if (LooksLikePem(key))
            {
                rsa = RSA.Create();
                rsa.ImportFromPem(key.AsSpan());
                // Exporting private parameters throws when only a public key was imported, for
                // example from a public-key PEM, so that input fails through the catch.
                _ = rsa.ExportParameters(true);
                return true;
            }

            var raw = Convert.FromBase64String(key);
            rsa = RSA.Create();
            if (TryImportPrivateKey(rsa, raw))
            {
                _ = rsa.ExportParameters(true);
                return true;
            }

            error = "Unsupported private key format";
            rsa.Dispose();
            rsa = null;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            rsa?.Dispose();
            rsa = null;
            return false;
        }
    }

    private static bool TryImportPublicKey(RSA rsa, byte[] raw)
    {
        try
        {
            // The bytes-read count is discarded, so trailing data after a valid structure is not
            // rejected.
            rsa.ImportSubjectPublicKeyInfo(raw, out _);
            return true;
        }
        catch
        {
        }

        try
        {
            rsa.ImportRSAPublicKey(raw, out _);
            return true;
        }
        catch
        {
        }

        return false;
    }

    private static bool TryImportPrivateKey(RSA rsa, byte[] raw)
    {
        try
        {
            // PKCS#8 is tried first, then the bare PKCS#1 RSAPrivateKey structure.
            rsa.ImportPkcs8PrivateKey(raw, out _);
            return true;
        }
        catch
        {
        }

        try
        {
            rsa.ImportRSAPrivateKey(raw, out _);
            return true;
        }
        catch
        {
        }

        return false;
    }

    private static string Normalize(string? value) => (value ?? string.Empty).Trim();

    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // CRLF is replaced before lone CR; in the reverse order, "a\r\nb" would become "a\n\nb"
        // instead of "a\nb".
        return value.Replace("\r\n", "\n").Replace("\r", "\n");
    }

    private static string NormalizeHash(string? value) => Normalize(value).ToLowerInvariant();

    private static string FormatDate(DateTime value)
    {
        var utc = value;
        // Unspecified kinds are taken as already UTC, while Local values are converted, so the
        // round-trip "O" output always ends in Z.
        if (utc.Kind == DateTimeKind.Unspecified)
        {
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        return utc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void Append(StringBuilder sb, string key, string value)
    {
        // Values are not escaped, so multi-line release notes add extra lines to the payload as
        // they stand.
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    private static bool LooksLikePem(string value)
    {
        // A loose check: both markers may appear anywhere in the text, in any case.
        return value.Contains("BEGIN ", StringComparison.OrdinalIgnoreCase) &&
               value.Contains("END ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSupportedAlgorithm(string algorithm)
    {
        return string.Equals(algorithm, DefaultAlgorithm, StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizeAlgorithm(string? value)
    {
        // Blank input yields null, so the callers' ?? DefaultAlgorithm fallback applies.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    }
}

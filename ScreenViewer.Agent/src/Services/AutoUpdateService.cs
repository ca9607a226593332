using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Security;
using ScreenViewer.Shared.Utils;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Checks every few hours for a newer agent build on the configured channel, downloads it from the
/// broker, verifies the manifest signature and the package hash, and starts the MSI, which
/// replaces the running agent. An unsigned (when signatures are required), tampered, older or
/// foreign-channel update is refused.
/// </summary>
public sealed class AutoUpdateService : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly EnterpriseConfiguration _enterpriseConfig;
    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly ILogger<AutoUpdateService> _logger;

    public AutoUpdateService(
        IHttpClientFactory httpClientFactory,
        EnterpriseConfiguration enterpriseConfig,
        IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider,
        ILogger<AutoUpdateService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _enterpriseConfig = enterpriseConfig;
        _configService = configService;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    internal static string CurrentVersion =>
        typeof(AutoUpdateService).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { await Task.Delay(InitialDelay, stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Both the machine configuration and the management policy can turn updates off.
                if (_enterpriseConfig.AutoUpdate && _configService.GetConfiguration().AutoUpdate)
                {
                    var update = await CheckForUpdateAsync(stoppingToken);
                    if (update != null)
                        await DownloadAndInstallAsync(update.Value.Manifest, update.Value.Download, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Agent update check failed");
            }

            try { await Task.Delay(CheckInterval, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Asks the update endpoint (UpdateUrl, or the broker's <c>update-check</c> endpoint) for the
    /// newest build and returns it when <see cref="TryAccept"/> accepts it.
    /// </summary>
    internal async Task<(UpdateManifest Manifest, Uri Download)?> CheckForUpdateAsync(CancellationToken ct)
    {
        var cfg = _configService.GetConfiguration();
        var brokerUrl = cfg.ServerUrl;
        if (string.IsNullOrWhiteSpace(brokerUrl)) return null;

        var channel = string.IsNullOrWhiteSpace(_enterpriseConfig.UpdateChannel) ? "stable" : _enterpriseConfig.UpdateChannel.Trim();
        var baseUrl = !string.IsNullOrWhiteSpace(_enterpriseConfig.UpdateUrl)
            ? _enterpriseConfig.UpdateUrl.Trim()
            : string.IsNullOrWhiteSpace(cfg.ClientId)
                ? null
                : $"{brokerUrl.TrimEnd('/')}/api/v1/agents/{Uri.EscapeDataString(cfg.ClientId)}/update-check";
        if (baseUrl == null) return null;

        var url = baseUrl + (baseUrl.Contains('?') ? "&" : "?") +
                  $"channel={Uri.EscapeDataString(channel)}&currentVersion={Uri.EscapeDataString(CurrentVersion)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        await AuthorizeForBrokerAsync(request, brokerUrl, ct);
        using var response = await _httpClientFactory.CreateClient("AutoUpdate").SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) _tokenProvider.Invalidate();
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogDebug("Update check failed: {Status}", response.StatusCode);
            return null;
        }

        var check = JsonSerializer.Deserialize<UpdateCheckResponse>(await response.Content.ReadAsStringAsync(ct), JsonOptions);
        if (check is not { UpdateAvailable: true, Manifest: not null })
        {
            if (!string.IsNullOrWhiteSpace(check?.ErrorMessage))
                _logger.LogDebug("Update check answered: {Error}", check.ErrorMessage);
            return null;
        }

        if (!TryAccept(check.Manifest, CurrentVersion, channel, brokerUrl, _enterpriseConfig.RequireSignedUpdates,
                _enterpriseConfig.UpdatePublicKey, out var download, out var error))
        {
            _logger.LogWarning("Agent update {Version} refused: {Error}", check.Manifest.Version, error);
            return null;
        }

        return (check.Manifest, download);
    }

    /// <summary>
    /// Accepts a manifest only when it is newer than the running build, allows an upgrade from it,
    /// belongs to the configured channel, names a SHA-256 hash, carries a valid signature (required
    /// when <paramref name="requireSigned"/>; a signature that is present is always checked when a
    /// key is configured) and downloads from the broker's HTTPS application download endpoint.
    /// </summary>
    internal static bool TryAccept(UpdateManifest manifest, string currentVersion, string channel, string? brokerUrl,
        bool requireSigned, string? publicKey, out Uri download, out string? error)
    {
        download = null!;
        if (!VersionComparison.IsNewer(manifest.Version, currentVersion))
        {
            error = $"version {manifest.Version} is not newer than {currentVersion}";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(manifest.MinimumVersion) && !VersionComparison.IsAtLeast(currentVersion, manifest.MinimumVersion))
        {
            error = $"the running version {currentVersion} is below the minimum {manifest.MinimumVersion}";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(manifest.Channel) &&
            !string.Equals(manifest.Channel.Trim(), channel, StringComparison.OrdinalIgnoreCase))
        {
            error = $"channel {manifest.Channel} is not the configured channel {channel}";
            return false;
        }
        if (manifest.Sha256Hash?.Trim() is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))
        {
            error = "the manifest has no SHA-256 hash";
            return false;
        }

        var hasKey = !string.IsNullOrWhiteSpace(publicKey);
        if (requireSigned || (hasKey && !string.IsNullOrWhiteSpace(manifest.Signature)))
        {
            RSA? rsa = null;
            string? keyError = "UpdatePublicKey is empty";
            if (!hasKey || !UpdateSignature.TryLoadPublicKey(publicKey!, out rsa, out keyError) || rsa == null)
            {
                error = "no usable update public key: " + keyError;
                return false;
            }
            using (rsa)
            {
                if (!UpdateSignature.VerifyManifest(manifest, rsa, out error)) return false;
            }
        }

        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var candidate) || candidate.Segments.Length < 3 ||
            !Guid.TryParse(candidate.Segments[^2].TrimEnd('/'), out var applicationId) ||
            !BrokerInstallerDownloadPolicy.TryValidate(brokerUrl, manifest.DownloadUrl, applicationId, out var validated, out error))
        {
            error = "the download URL is not the broker's HTTPS installer endpoint";
            return false;
        }

        download = validated;
        error = null;
        return true;
    }

    private async Task DownloadAndInstallAsync(UpdateManifest manifest, Uri download, CancellationToken ct)
    {
        // Standard users may create folders in ProgramData, so the package is written, verified and
        // handed to msiexec only inside a root that SYSTEM and Administrators own, with links refused.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScreenViewer-Updates");
        var storage = new WindowsUpdateScheduleStorage(directory);
        var version = VersionComparison.NormalizeForDisplay(manifest.Version);
        var packagePath = Path.Combine(directory, $"ScreenViewerAgent-{version}.msi");
        if (storage.OpenRead(packagePath) is { } stale)
        {
            stale.Dispose();
            File.Delete(packagePath);
        }

        _logger.LogInformation("Downloading agent update {Version}", version);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, download);
            await AuthorizeForBrokerAsync(request, _configService.GetConfiguration().ServerUrl, ct);
            using var response = await _httpClientFactory.CreateClient("AutoUpdate").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized) _tokenProvider.Invalidate();
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = storage.OpenWrite(packagePath, FileMode.CreateNew);
            await source.CopyToAsync(target, ct);
        }
        catch
        {
            // A partial download is never left where a later run could mistake it for a package.
            TryDelete(packagePath);
            throw;
        }

        // The verified handle stays open (no writers share it) until msiexec has been started.
        using var package = storage.OpenRead(packagePath) ?? throw new FileNotFoundException("The downloaded update is gone.", packagePath);
        if (!VerifyPackage(package, manifest, out var error))
        {
            package.Dispose();
            TryDelete(packagePath);
            _logger.LogWarning("Agent update {Version} refused after download: {Error}", version, error);
            return;
        }

        // msiexec outlives this process: the package stops the service, replaces the agent and
        // starts it again.
        var logPath = Path.Combine(directory, $"ScreenViewerAgent-{version}-install.log");
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "/i", packagePath, "/qn", "/norestart", "/l*v", logPath })
            start.ArgumentList.Add(argument);
        using var installer = Process.Start(start) ?? throw new InvalidOperationException("msiexec did not start.");
        _logger.LogInformation("Agent update {Version} verified and handed to msiexec (pid {Pid})", version, installer.Id);
    }

    /// <summary>
    /// The downloaded package must match the signed size and SHA-256 hash.
    /// </summary>
    internal static bool VerifyPackage(Stream stream, UpdateManifest manifest, out string? error)
    {
        if (manifest.SizeBytes > 0 && stream.Length != manifest.SizeBytes)
        {
            error = $"size {stream.Length} differs from the manifest's {manifest.SizeBytes}";
            return false;
        }

        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(actual, manifest.Sha256Hash?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            error = "SHA-256 hash mismatch";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>The agent token goes only to the broker's own origin.</summary>
    private async Task AuthorizeForBrokerAsync(HttpRequestMessage request, string? brokerUrl, CancellationToken ct)
    {
        if (!Uri.TryCreate(brokerUrl, UriKind.Absolute, out var broker) || request.RequestUri == null ||
            Uri.Compare(broker, request.RequestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            return;
        var token = await _tokenProvider.GetAccessTokenAsync(ct);
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

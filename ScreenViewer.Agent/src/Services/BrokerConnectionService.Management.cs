using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Core.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Management commands from the broker: hub wiring, software deploy and package install helpers,
/// third-party patching dispatch, system info and AI-shell uploads.
/// </summary>
public partial class BrokerConnectionService
{
    private const long MaxAiShellUploadBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Every management command is acknowledged, filtered by command id and run in its lane; its
    /// result goes back to the broker under the matching result name.
    /// </summary>
    private void RegisterManagementHandlers(HubConnection connection)
    {
        connection.On<StartApplicationDeployRequest>("StartApplicationDeploy", request =>
            AcceptManagementCommandAsync(request, "StartApplicationDeploy", ManagementExecutionLane.Installer,
                () => HandleStartApplicationDeployAsync(request)));
        connection.On<ThirdPartyPatchRequest>("ThirdPartyPatchRequest", request =>
            AcceptManagementCommandAsync(request, "ThirdPartyPatchRequest",
                string.Equals(request?.Action?.Trim(), "install", StringComparison.OrdinalIgnoreCase)
                    ? ManagementExecutionLane.Installer
                    : ManagementExecutionLane.ReadOnly,
                () => HandleThirdPartyPatchRequestAsync(request!)));
        connection.On<PrinterJobRequest>("PrinterJobRequest", request =>
            AcceptManagementCommandAsync(request, "PrinterJobRequest", ManagementExecutionLane.Mutating,
                () => HandlePrinterJobRequestAsync(request)));
        connection.On<PrinterDiscoveryRequest>("PrinterDiscoveryRequest", request =>
            AcceptManagementCommandAsync(request, "PrinterDiscoveryRequest", ManagementExecutionLane.ReadOnly,
                () => HandlePrinterDiscoveryRequestAsync(request)));
        connection.On<SystemInfoRequest>("SystemInfoRequest", request =>
            AcceptManagementCommandAsync(request, "SystemInfoRequest", ManagementExecutionLane.ReadOnly,
                () => HandleSystemInfoRequestAsync(request)));
        connection.On<AiShellUploadStartRequest>("AiShellUploadStartRequest", request =>
            AcceptManagementCommandAsync(request, "AiShellUploadStartRequest", null,
                () => HandleAiShellUploadStartRequestAsync(request)));
        connection.On<AiShellUploadChunkRequest>("AiShellUploadChunkRequest", request =>
            AcceptManagementCommandAsync(request, "AiShellUploadChunkRequest", null,
                () => HandleAiShellUploadChunkRequestAsync(request)));
        connection.On<AiShellUploadFinishRequest>("AiShellUploadFinishRequest", request =>
            AcceptManagementCommandAsync(request, "AiShellUploadFinishRequest", null,
                () => HandleAiShellUploadFinishRequestAsync(request)));
        connection.On<WindowsUpdateListRequest>("GetWindowsUpdates", request =>
            AcceptManagementCommandAsync(request, "GetWindowsUpdates",
                request?.SearchOnline == true ? ManagementExecutionLane.Mutating : ManagementExecutionLane.ReadOnly,
                () => SendManagementResultAsync("WindowsUpdateListResult", request.ClientId,
                    () => GetWindowsUpdates(request),
                    ex => new WindowsUpdateListResponse { Success = false, ErrorMessage = ex.Message })));
        connection.On<WindowsUpdateInstallRequest>("InstallWindowsUpdates", request =>
            AcceptManagementCommandAsync(request, "InstallWindowsUpdates", ManagementExecutionLane.Installer,
                () => SendManagementResultAsync("WindowsUpdateInstallResult", request.ClientId,
                    () => InstallWindowsUpdates(request),
                    ex => new WindowsUpdateInstallResponse { Success = false, ResultCode = "Failed", ErrorMessage = ex.Message })));
        connection.On<WindowsUpdateScheduleRequest>("ScheduleWindowsUpdates", request =>
            AcceptManagementCommandAsync(request, "ScheduleWindowsUpdates", ManagementExecutionLane.Mutating,
                () => SendManagementResultAsync("WindowsUpdateScheduleResult", request.ClientId,
                    () => ScheduleWindowsUpdates(request),
                    ex => new WindowsUpdateScheduleResponse { Success = false, ErrorMessage = ex.Message })));
    }

    /// <summary>
    /// The receipt goes out before the duplicate check, so a broker that resends a command whose
    /// receipt was lost still gets one; the work itself runs only once per command id. Without a
    /// lane the work runs inline: the hub runs a connection's handlers one at a time, so upload
    /// steps keep the order the broker sent them in.
    /// </summary>
    private async Task AcceptManagementCommandAsync(ManagementRequest? request, string commandName,
        ManagementExecutionLane? lane, Func<Task> work)
    {
        if (request is null)
        {
            _logger.LogWarning("[Agent] Management command {CommandName} arrived without a payload", commandName);
            return;
        }

        await SendManagementCommandReceiptAsync(request.ClientId, commandName, request.CommandId);
        if (!TryBeginManagementCommand(request.CommandId, commandName))
            return;

        if (lane is { } queued)
            QueueManagementWork(queued, commandName, request.CommandId, work);
        else
            await work();
    }

    private async Task SendManagementResultAsync<T>(string resultName, string clientId, Func<T> run, Func<Exception, T> failed)
    {
        T result;
        try
        {
            result = run();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling {ResultName}", resultName);
            result = failed(ex);
        }

        await _connection!.InvokeAsync(resultName, clientId, result);
    }

    #region Software deploy

    private sealed record PackageDownloadResult(bool Success, string? FilePath, string? ErrorMessage);

    /// <summary>
    /// An inventory action (update or uninstall of an inventoried program) runs through the
    /// software inventory service; everything else installs from winget, Chocolatey or a package
    /// URL and, when detection rules are sent, is confirmed by waiting for detection.
    /// </summary>
    private async Task<ApplicationDeployResponse> HandleApplicationDeployAsync(StartApplicationDeployRequest request)
    {
        if (request.InventoryAction is not null)
            return await SoftwareInventoryActionService.ExecuteAsync(request.InventoryAction);

        var config = request.Config ?? new ApplicationInstallConfig();
        var detectionContext = config.ExecutionContext == "user" ? "user" : "system";
        if (!ApplicationExecutionContext.CanExecute(detectionContext))
            return SoftwareInventoryActionService.Failed(detectionContext == "user"
                ? "This deployment must run in the signed-in user's session."
                : "This deployment requires the elevated agent service.");

        var intent = string.IsNullOrWhiteSpace(request.Intent) ? "install" : request.Intent.Trim().ToLowerInvariant();
        if (intent is not ("install" or "uninstall" or "repair"))
            return SoftwareInventoryActionService.Failed($"Unsupported intent: {request.Intent}");

        var rules = request.Detection is { HasClauses: true } ? request.Detection : null;
        var wantInstalled = intent != "uninstall";
        bool detected;
        try
        {
            detected = rules is not null && await DetectionEvaluator.EvaluateAsync(rules, CancellationToken.None, detectionContext);
        }
        catch (NotSupportedException ex)
        {
            return SoftwareInventoryActionService.Failed(ex.Message);
        }
        if (rules is not null && intent != "repair" && detected == wantInstalled)
        {
            return new ApplicationDeployResponse
            {
                Success = true,
                AlreadyInstalled = wantInstalled,
                DetectionMatched = true,
                ResultState = wantInstalled ? "installed" : "not-installed"
            };
        }

        var timeoutSeconds = Math.Clamp(config.TimeoutSeconds ?? request.TimeoutSeconds, 60, 7200);
        CommandResult run;
        if (!string.IsNullOrWhiteSpace(config.WingetId) ||
            string.Equals(request.SourceType, "wingetId", StringComparison.OrdinalIgnoreCase))
        {
            var id = config.WingetId?.Trim() ?? string.Empty;
            if (id.Length == 0 || !IsSafePackageId(id)) return SoftwareInventoryActionService.Failed("Invalid winget package id");
            var verb = intent == "uninstall" ? "uninstall" : "install";
            var force = intent == "repair" ? " --force" : string.Empty;
            run = await RunCommandAsync(WingetPath,
                $"{verb} --id \"{id}\" --exact --silent --accept-source-agreements --accept-package-agreements --disable-interactivity{force}",
                timeoutSeconds);
        }
        else if (!string.IsNullOrWhiteSpace(config.ChocoId) ||
                 string.Equals(request.SourceType, "chocoId", StringComparison.OrdinalIgnoreCase))
        {
            var id = config.ChocoId?.Trim() ?? string.Empty;
            if (id.Length == 0 || !IsSafePackageId(id)) return SoftwareInventoryActionService.Failed("Invalid Chocolatey package id");
            var verb = intent == "uninstall" ? "uninstall" : "install";
            var force = intent == "repair" ? " --force" : string.Empty;
            run = await RunCommandAsync("choco", $"{verb} {id} -y --no-progress{force}", timeoutSeconds);
        }
        else
        {
            var packageUrl = string.IsNullOrWhiteSpace(request.PackageUrl) ? config.PackageUrl : request.PackageUrl;
            if (string.IsNullOrWhiteSpace(packageUrl))
                return SoftwareInventoryActionService.Failed("The deployment has no package URL, winget id or Chocolatey id.");
            if (intent == "uninstall")
                return SoftwareInventoryActionService.Failed("Uninstalling from a package URL is not supported; use a winget or Chocolatey id or an inventory action.");

            var package = await HandlePackageInstallAsync(new PackageInstallRequest
            {
                ClientId = request.ClientId,
                CommandId = request.CommandId,
                PackageUrl = packageUrl,
                Sha256 = request.Sha256,
                FileName = request.FileName,
                Arguments = config.Arguments,
                InstallerType = config.InstallerType,
                TimeoutSeconds = timeoutSeconds
            });
            if (!package.Success && package.ExitCode is null)
            {
                return new ApplicationDeployResponse
                {
                    Success = false,
                    ErrorMessage = package.ErrorMessage,
                    ResultState = package.ErrorMessage == "SHA256 mismatch" ? "checksumMismatch" : "failed"
                };
            }
            run = new CommandResult(package.Success, package.ExitCode ?? -1, package.Output ?? string.Empty, package.ErrorMessage ?? string.Empty);
        }

        var rebootPending = run.ExitCode == 3010;
        if (!run.Success && !rebootPending)
            return SoftwareInventoryActionService.Failed(string.IsNullOrWhiteSpace(run.Error) ? $"Installer exited with code {run.ExitCode}" : run.Error,
                run.ExitCode, run.Output);

        var response = new ApplicationDeployResponse
        {
            Success = true,
            ExitCode = run.ExitCode,
            Output = run.Output,
            ResultState = rebootPending ? "restarted-required" : "success"
        };
        if (rules is null)
            return response;

        // Installers may register the application a little after their process exits.
        var detectTimeout = TimeSpan.FromSeconds(Math.Clamp(config.DetectionTimeoutSeconds, 0, 600));
        var matched = await ApplicationDetectionVerifier.WaitAsync(
            ct => DetectionEvaluator.EvaluateAsync(rules, ct, detectionContext),
            wantInstalled, detectTimeout, TimeSpan.FromSeconds(2));
        response.DetectionMatched = matched;
        if (!matched && !rebootPending)
        {
            response.Success = false;
            response.ResultState = "failed";
            response.ErrorMessage = wantInstalled
                ? "The installer finished, but detection did not find the application."
                : "The uninstaller finished, but detection still finds the application.";
        }
        return response;
    }

    /// <summary>
    /// Downloads into the agent's package cache under the temp folder. With AllowCache and a cache
    /// key (CacheKey, else the expected SHA-256) a cached file younger than CacheTtlHours is reused.
    /// The bearer token is sent only to the configured broker's own origin.
    /// </summary>
    private async Task<PackageDownloadResult> DownloadPackageAsync(PackageInstallRequest request, int timeoutSeconds)
    {
        if (!Uri.TryCreate(request.PackageUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return new PackageDownloadResult(false, null, "PackageUrl must be an absolute http or https URL");

        var fileName = SafePackageFileName(request.FileName) ?? SafePackageFileName(Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? string.Empty)) ?? "package.exe";
        var cacheRoot = Path.Combine(Path.GetTempPath(), "ScreenViewer", "Packages");
        var cacheKey = string.IsNullOrWhiteSpace(request.CacheKey)
            ? (string.IsNullOrWhiteSpace(request.Sha256) ? null : NormalizeSha256(request.Sha256))
            : request.CacheKey.Trim();
        var useCache = request.AllowCache && cacheKey is not null;
        var folder = useCache
            ? Path.Combine(cacheRoot, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(cacheKey!))).ToLowerInvariant()[..32])
            : Path.Combine(cacheRoot, Guid.NewGuid().ToString("N"));
        var target = Path.Combine(folder, fileName);

        // HttpClient.Timeout ends once the headers are read; this bounds the body download as well.
        using var timeout = new CancellationTokenSource();
        try
        {
            if (useCache && File.Exists(target))
            {
                var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(target);
                var fresh = request.CacheTtlHours is not { } ttl || age < TimeSpan.FromHours(Math.Max(0, ttl));
                var intact = string.IsNullOrWhiteSpace(request.Sha256) ||
                             string.Equals(ComputeSha256(target), NormalizeSha256(request.Sha256), StringComparison.OrdinalIgnoreCase);
                if (fresh && intact)
                {
                    _logger.LogInformation("[Agent] Using cached package {Path}", target);
                    return new PackageDownloadResult(true, target, null);
                }
            }

            Directory.CreateDirectory(folder);
            // Only the broker's own origin goes through the broker's certificate validation (and gets
            // the token); any other host is fetched with a plain client.
            var fromBroker = IsBrokerOrigin(uri);
            var limit = TimeSpan.FromSeconds(Math.Max(30, timeoutSeconds));
            using var http = fromBroker
                ? AgentTlsValidation.CreateBrokerClient(_configService, _logger, limit)
                : new HttpClient { Timeout = limit };
            using var message = new HttpRequestMessage(HttpMethod.Get, uri);
            if (fromBroker)
            {
                var token = await _tokenProvider.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(token))
                    message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            timeout.CancelAfter(limit);
            using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode)
                return new PackageDownloadResult(false, null, $"Download failed with status {(int)response.StatusCode} {response.StatusCode}");

            var partial = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(file, timeout.Token);
                }
                File.Move(partial, target, overwrite: true);
            }
            finally
            {
                TryDeleteFile(partial);
            }

            return new PackageDownloadResult(true, target, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            _logger.LogWarning(ex, "Package download failed from {Url}", uri.GetLeftPart(UriPartial.Path));
            return new PackageDownloadResult(false, null, timeout.IsCancellationRequested ? "Download timed out" : ex.Message);
        }
    }

    /// <summary>
    /// winget is not on the service account's PATH; the bare name is the fallback when no App
    /// Installer package is found.
    /// </summary>
    private static string WingetPath => SoftwareInventoryActionService.ResolveWinget() ?? "winget";

    private bool IsBrokerOrigin(Uri uri)
    {
        var serverUrl = _configService.GetConfiguration().ServerUrl;
        return Uri.TryCreate(serverUrl, UriKind.Absolute, out var broker) &&
               string.Equals(broker.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(broker.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
               broker.Port == uri.Port;
    }

    /// <summary>
    /// Null when nothing usable is left after dropping any directory part and invalid characters.
    /// </summary>
    private static string? SafePackageFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var file = Path.GetFileName(name.Replace('\\', '/').Split('/').Last()).Trim().Trim('.');
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '"', '\\', '/', ':', '*', '?', '<', '>', '|' }).ToHashSet();
        file = new string(file.Where(ch => !invalid.Contains(ch) && !char.IsControl(ch)).ToArray());
        return file.Length == 0 ? null : file.Length > 128 ? file[^128..] : file;
    }

    private static string ComputeSha256(string filePath) => ComputeSha256FileAsync(filePath).GetAwaiter().GetResult();

    /// <summary>
    /// Accepts the forms operators paste: surrounding or inner whitespace, a "sha256:" prefix and
    /// upper-case hex all give the same lower-case digest.
    /// </summary>
    internal static string NormalizeSha256(string value)
    {
        var text = value.Trim();
        if (text.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
            text = text["sha256:".Length..];
        return new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// An explicit type wins; otherwise the installer's extension decides, and anything unknown is
    /// run as an executable.
    /// </summary>
    internal static string NormalizeInstallerType(string? type, string installerPath)
    {
        var value = type?.Trim().TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(value))
            value = Path.GetExtension(installerPath).TrimStart('.').ToLowerInvariant();
        return value switch
        {
            "msi" => "msi",
            "msix" or "appx" or "msixbundle" or "appxbundle" => "msix",
            "ps1" or "powershell" => "ps1",
            "cmd" or "bat" => "cmd",
            _ => "exe"
        };
    }

    private static Task<CommandResult> RunInstallerAsync(string installerPath, string installerType, string? arguments, int timeoutSeconds)
    {
        var extra = string.IsNullOrWhiteSpace(arguments) ? string.Empty : " " + arguments.Trim();
        var system = Environment.SystemDirectory;
        return installerType switch
        {
            "msi" => RunCommandAsync(Path.Combine(system, "msiexec.exe"), $"/i \"{installerPath}\" /qn /norestart{extra}", timeoutSeconds),
            "msix" => RunCommandAsync(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"),
                $"-NoProfile -NonInteractive -Command \"Add-AppxPackage -Path '{installerPath.Replace("'", "''")}'\"", timeoutSeconds),
            "ps1" => RunCommandAsync(Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe"),
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{installerPath}\"{extra}", timeoutSeconds),
            "cmd" => RunCommandAsync(Path.Combine(system, "cmd.exe"), $"/d /c \"\"{installerPath}\"{extra}\"", timeoutSeconds),
            _ => RunCommandAsync(installerPath, arguments?.Trim() ?? string.Empty, timeoutSeconds)
        };
    }

    /// <summary>
    /// No rule means nothing to detect, so the package is not treated as present.
    /// </summary>
    private static bool IsPackageDetected(PackageDetectionRule? rule)
    {
        var rules = DetectionRuleSet.FromLegacy(rule);
        if (rules is null) return false;
        var context = ApplicationExecutionContext.CanExecute("user") ? "user" : "system";
        return DetectionEvaluator.EvaluateAsync(rules, CancellationToken.None, context).GetAwaiter().GetResult();
    }

    #endregion

    #region Third-party patching

    /// <summary>
    /// Routes scan/install to winget or Chocolatey. Without a provider (or "auto") winget is used
    /// when present, else Chocolatey. Both availability flags are always reported.
    /// </summary>
    private async Task<ThirdPartyPatchResponse> HandleThirdPartyPatchAsync(ThirdPartyPatchRequest request)
    {
        var timeoutSeconds = Math.Clamp(request.TimeoutSeconds, 60, 7200);
        var action = string.IsNullOrWhiteSpace(request.Action) ? "scan" : request.Action.Trim().ToLowerInvariant();
        var requested = string.IsNullOrWhiteSpace(request.Provider) ? "auto" : request.Provider.Trim().ToLowerInvariant();
        if (requested is "chocolatey") requested = "choco";

        var wingetAvailable = (await RunCommandAsync(WingetPath, "--version", 30)).Success;
        var chocoAvailable = (await RunCommandAsync("choco", "--version", 30)).Success;

        var provider = requested switch
        {
            "winget" => wingetAvailable ? "winget" : null,
            "choco" => chocoAvailable ? "choco" : null,
            "auto" => wingetAvailable ? "winget" : chocoAvailable ? "choco" : null,
            _ => null
        };

        ThirdPartyPatchResponse response;
        if (requested is not ("winget" or "choco" or "auto"))
            response = new ThirdPartyPatchResponse { Success = false, ErrorMessage = $"Unsupported provider: {request.Provider}" };
        else if (action is not ("scan" or "install"))
            response = new ThirdPartyPatchResponse { Success = false, ErrorMessage = $"Unsupported action: {request.Action}" };
        else if (provider is null)
            response = new ThirdPartyPatchResponse
            {
                Success = false,
                ErrorMessage = requested == "auto" ? "Neither winget nor Chocolatey is available" : $"{requested} is not available"
            };
        else if (provider == "winget")
            response = action == "scan" ? await RunWingetScanAsync(timeoutSeconds) : await RunWingetInstallAsync(request, timeoutSeconds);
        else
            response = action == "scan" ? await RunChocoScanAsync(timeoutSeconds) : await RunChocoInstallAsync(request, timeoutSeconds);

        response.WingetAvailable = wingetAvailable;
        response.ChocoAvailable = chocoAvailable;
        return response;
    }

    /// <summary>
    /// Asks for JSON output and repeats the listing as a plain table on winget builds that do not
    /// know the --output flag.
    /// </summary>
    private async Task<ThirdPartyPatchResponse> RunWingetScanAsync(int timeoutSeconds)
    {
        const string list = "upgrade --include-unknown --accept-source-agreements --disable-interactivity";
        var result = await RunCommandAsync(WingetPath, list + " --output json", timeoutSeconds);
        if (!result.Success && IsWingetOutputFlagUnsupported(result))
            result = await RunCommandAsync(WingetPath, list, timeoutSeconds);

        if (!result.Success)
        {
            return new ThirdPartyPatchResponse
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(result.Error) ? "winget scan failed" : result.Error,
                ProviderUsed = "winget",
                Output = result.Output,
                ExitCode = result.ExitCode
            };
        }

        return new ThirdPartyPatchResponse
        {
            Success = true,
            ProviderUsed = "winget",
            Updates = ParseWingetUpdates(result.Output),
            Output = result.Output,
            ExitCode = result.ExitCode
        };
    }

    #endregion

    #region System info and inventory

    private Task SendSystemInfoResultAsync(string clientId) =>
        SendManagementResultAsync("SystemInfoResult", clientId, GatherSystemInfo,
            ex => new SystemInfoResponse { Success = false, ErrorMessage = ex.Message });

    /// <summary>
    /// Each WMI section is read on its own; a section that fails leaves its fields unset and is
    /// named in ErrorMessage, while the rest of the snapshot still goes out.
    /// </summary>
    private SystemInfoResponse GatherSystemInfo()
    {
        var info = new SystemInfoResponse
        {
            ComputerName = Environment.MachineName,
            CpuLogicalProcessors = Environment.ProcessorCount,
            DotNetVersion = RuntimeInformation.FrameworkDescription,
            AgentVersion = typeof(BrokerConnectionService).Assembly.GetName().Version?.ToString(),
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString()
        };
        var failures = new List<string>();

        void Section(string name, string query, Action<ManagementObject> read)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject item in searcher.Get())
                {
                    using (item) read(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "System info section {Section} failed", name);
                failures.Add(name);
            }
        }

        Section("os", "SELECT Caption, Version, OSArchitecture, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem", os =>
        {
            info.OsName = os["Caption"]?.ToString()?.Trim();
            info.OsVersion = os["Version"]?.ToString();
            info.OsArchitecture = os["OSArchitecture"]?.ToString() ?? info.OsArchitecture;
            if (os["LastBootUpTime"] is string boot)
            {
                info.LastBootTime = ManagementDateTimeConverter.ToDateTime(boot).ToUniversalTime();
                info.SystemUptime = DateTime.UtcNow - info.LastBootTime.Value;
            }
            var totalKb = Convert.ToUInt64(os["TotalVisibleMemorySize"] ?? 0UL);
            var freeKb = Convert.ToUInt64(os["FreePhysicalMemory"] ?? 0UL);
            info.AvailableMemoryBytes = freeKb * 1024UL;
            if (totalKb > 0) info.MemoryUsagePercent = Math.Round((totalKb - freeKb) * 100.0 / totalKb, 1);
        });
        Section("cpu", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, LoadPercentage FROM Win32_Processor", cpu =>
        {
            info.CpuName ??= cpu["Name"]?.ToString()?.Trim();
            info.CpuCores += Convert.ToInt32(cpu["NumberOfCores"] ?? 0);
            info.CpuUsagePercent = Convert.ToDouble(cpu["LoadPercentage"] ?? 0);
        });
        Section("computer", "SELECT TotalPhysicalMemory, Domain, UserName FROM Win32_ComputerSystem", cs =>
        {
            info.TotalMemoryBytes = Convert.ToUInt64(cs["TotalPhysicalMemory"] ?? 0UL);
            info.Domain = cs["Domain"]?.ToString();
            info.CurrentUser = cs["UserName"]?.ToString();
        });
        Section("gpu", "SELECT Name FROM Win32_VideoController", gpu => info.GpuName ??= gpu["Name"]?.ToString());
        Section("bios", "SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS", bios =>
        {
            info.BiosManufacturer = bios["Manufacturer"]?.ToString();
            info.BiosVersion = bios["SMBIOSBIOSVersion"]?.ToString();
        });
        Section("board", "SELECT Manufacturer, Product FROM Win32_BaseBoard", board =>
        {
            info.MotherboardManufacturer = board["Manufacturer"]?.ToString();
            info.MotherboardModel = board["Product"]?.ToString();
        });

        try
        {
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                var total = (ulong)Math.Max(0, drive.TotalSize);
                var free = (ulong)Math.Max(0, drive.TotalFreeSpace);
                info.Disks.Add(new DiskInfoItem
                {
                    DriveLetter = drive.Name,
                    Label = drive.VolumeLabel,
                    DriveType = drive.DriveType.ToString(),
                    FileSystem = drive.DriveFormat,
                    TotalBytes = total,
                    FreeBytes = free,
                    UsagePercent = total == 0 ? 0 : Math.Round((total - free) * 100.0 / total, 1)
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add("disks");
        }

        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                info.NetworkAdapters.Add(new NetworkAdapterItem
                {
                    Name = adapter.Name,
                    MacAddress = adapter.GetPhysicalAddress().ToString(),
                    IpAddresses = adapter.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToList()
                });
            }
        }
        catch (NetworkInformationException)
        {
            failures.Add("network");
        }

        info.Success = failures.Count == 0;
        info.ErrorMessage = failures.Count == 0 ? null : "Could not read: " + string.Join(", ", failures);
        return info;
    }

    /// <summary>
    /// Machine entries plus those of every loaded interactive user hive.
    /// </summary>
    private static List<InstalledProgram> GetInstalledPrograms() =>
        InstalledSoftwareReader.Read(InstalledSoftwareScope.LoadedUsers);

    #endregion

    #region AI-shell upload

    private async Task HandleAiShellUploadStartRequestAsync(AiShellUploadStartRequest? request)
    {
        var result = await BeginAiShellUploadAsync(request ?? new AiShellUploadStartRequest());
        result.DispatchId = request?.DispatchId;
        await SendAiShellUploadResultAsync(result.ClientId, result);
    }

    private async Task SendAiShellUploadResultAsync(string clientId, AiShellUploadResponse result)
    {
        await _connection!.InvokeAsync("AiShellUploadResult", clientId, result);
    }

    /// <summary>
    /// Opens an upload for a shell: the target path is checked now, the bytes are staged in a temp
    /// file until the finish request. A new start for the same shell drops the previous upload.
    /// </summary>
    internal Task<AiShellUploadResponse> BeginAiShellUploadAsync(AiShellUploadStartRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.ShellId))
                return Task.FromResult(AiShellUploadFailed(request, "ShellId is required."));
            var path = ResolveWindowsPath(request.Path, requireDirectory: false, allowMissingLeaf: true);
            if (request.TotalBytes < 0 || request.TotalBytes > MaxAiShellUploadBytes)
                return Task.FromResult(AiShellUploadFailed(request, $"TotalBytes must be between 0 and {MaxAiShellUploadBytes}."));
            if (!string.IsNullOrWhiteSpace(request.Sha256) && !IsValidSha256Hex(request.Sha256))
                return Task.FromResult(AiShellUploadFailed(request, "Sha256 must be 64 hexadecimal characters."));
            if (request.CleanDestination)
            {
                if (!request.ExtractZip)
                    return Task.FromResult(AiShellUploadFailed(request, "CleanDestination requires ExtractZip."));
                ValidateCleanDestination(path);
            }

            var stagingRoot = Path.Combine(Path.GetTempPath(), "ScreenViewer", "AiShellUploads");
            Directory.CreateDirectory(stagingRoot);
            var staging = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N") + ".part");
            using (new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }

            var state = new AiShellUploadState(request.ShellId, path, staging, request.TotalBytes,
                string.IsNullOrWhiteSpace(request.Sha256) ? null : request.Sha256.Trim().ToLowerInvariant(),
                request.ExtractZip, request.CleanDestination);
            _aiShellUploads.AddOrUpdate(request.ShellId, state, (_, previous) =>
            {
                TryDeleteFile(previous.StagingPath);
                return state;
            });

            return Task.FromResult(new AiShellUploadResponse
            {
                ClientId = request.ClientId,
                CommandId = request.CommandId,
                ShellId = request.ShellId,
                Path = path,
                ManifestDeploymentSupported = true,
                CleanDestination = request.CleanDestination,
                Success = true
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(AiShellUploadFailed(request, ex.Message));
        }
    }

    /// <summary>
    /// Chunks must arrive in order, starting at sequence 0; a chunk out of order or past the
    /// declared size is refused without writing and the upload stays open for the right chunk.
    /// </summary>
    internal async Task<AiShellUploadResponse> WriteAiShellUploadChunkAsync(AiShellUploadChunkRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ShellId) || !_aiShellUploads.TryGetValue(request.ShellId, out var state))
            return AiShellUploadFailed(request, "No upload is in progress for this shell.");

        await state.Gate.WaitAsync();
        try
        {
            if (request.Sequence != state.NextSequence)
                return AiShellUploadFailed(request, $"Unexpected chunk sequence {request.Sequence}; expected {state.NextSequence}.");
            var data = request.Data ?? Array.Empty<byte>();
            if (state.BytesWritten + data.Length > state.TotalBytes)
                return AiShellUploadFailed(request, "The chunk exceeds the declared upload size.");

            await using (var stream = new FileStream(state.StagingPath, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(data);
            }
            state.BytesWritten += data.Length;
            state.NextSequence++;

            return new AiShellUploadResponse
            {
                ClientId = request.ClientId,
                CommandId = request.CommandId,
                ShellId = request.ShellId,
                Path = state.Path,
                Sequence = request.Sequence,
                BytesWritten = state.BytesWritten,
                ManifestDeploymentSupported = true,
                Success = true
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AiShellUploadFailed(request, ex.Message);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Ends the upload whatever the outcome. The staged file must have the declared size and hash;
    /// then a deployment manifest applies it as an archive to the target directory, ExtractZip
    /// unpacks it there (after clearing the directory when asked), or it is moved to the path.
    /// </summary>
    internal async Task<AiShellUploadResponse> FinishAiShellUploadAsync(AiShellUploadFinishRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ShellId) || !_aiShellUploads.TryRemove(request.ShellId, out var state))
            return AiShellUploadFailed(request, "No upload is in progress for this shell.");

        await state.Gate.WaitAsync();
        try
        {
            var response = new AiShellUploadResponse
            {
                ClientId = request.ClientId,
                CommandId = request.CommandId,
                ShellId = request.ShellId,
                Path = state.Path,
                Sequence = state.NextSequence,
                BytesWritten = state.BytesWritten,
                ManifestDeploymentSupported = true,
                CleanDestination = state.CleanDestination
            };
            if (state.BytesWritten != state.TotalBytes)
                return Fail($"Upload incomplete: {state.BytesWritten} of {state.TotalBytes} bytes received.");

            response.Sha256 = await ComputeSha256FileAsync(state.StagingPath);
            if (state.ExpectedSha256 is not null && !string.Equals(response.Sha256, state.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                return Fail("SHA-256 mismatch: the uploaded file does not match the expected hash.");

            if (request.Deployment is not null)
            {
                response.Deployment = await AiShellManifestDeployment.ApplyAsync(state.StagingPath, state.Path, request.Deployment);
                response.Success = response.Deployment.Success;
                response.ErrorMessage = response.Deployment.Error;
                return response;
            }

            if (state.ExtractZip)
            {
                if (state.CleanDestination && Directory.Exists(state.Path))
                {
                    ValidateCleanDestination(state.Path);
                    foreach (var entry in new DirectoryInfo(state.Path).EnumerateFileSystemInfos())
                    {
                        if (entry is DirectoryInfo directory) directory.Delete(recursive: true);
                        else entry.Delete();
                    }
                }
                Directory.CreateDirectory(state.Path);
                ExtractZipSafely(state.StagingPath, state.Path);
                response.Extracted = true;
            }
            else
            {
                var parent = Path.GetDirectoryName(state.Path);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                File.Move(state.StagingPath, state.Path, overwrite: true);
            }

            response.Success = true;
            return response;

            AiShellUploadResponse Fail(string error)
            {
                response.Success = false;
                response.ErrorMessage = error;
                return response;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            var failed = AiShellUploadFailed(request, ex.Message);
            failed.Path = state.Path;
            return failed;
        }
        finally
        {
            TryDeleteFile(state.StagingPath);
            state.Gate.Release();
        }
    }

    #endregion
}

/// <summary>
/// One shell's upload in progress: where it goes, the temp file holding the bytes so far and the
/// next chunk expected.
/// </summary>
internal sealed class AiShellUploadState
{
    public AiShellUploadState(string shellId, string path, string stagingPath, long totalBytes,
        string? expectedSha256, bool extractZip, bool cleanDestination)
    {
        ShellId = shellId;
        Path = path;
        StagingPath = stagingPath;
        TotalBytes = totalBytes;
        ExpectedSha256 = expectedSha256;
        ExtractZip = extractZip;
        CleanDestination = cleanDestination;
    }

    public string ShellId { get; }
    public string Path { get; }
    public string StagingPath { get; }
    public long TotalBytes { get; }
    public string? ExpectedSha256 { get; }
    public bool ExtractZip { get; }
    public bool CleanDestination { get; }
    public long BytesWritten { get; set; }
    public int NextSequence { get; set; }
    public SemaphoreSlim Gate { get; } = new(1, 1);
}

/// <summary>
/// An AI-shell command that is running, so a cancel request for its command id can stop it.
/// </summary>
internal sealed class AiShellExecutionState
{
    public AiShellExecutionState(string shellId)
    {
        ShellId = shellId;
    }

    public string ShellId { get; }
    public CancellationTokenSource Cancellation { get; } = new();
}

/// <summary>
/// An interactive shell opened for a viewer: its process and the idle-timeout tracker that
/// GetShellIdleTimeout feeds.
/// </summary>
internal sealed class ShellState
{
    public ShellState(Process process)
    {
        Process = process;
    }

    public Process Process { get; }
    public ShellActivity Activity { get; } = new();
}

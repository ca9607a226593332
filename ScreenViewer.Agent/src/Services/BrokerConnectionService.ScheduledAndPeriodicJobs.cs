/*
 * Runs the persistent Windows Update schedule and the periodic scans and inventories, posts their
 * results to the broker, and reads Windows Update COM values through late-bound helpers that turn
 * failures into defaults. RunWindowsUpdateScheduleAsync takes a monitor lease from the schedule
 * store and hands it to ScheduleLoopAsync. Every 15 seconds that loop asks the install coordinator
 * to run the next due schedule, using RunScheduledInstallAsync as the callback, and then flushes
 * stored results through the status reporter. The periodic scan and inventory methods each log and
 * swallow their own failures, except hardware inventory, which rethrows. ReportStatusAsync is the
 * shared HTTP path, and its boolean says whether the broker accepted the report.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// The Windows Update schedule loop, the periodic scans and inventories with their status reports
/// to the broker, and the helpers that read Windows Update COM values.
/// </summary>
public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    /// <summary>
    /// Reads the update's Categories collection by index and keeps every non-blank name. The catch
    /// sits outside the loop, so a failure on one item ends the walk and returns only the names
    /// gathered before it, or an empty list if Categories or Count itself fails.
    /// </summary>
    private static List<string> GetUpdateCategories(dynamic update)
    {
        var categoriesOut = new List<string>();
        try
        {
            dynamic categories = update.Categories;
            int cCount = Convert.ToInt32(categories.Count);
            for (int k = 0; k < cCount; k++)
            {
                dynamic cat = categories.Item(k);
                // SafeString turns a null or throwing Name into an empty string, which the blank
                // check below then skips.
                string name = SafeString(() => cat.Name);
                if (!string.IsNullOrWhiteSpace(name)) categoriesOut.Add(name);
            }
        }
        catch { }
        return categoriesOut;
    }

    /// <summary>
    /// Creates the Microsoft.Update.SystemInfo COM object from its ProgID and reads RebootRequired.
    /// It returns false when the ProgID is not registered, when creation throws, or when the
    /// property cannot be read or converted. The finally block releases the object on every path,
    /// and ReleaseComObject ignores the null left when creation never happened.
    /// </summary>
    private static bool GetSystemRebootRequired()
    {
        object? sysInfo = null;
        try
        {
            var sysType = Type.GetTypeFromProgID("Microsoft.Update.SystemInfo");
            if (sysType == null) return false;
            sysInfo = Activator.CreateInstance(sysType);
            dynamic dynInfo = sysInfo!;
            return SafeBool(() => dynInfo.RebootRequired);
        }
        catch
        {
            return false;
        }
        finally
        {
            ReleaseComObject(sysInfo);
        }
    }

    /// <summary>
    /// Returns an empty string both for a null value and for a getter that throws, so callers
    /// cannot tell the two apart. SafeNullableString below gives null in both cases instead.
    /// </summary>
    private static string SafeString(Func<object?> getter)
    {
        try { return getter()?.ToString() ?? string.Empty; } catch { return string.Empty; }
    }

    private static string? SafeNullableString(Func<object?> getter)
    {
        try { return getter()?.ToString(); } catch { return null; }
    }

    private static object? SafeObject(Func<object?> getter)
    {
        try { return getter(); } catch { return null; }
    }

    /// <summary>
    /// Convert.ToBoolean(null) yields false, a string such as "True" is parsed, and a value that
    /// cannot be converted throws and is mapped to false.
    /// </summary>
    private static bool SafeBool(Func<object?> getter)
    {
        try { return Convert.ToBoolean(getter()); } catch { return false; }
    }

    /// <summary>
    /// Null, values that cannot be converted and values that overflow all become 0. Convert.ToInt64
    /// rounds fractions, so 3.7 becomes 4 and "42" becomes 42.
    /// </summary>
    private static long ToLong(object? value)
    {
        if (value == null) return 0;
        try { return Convert.ToInt64(value); } catch { return 0; }
    }

    private static List<string> ToStringList(object? value)
    {
        var list = new List<string>();
        if (value == null) return list;
        // The string test has to come before the IEnumerable test, because a string is enumerable.
        // Without it, "abc" would turn into the three entries "a", "b" and "c".
        if (value is string s)
        {
            if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            return list;
        }
        if (value is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                var str = item?.ToString();
                if (!string.IsNullOrWhiteSpace(str)) list.Add(str!);
            }
            return list;
        }
        var single = value.ToString();
        if (!string.IsNullOrWhiteSpace(single)) list.Add(single!);
        return list;
    }

    /// <summary>
    /// Releases only runtime callable wrappers and swallows any error, so finally blocks that call
    /// it never throw.
    /// </summary>
    private static void ReleaseComObject(object? obj)
    {
        try
        {
            if (obj != null && Marshal.IsComObject(obj))
                Marshal.ReleaseComObject(obj);
        }
        catch { }
    }

    public async Task RunWindowsUpdateScheduleAsync(CancellationToken cancellationToken)
    {
        // Returns silently, without starting anything, in a role-aware session helper or in a
        // process without elevation.
        if (_runtimeContext.IsRoleAwareSessionHelper || !IsCurrentProcessElevated())
            return;
        // The interlocked flag makes a second concurrent call throw instead of running two loops.
        // The finally block clears the flag so a later call can start again.
        if (Interlocked.CompareExchange(ref _scheduleMonitorRunning, 1, 0) != 0)
            throw new InvalidOperationException("The Windows Update scheduler is already running.");
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Only the holder of the lease runs schedules. Without it, the loop waits 15
                // seconds and tries again. ScheduleLoopAsync returns only on cancellation, so a
                // lease once taken is held until shutdown and is then disposed.
                using var monitor = _updateScheduleStore.TryAcquireMonitorLease();
                if (monitor == null) { await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken); continue; }
                await ScheduleLoopAsync(monitor, cancellationToken);
            }
        }
        finally { Interlocked.Exchange(ref _scheduleMonitorRunning, 0); }
    }

    /// <summary>
    /// Each pass runs at most one due schedule, stamped with the current UTC time, and then flushes
    /// results. Errors other than cancellation are logged, and the pass is retried after the
    /// 15-second wait.
    /// </summary>
    private async Task ScheduleLoopAsync(WindowsUpdateScheduleStore.MonitorLease monitor, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await _updateInstallCoordinator.RunNextScheduledAsync(DateTime.UtcNow, monitor,
                    (item, ct) => RunScheduledInstallAsync(item, ct), token);
                // The reporter is resolved again on every pass. When none is registered, the flush
                // is skipped for that pass.
                var reporter = _serviceProvider.GetService<IWindowsUpdateStatusReporter>();
                if (reporter is not null) await WindowsUpdateScheduleReporter.FlushAsync(_updateScheduleStore, reporter, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to process persistent Windows Update schedules; retrying on next check");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(15), token); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// InstallWindowsUpdates runs synchronously on this task. Any exception is turned into a
    /// response that carries only the error message, so Complete always receives a result.
    /// </summary>
    private async Task RunScheduledInstallAsync(ScheduledWindowsUpdate item, CancellationToken token)
    {
        WindowsUpdateInstallResponse result;
        try
        {
            _logger.LogInformation("[Agent] Running scheduled Windows updates {ScheduleId}", item.ScheduleId);
            result = InstallWindowsUpdates(new WindowsUpdateInstallRequest
            {
                UpdateIds = item.UpdateIds,
                AllowReboot = item.AllowReboot,
                InstallAll = item.InstallAll,
                SearchOnline = item.SearchOnline,
                ManagementJobRunId = item.ManagementJobRunId,
                ManagementJobRunItemId = item.ManagementJobRunItemId,
                ScheduleId = item.ScheduleId
            });
            if (result.Success)
                _logger.LogInformation("[Agent] Scheduled updates {ScheduleId} finished: result={Result} installed={Installed}/{Attempted} rebootRequired={RebootRequired}",
                    item.ScheduleId, result.ResultCode, result.UpdatesInstalled, result.UpdatesAttempted, result.RebootRequired);
            else
                _logger.LogWarning("[Agent] Scheduled updates {ScheduleId} failed: {Error}", item.ScheduleId, result.ErrorMessage);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Scheduled updates {ScheduleId} threw an error", item.ScheduleId);
            result = new WindowsUpdateInstallResponse { ErrorMessage = exception.Message };
        }
        // The completion time is captured once, before the save loop, so a save that succeeds only
        // after retries still records when the install ended.
        var completedUtc = DateTime.UtcNow;
        // Only I/O and access failures are retried, every 30 seconds, until the result is saved.
        // The install itself is never repeated, and any other exception propagates to the
        // coordinator.
        while (true)
        {
            try
            {
                _updateScheduleStore.Complete(item, result, completedUtc);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(exception, "Cannot persist result of scheduled update {ScheduleId}; retrying result save, not installation", item.ScheduleId);
                await Task.Delay(TimeSpan.FromSeconds(30), token);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget. The method returns before the report is sent. With no reporter registered
    /// the report is dropped, and send failures are logged only at debug level.
    /// </summary>
    private void QueueUpdateStatusReport(WindowsUpdateStatusReport report)
    {
        try
        {
            var reporter = _serviceProvider.GetService<IWindowsUpdateStatusReporter>();
            if (reporter == null)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await reporter.ReportAsync(report);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to report Windows update status");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to queue Windows update status report");
        }
    }

    /// <summary>
    /// Performs a periodic Windows Update scan without installing updates.
    /// </summary>
    public Task PerformPeriodicWindowsUpdateScanAsync(bool searchOnline)
    {
        try
        {
            // SearchOnline is always forced to false, so the scan uses the configured update
            // source. The result is only logged here and is not reported.
            if (searchOnline)
            {
                _logger.LogWarning(
                    "Periodic Windows Update scans ignore SearchOnline and use the configured update source.");
                searchOnline = false;
            }

            var config = _configService.GetConfiguration();
            var listRequest = new WindowsUpdateListRequest
            {
                ClientId = config.ClientId ?? string.Empty,
                SearchOnline = searchOnline
            };

            var result = GetWindowsUpdates(listRequest);
            _logger.LogInformation(
                "Periodic Windows Update scan completed: {Count} updates found",
                result.Updates?.Count ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic Windows Update scan failed");
        }

        return Task.CompletedTask;
    }

    public async Task PerformPeriodicPrinterDiscoveryAsync()
    {
        try
        {
            var result = HandlePrinterDiscovery();
            _logger.LogInformation(
                "Periodic printer discovery completed: {Count} printers found",
                result.Printers?.Count ?? 0);

            // Status is posted only when discovery succeeded. A null printer list is counted as 0.
            if (result.Success)
            {
                await ReportStatusAsync(
                    "printer-discovery-status",
                    new PrinterDiscoveryStatusReport
                    {
                        LastScanAtUtc = DateTime.UtcNow,
                        PrinterCount = result.Printers?.Count ?? 0
                    });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic printer discovery failed");
        }
    }

    public async Task PerformPeriodicThirdPartyPatchScanAsync(string? provider)
    {
        try
        {
            var config = _configService.GetConfiguration();
            // A scan-only request with a 300-second timeout. Provider may be null and is passed
            // through unchanged.
            var request = new ThirdPartyPatchRequest
            {
                ClientId = config.ClientId ?? string.Empty,
                Action = "scan",
                Provider = provider,
                TimeoutSeconds = 300
            };
            var result = await HandleThirdPartyPatchAsync(request);
            _logger.LogInformation(
                "Periodic third-party patch scan completed: {Count} updates found",
                result.Updates?.Count ?? 0);

            if (result.Success)
            {
                await ReportStatusAsync(
                    "third-party-patch-status",
                    new ThirdPartyPatchStatusReport
                    {
                        LastScanAtUtc = DateTime.UtcNow,
                        PendingCount = result.Updates?.Count ?? 0,
                        PendingReboot = result.RebootRequired,
                        Provider = result.ProviderUsed,
                        WingetAvailable = result.WingetAvailable,
                        ChocoAvailable = result.ChocoAvailable
                    });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic third-party patch scan failed");
        }
    }

    /// <summary>
    /// Passing requested false means the periodic path collects only in the LocalService role.
    /// </summary>
    public Task PerformPeriodicHardwareInventoryAsync() =>
        PerformHardwareInventoryAsync(requested: false);

    /// <summary>
    /// LocalService may always collect, and Interactive only when the collection was explicitly
    /// requested. For example, Interactive with requested false gives false, and any other role
    /// gives false.
    /// </summary>
    internal static bool CanCollectHardwareInventory(AgentSessionRole role, bool requested) =>
        role == AgentSessionRole.LocalService || (requested && role == AgentSessionRole.Interactive);

    private async Task PerformHardwareInventoryAsync(bool requested)
    {
        if (!CanCollectHardwareInventory(_runtimeContext.SessionRole, requested))
            return;
        // A zero timeout makes the wait non-blocking. If another inventory holds the gate, this
        // call throws instead of queuing behind it.
        if (!await _assetInventoryGate.WaitAsync(0))
            throw new InvalidOperationException("Hardware inventory is already running; retry after it finishes.");
        try
        {
            // The gate reserves the slot before any WMI work;
            // reserving the start here closes the concurrent overlap window.
            if (DateTime.UtcNow - _lastAssetInventoryStart < TimeSpan.FromMinutes(1))
            {
                // Within the one-minute cooldown, a success stamped at or after the last start
                // means the previous run finished, so this call does nothing. For example, a run
                // that started 20 s ago and succeeded 10 s ago is skipped quietly, while one that
                // started 20 s ago and failed makes this call throw.
                if (_lastAssetInventorySuccess >= _lastAssetInventoryStart) return;
                throw new InvalidOperationException("The last hardware inventory did not finish. Retry after the collection cooldown.");
            }
            // The start time is stored before any collection begins, so a run that later fails
            // still triggers the cooldown.
            _lastAssetInventoryStart = DateTime.UtcNow;
            var sysInfo = GatherSystemInfo();
            _logger.LogInformation("Periodic hardware inventory completed: {Machine}", sysInfo.ComputerName);
            // The result of this summary report is ignored, whereas rejection of the asset
            // inventory below throws, so the success time is not advanced.
            await ReportStatusAsync("hardware-inventory", new HardwareInventoryStatusReport
            {
                LastScanAtUtc = DateTime.UtcNow,
                LastBootAtUtc = sysInfo.LastBootTime,
                CpuName = sysInfo.CpuName,
                TotalMemoryBytes = sysInfo.TotalMemoryBytes,
                OsName = sysInfo.OsName
            });
            // CancellationToken.None means the asset collection cannot be cancelled once it has
            // started.
            var inventory = await new WindowsAssetInventoryCollector().CollectAsync(CancellationToken.None);
            if (!await ReportStatusAsync("asset-inventory", inventory))
                throw new IOException("Asset inventory was not accepted by the Broker.");
            _lastAssetInventorySuccess = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic hardware inventory failed");
            // Unlike the other periodic methods, this one rethrows so callers see the failure. The
            // finally block still releases the gate.
            throw;
        }
        finally
        {
            _assetInventoryGate.Release();
        }
    }

    public async Task PerformPeriodicSoftwareInventoryAsync()
    {
        try
        {
            var programs = GetInstalledPrograms();
            _logger.LogInformation("Periodic software inventory completed: {Count} programs found", programs.Count);

            // Sends the full program list tagged with schema version 2. Whether the broker accepts
            // it is not checked.
            await ReportStatusAsync(
                "software-inventory",
                new SoftwareInventoryStatusReport
                {
                    InventorySchemaVersion = 2,
                    LastScanAtUtc = DateTime.UtcNow,
                    ProgramCount = programs.Count,
                    Programs = programs
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic software inventory failed");
        }
    }

    /// <summary>
    /// Only checks for the state file and logs its path at debug level. Errors are logged at debug
    /// level and swallowed.
    /// </summary>
    private void TryRecoverWsusPolicyOverride()
    {
        try
        {
            if (System.IO.File.Exists(_onlineWindowsUpdateStatePath))
            {
                _logger.LogDebug("WSUS policy override state file found: {Path}", _onlineWindowsUpdateStatePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to recover WSUS policy override state");
        }
    }

    /// <summary>
    /// Returns false when ServerUrl or ClientId is blank, when no token is obtained, when the
    /// broker answers with a non-success status, or when anything throws. It returns true only for
    /// a success status.
    /// </summary>
    private async Task<bool> ReportStatusAsync<T>(string endpoint, T report)
    {
        try
        {
            var config = _configService.GetConfiguration();
            if (string.IsNullOrWhiteSpace(config.ServerUrl) || string.IsNullOrWhiteSpace(config.ClientId))
            {
                return false;
            }

            var token = await _tokenProvider.GetAccessTokenAsync(CancellationToken.None);
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // A trailing slash on ServerUrl is trimmed, so the URL becomes the server, then
            // /api/v1/agents/, the client id and the endpoint, without a doubled slash.
            var url = $"{config.ServerUrl.TrimEnd('/')}/api/v1/agents/{config.ClientId}/{endpoint}";
            // A new handler and client are built and disposed on each call, with a 30-second
            // timeout per request.
            using var handler = new HttpClientHandler();
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(30);
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            httpRequest.Content = new StringContent(
                JsonSerializer.Serialize(report),
                Encoding.UTF8,
                "application/json");

            using var response = await client.SendAsync(httpRequest);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                // The error body is cut to 500 characters before it is logged.
                if (body.Length > 500)
                {
                    body = body.Substring(0, 500);
                }
                _logger.LogWarning(
                    "Failed to report {Endpoint} status: HTTP {StatusCode} {Response}",
                    endpoint,
                    (int)response.StatusCode,
                    body);
            }

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and serialization failures end here, are logged at debug
            // level only, and report as not accepted.
            _logger.LogDebug(ex, "Failed to report {Endpoint} status", endpoint);
            return false;
        }
    }
}

/*
 * Installs Windows updates through the Windows Update Agent COM objects, reached via dynamic
 * calls. It searches with the same criteria a default listing uses, keeps the requested update IDs
 * (or all results), and skips updates that are installed or need a reboot. It accepts pending
 * EULAs, downloads only what is missing and installs quietly, then pairs each installer result
 * with its update. Every COM reference is released in one finally block, the outcome is logged,
 * and a status report is queued when the request has no schedule ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using NAudio.Wave;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    /// <summary>
    /// Never throws for installer failures: any exception inside the main try becomes a response
    /// with Success false, ResultCode "Failed" and the exception message.
    /// </summary>
    private WindowsUpdateInstallResponse InstallWindowsUpdates(WindowsUpdateInstallRequest request)
    {
        var outcome = new WindowsUpdateInstallResponse
        {
            Success = false,
            UpdatesAttempted = 0
        };

        // Whitespace-only IDs pass this check but are dropped from the set below, so such a
        // request matches nothing and reports zero attempts rather than this error.
        if (!request.InstallAll && (request.UpdateIds == null || request.UpdateIds.Count == 0))
        {
            outcome.ErrorMessage = "No updates selected";
            return outcome;
        }

        // Declared before the try so the finally block can release whatever was created before a
        // failure; objects from steps never reached stay null when passed to ReleaseComObject.
        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? searchResult = null;
        dynamic? updates = null;
        dynamic? toInstall = null;
        dynamic? toDownload = null;
        dynamic? downloader = null;
        dynamic? installer = null;
        dynamic? installResult = null;
        object? serviceManager = null;

        try
        {
            session = CreateUpdateSession();
            searcher = session.CreateUpdateSearcher();

            if (request.SearchOnline)
            {
                // The service manager created for an online search comes back through the out
                // parameter so it is released with the other objects.
                ConfigureOnlineSearch(session, searcher, out serviceManager);
            }

            // A fresh WindowsUpdateListRequest gives the installer the same search criteria as a
            // default listing.
            var criteria = BuildUpdateSearchCriteria(new WindowsUpdateListRequest());
            searchResult = searcher.Search(criteria);
            updates = searchResult.Updates;

            // The set is null when InstallAll is set; otherwise matching ignores case, so a
            // requested "ABC" selects an update whose ID is "abc".
            var selectedIds = request.InstallAll
                ? null
                : new HashSet<string>(
                    request.UpdateIds.Where(id => !string.IsNullOrWhiteSpace(id)),
                    StringComparer.OrdinalIgnoreCase);

            toInstall = CreateUpdateCollection();
            int totalCandidates = Convert.ToInt32(updates.Count);
            for (int i = 0; i < totalCandidates; i++)
            {
                dynamic update = updates.Item(i);
                string updateId = SafeString(() => update.Identity.UpdateID);
                if (!request.InstallAll && (selectedIds == null || !selectedIds.Contains(updateId)))
                {
                    continue;
                }

                // Updates already installed or already waiting on a reboot are never queued again.
                if (SafeBool(() => update.IsInstalled) || SafeBool(() => update.RebootRequired))
                {
                    continue;
                }

                // A failure to accept the EULA is ignored and the update is still queued, so any
                // resulting problem shows up in the installer's own per-update result.
                try
                {
                    if (!SafeBool(() => update.EulaAccepted))
                    {
                        update.AcceptEula();
                    }
                }
                catch
                {
                }

                toInstall.Add(update);
            }

            int installTotal = Convert.ToInt32(toInstall.Count);
            if (installTotal == 0)
            {
                // With nothing to install, no downloader or installer is created; result and
                // HResult are zero, and the reboot flag reflects the system's current state.
                outcome = WindowsUpdateInstallOutcome.Create(0, 0, GetSystemRebootRequired(), Array.Empty<WindowsUpdateItemResult>(), selectedIds);
            }
            else
            {
                // Only updates not yet downloaded go to the downloader, and the download step is
                // skipped when every candidate is already local.
                toDownload = CreateUpdateCollection();
                for (int i = 0; i < installTotal; i++)
                {
                    dynamic update = toInstall.Item(i);
                    if (!SafeBool(() => update.IsDownloaded))
                    {
                        toDownload.Add(update);
                    }
                }

                if (Convert.ToInt32(toDownload.Count) > 0)
                {
                    downloader = session.CreateUpdateDownloader();
                    downloader.Updates = toDownload;
                    downloader.Download();
                }

                installer = session.CreateUpdateInstaller();
                installer.Updates = toInstall;
                // Each property is set in its own try so a failure on one setting affects neither
                // the other nor the install.
                try { installer.ForceQuiet = true; } catch { }
                try { installer.AllowSourcePrompts = false; } catch { }

                installResult = installer.Install();

                int resultCode = Convert.ToInt32(installResult.ResultCode);
                int hResult = Convert.ToInt32(installResult.HResult);
                bool installerReboot = Convert.ToBoolean(installResult.RebootRequired);

                var itemResults = new List<WindowsUpdateItemResult>();
                // GetUpdateResult(i) is read by position, so index i must refer to the same update
                // in toInstall; the collection must not be reordered between Install and this
                // loop.
                for (int i = 0; i < installTotal; i++)
                {
                    dynamic update = toInstall.Item(i);
                    string updateId = SafeString(() => update.Identity.UpdateID);
                    dynamic? updateResult = null;
                    try
                    {
                        updateResult = installResult.GetUpdateResult(i);
                        itemResults.Add(new WindowsUpdateItemResult(
                            updateId,
                            Convert.ToInt32(updateResult.ResultCode),
                            Convert.ToInt32(updateResult.HResult),
                            Convert.ToBoolean(updateResult.RebootRequired)));
                    }
                    finally
                    {
                        // The per-item result is released even when a conversion throws; that
                        // exception reaches the outer catch and discards all item results.
                        ReleaseComObject(updateResult);
                    }
                }

                outcome = WindowsUpdateInstallOutcome.Create(resultCode, hResult, installerReboot, itemResults, selectedIds);
            }
        }
        catch (Exception ex)
        {
            // For failures before a Create call, counts stay at the initial zero values.
            outcome.Success = false;
            outcome.ResultCode = "Failed";
            outcome.ErrorMessage = ex.Message;
        }
        finally
        {
            // Release runs in roughly the reverse of creation order, with the session last because
            // the other objects came from it.
            ReleaseComObject(installResult);
            ReleaseComObject(installer);
            ReleaseComObject(downloader);
            ReleaseComObject(toDownload);
            ReleaseComObject(toInstall);
            ReleaseComObject(updates);
            ReleaseComObject(searchResult);
            ReleaseComObject(searcher);
            ReleaseComObject(serviceManager);
            ReleaseComObject(session);
        }

        _logger.LogInformation(
            "[Agent] Windows Update result: schedule={ScheduleId} result={Result} installed={Installed}/{Attempted} rebootRequired={RebootRequired}",
            request.ScheduleId,
            outcome.ResultCode,
            outcome.UpdatesInstalled,
            outcome.UpdatesAttempted,
            outcome.RebootRequired);

        if (!string.IsNullOrWhiteSpace(outcome.ErrorMessage))
        {
            _logger.LogWarning("[Agent] Windows Update details: {Error}", outcome.ErrorMessage);
        }

        // Only requests without a schedule ID queue a report; a blank ResultCode falls back to
        // "Succeeded" or "Failed" based on Success.
        if (string.IsNullOrWhiteSpace(request.ScheduleId))
        {
            QueueUpdateStatusReport(new WindowsUpdateStatusReport
            {
                LastInstallAtUtc = DateTime.UtcNow,
                LastInstallAttempted = outcome.UpdatesAttempted,
                LastInstallInstalled = outcome.UpdatesInstalled,
                LastInstallResult = string.IsNullOrWhiteSpace(outcome.ResultCode)
                    ? (outcome.Success ? "Succeeded" : "Failed")
                    : outcome.ResultCode,
                LastInstallError = outcome.ErrorMessage,
                PendingReboot = outcome.RebootRequired,
                ManagementJobRunId = request.ManagementJobRunId,
                ManagementJobRunItemId = request.ManagementJobRunItemId
            });
        }

        // The same response is returned on success, on the early "No updates selected" exit and
        // after a caught failure.
        return outcome;
    }
}

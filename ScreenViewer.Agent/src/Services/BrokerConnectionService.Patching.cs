/*
 * Patches third-party software through winget or Chocolatey, parses the package lists those tools
 * print, and lists Windows updates through the Windows Update COM API. The install and scan
 * methods build command-line arguments and check caller-supplied package ids with IsSafePackageId.
 * They run each tool through RunCommandAsync and fold the CommandResult into a
 * ThirdPartyPatchResponse, where exit code 3010 counts as success with a reboot required. Winget
 * listings are read as JSON first, with a fixed-width table parser as the fallback.
 * GetWindowsUpdates searches through a COM session, maps each update, releases every COM object in
 * a finally block, and queues a status report only when the search succeeded.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using ScreenViewer.Agent.Core;
using ScreenViewer.Shared.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;

namespace ScreenViewer.Agent.Services;

public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    /// <summary>
    /// Upgrades every package when InstallAll is set or no usable id was given; otherwise it runs
    /// one winget upgrade per id. Bad ids are recorded as errors and skipped, so the other ids
    /// still run. Success means no error was collected. ExitCode holds only the last command run:
    /// for ids A then B exiting 0 and 1, it is 1.
    /// </summary>
    private async Task<ThirdPartyPatchResponse> RunWingetInstallAsync(ThirdPartyPatchRequest request, int timeoutSeconds)
    {
        var output = new System.Text.StringBuilder();
        var exitCode = 0;
        var errors = new List<string>();
        var rebootRequired = false;

        // Blank or whitespace ids are dropped before the count test, so a list of only blanks
        // falls through to the upgrade-all branch.
        var packageIds = request.PackageIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList() ?? new List<string>();
        if (request.InstallAll || packageIds.Count == 0)
        {
            var arguments = "upgrade --all --accept-source-agreements --accept-package-agreements --silent --disable-interactivity";
            var result = await RunCommandAsync(WingetPath, arguments, timeoutSeconds);
            AppendCommandOutput(output, "winget", result);
            exitCode = result.ExitCode;
            // Exit code 3010 raises the reboot flag but is kept out of the error list, so that run
            // still counts as successful.
            if (result.ExitCode == 3010)
            {
                rebootRequired = true;
            }
            if (!result.Success && result.ExitCode != 3010)
            {
                errors.Add(result.Error);
            }
        }
        else
        {
            foreach (var id in packageIds)
            {
                if (!IsSafePackageId(id))
                {
                    errors.Add($"Invalid package id: {id}");
                    continue;
                }

                // The id is quoted and has already passed IsSafePackageId, so it cannot be read as
                // an extra winget option.
                var arguments = $"upgrade --id \"{id}\" --accept-source-agreements --accept-package-agreements --silent --disable-interactivity";
                var result = await RunCommandAsync(WingetPath, arguments, timeoutSeconds);
                AppendCommandOutput(output, id, result);
                exitCode = result.ExitCode;
                if (result.ExitCode == 3010)
                {
                    rebootRequired = true;
                }
                if (!result.Success && result.ExitCode != 3010)
                {
                    errors.Add(result.Error);
                }
            }
        }

        var success = errors.Count == 0;
        return new ThirdPartyPatchResponse
        {
            Success = success,
            ProviderUsed = "winget",
            ExitCode = exitCode,
            ErrorMessage = success ? null : string.Join("; ", errors.Where(e => !string.IsNullOrWhiteSpace(e))),
            Output = output.ToString(),
            RebootRequired = rebootRequired
        };
    }

    /// <summary>
    /// A failed run returns the raw output and exit code, with a stock message if stderr is blank.
    /// A successful run parses the pipe-separated listing into updates.
    /// </summary>
    private async Task<ThirdPartyPatchResponse> RunChocoScanAsync(int timeoutSeconds)
    {
        var result = await RunCommandAsync("choco", "outdated -r --no-progress", timeoutSeconds);
        if (!result.Success)
        {
            return new ThirdPartyPatchResponse
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(result.Error) ? "Chocolatey scan failed" : result.Error,
                ProviderUsed = "choco",
                Output = result.Output,
                ExitCode = result.ExitCode
            };
        }

        var updates = ParseChocoOutdated(result.Output);
        return new ThirdPartyPatchResponse
        {
            Success = true,
            ProviderUsed = "choco",
            Updates = updates,
            Output = result.Output,
            ExitCode = result.ExitCode
        };
    }

    /// <summary>
    /// Unlike the winget path, a single bad id rejects the whole request before anything runs. When
    /// InstallAll is set the ids are not checked at all, because upgrade all ignores them.
    /// </summary>
    private async Task<ThirdPartyPatchResponse> RunChocoInstallAsync(ThirdPartyPatchRequest request, int timeoutSeconds)
    {
        var packageIds = request.PackageIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList() ?? new List<string>();
        if (!request.InstallAll && packageIds.Any(id => !IsSafePackageId(id)))
        {
            return new ThirdPartyPatchResponse
            {
                Success = false,
                ProviderUsed = "choco",
                ErrorMessage = "Invalid package id"
            };
        }

        // The ids are joined with spaces into one choco command, so all named packages share a
        // single run and a single exit code.
        var arguments = request.InstallAll || packageIds.Count == 0
            ? "upgrade all -y --no-progress"
            : "upgrade " + string.Join(' ', packageIds) + " -y --no-progress";

        var result = await RunCommandAsync("choco", arguments, timeoutSeconds);
        var success = result.Success || result.ExitCode == 3010;

        return new ThirdPartyPatchResponse
        {
            Success = success,
            ProviderUsed = "choco",
            ExitCode = result.ExitCode,
            ErrorMessage = success ? null : result.Error,
            Output = result.Output,
            RebootRequired = result.ExitCode == 3010
        };
    }

    /// <summary>
    /// Rejects a leading dash so an id cannot act as a command-line switch, and allows only
    /// letters, digits and . - _ +. For example "Mozilla.Firefox" passes, while "--force" and "a b"
    /// fail. Callers remove blank ids first; an empty string would pass, because All is true on an
    /// empty sequence.
    /// </summary>
    private static bool IsSafePackageId(string id)
    {
        return !id.StartsWith('-') &&
               id.All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_' || ch == '+');
    }

    /// <summary>
    /// An empty JSON result, whether from invalid JSON or an empty Data array, falls back to the
    /// column-based table parser.
    /// </summary>
    private static List<ThirdPartyPatchUpdate> ParseWingetUpdates(string output)
    {
        var jsonResult = ParseWingetJsonUpdates(output);
        if (jsonResult.Count > 0)
        {
            return jsonResult;
        }

        return ParseWingetTableUpdates(output);
    }

    /// <summary>
    /// Both phrases must appear in stdout or stderr together, so an unrelated unrecognized argument
    /// does not match.
    /// </summary>
    private static bool IsWingetOutputFlagUnsupported(CommandResult result)
    {
        var combined = result.Output + "\n" + result.Error;
        return combined.Contains("Argument name was not recognized", StringComparison.OrdinalIgnoreCase) &&
               combined.Contains("--output", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects a root object with a Data array. Any parse error, including a root that is not an
    /// object, is caught and returns an empty list so that the table fallback runs.
    /// </summary>
    private static List<ThirdPartyPatchUpdate> ParseWingetJsonUpdates(string output)
    {
        try
        {
            using var doc = JsonDocument.Parse(output);
            if (!doc.RootElement.TryGetProperty("Data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Array)
            {
                return new List<ThirdPartyPatchUpdate>();
            }

            var result = new List<ThirdPartyPatchUpdate>();
            foreach (var item in dataElement.EnumerateArray())
            {
                var update = new ThirdPartyPatchUpdate
                {
                    Id = GetJsonString(item, "PackageIdentifier", "PackageId", "Id"),
                    Name = GetJsonString(item, "PackageName", "Name"),
                    Version = GetJsonString(item, "PackageVersion", "Version"),
                    AvailableVersion = GetJsonString(item, "AvailableVersion", "Available"),
                    Source = GetJsonString(item, "Source")
                };

                // Entries with neither a name nor an id are dropped; an item with only an id is
                // kept.
                if (!string.IsNullOrWhiteSpace(update.Name) || !string.IsNullOrWhiteSpace(update.Id))
                {
                    result.Add(update);
                }
            }

            return result;
        }
        catch
        {
            return new List<ThirdPartyPatchUpdate>();
        }
    }

    /// <summary>
    /// Returns the first listed property whose value is a JSON string. A property holding a number
    /// or null is skipped in favour of the next name, and null is returned if none match.
    /// </summary>
    private static string? GetJsonString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Column boundaries come from where each header word starts. For a header "Name Id Version
    /// Available Source", idPos is 5 and versionPos is 8, so each row's id is the three characters
    /// starting at offset 5. Values longer than their column would run into the next one.
    /// </summary>
    private static List<ThirdPartyPatchUpdate> ParseWingetTableUpdates(string output)
    {
        var result = new List<ThirdPartyPatchUpdate>();
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var headerIndex = Array.FindIndex(lines, line => line.Contains("Id") && line.Contains("Version") && line.Contains("Available"));
        if (headerIndex < 0)
        {
            return result;
        }

        var header = lines[headerIndex];
        var idPos = header.IndexOf("Id", StringComparison.Ordinal);
        var versionPos = header.IndexOf("Version", StringComparison.Ordinal);
        var availablePos = header.IndexOf("Available", StringComparison.Ordinal);
        var sourcePos = header.IndexOf("Source", StringComparison.Ordinal);

        for (var i = headerIndex + 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // Separator rows made of dashes are skipped; the split has already removed empty
            // lines.
            if (line.StartsWith("-", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var name = Slice(line, 0, idPos).Trim();
            var id = Slice(line, idPos, versionPos - idPos).Trim();
            var version = Slice(line, versionPos, availablePos - versionPos).Trim();
            // Without a Source column, Available runs to the end of the line. Short rows that end
            // before a column start yield empty strings through Slice.
            var available = sourcePos > 0
                ? Slice(line, availablePos, sourcePos - availablePos).Trim()
                : (availablePos >= 0 && availablePos < line.Length ? line.Substring(availablePos).Trim() : string.Empty);
            var source = sourcePos > 0 && sourcePos < line.Length ? line.Substring(sourcePos).Trim() : null;

            if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(id))
            {
                result.Add(new ThirdPartyPatchUpdate
                {
                    Name = name,
                    Id = id,
                    Version = version,
                    AvailableVersion = available,
                    Source = source
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Clamps instead of throwing. A start outside the string gives "", an overlong length is cut
    /// back, so Slice("abc", 1, 10) gives "bc", and a negative length, as from a missing header
    /// word at -1, gives "".
    /// </summary>
    private static string Slice(string value, int start, int length)
    {
        if (start < 0 || start >= value.Length)
        {
            return string.Empty;
        }

        if (start + length > value.Length)
        {
            length = value.Length - start;
        }

        if (length < 0)
        {
            return string.Empty;
        }

        return value.Substring(start, length);
    }

    /// <summary>
    /// Reads lines of the form name|current|available and ignores any further fields. Lines without
    /// a pipe, with fewer than three fields, or with a blank name are skipped. The name is also
    /// used as the id.
    /// </summary>
    private static List<ThirdPartyPatchUpdate> ParseChocoOutdated(string output)
    {
        var result = new List<ThirdPartyPatchUpdate>();
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            if (!line.Contains('|'))
            {
                continue;
            }

            var parts = line.Split('|');
            if (parts.Length < 3)
            {
                continue;
            }

            var name = parts[0].Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            result.Add(new ThirdPartyPatchUpdate
            {
                Name = name,
                Id = name,
                Version = parts[1].Trim(),
                AvailableVersion = parts[2].Trim(),
                Source = "choco"
            });
        }

        return result;
    }

    /// <summary>
    /// Case-insensitive; "Install" and "UNINSTALL" both match.
    /// </summary>
    private static bool IsPrinterActionSupported(string action)
    {
        return action.Equals("install", StringComparison.OrdinalIgnoreCase) ||
               action.Equals("uninstall", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPrintServerMode(string mode)
    {
        return mode.Equals("PrintServer", StringComparison.OrdinalIgnoreCase) ||
               mode.Equals("Server", StringComparison.OrdinalIgnoreCase) ||
               mode.Equals("Share", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a "[label] exit=N" header, then stdout and stderr with trailing whitespace trimmed,
    /// leaving out either one if it is blank.
    /// </summary>
    private static void AppendCommandOutput(System.Text.StringBuilder output, string label, CommandResult result)
    {
        output.AppendLine($"[{label}] exit={result.ExitCode}");
        if (!string.IsNullOrWhiteSpace(result.Output))
        {
            output.AppendLine(result.Output.TrimEnd());
        }
        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            output.AppendLine(result.Error.TrimEnd());
        }
    }

    /// <summary>
    /// Runs with CancellationToken.None, so only the timeout ends a long run. Notes about truncated
    /// or incomplete output go into the error text, so they reach ErrorMessage or Output through
    /// the callers.
    /// </summary>
    private static async Task<CommandResult> RunCommandAsync(string fileName, string arguments, int timeoutSeconds)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments);
        NativeProcessResult r =
            await NativeProcessRunner.RunAsync(startInfo, timeoutSeconds, CancellationToken.None, 4194304);
        var err = r.Error + (r.OutputTruncated ? "\n[Process output truncated]" : "");
        if (r.OutputIncomplete)
            err += "\n[Process output incomplete after drain deadline]";
        return new CommandResult(r.Success, r.ExitCode, r.Output, err);
    }

    /// <summary>
    /// Reports true off Windows, where this check does not apply, and false if the identity query
    /// throws.
    /// </summary>
    private static bool IsCurrentProcessElevated()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// History is attached before the search, so it is on the response whether or not the search
    /// succeeds. The COM objects are declared outside the try block so that the finally block can
    /// release them even when a call fails partway.
    /// </summary>
    private WindowsUpdateListResponse GetWindowsUpdates(WindowsUpdateListRequest request)
    {
        var response = new WindowsUpdateListResponse { Success = false };
        _updateScheduleCommands.AttachHistory(response);
        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? searchResult = null;
        dynamic? updates = null;
        object? serviceManager = null;

        try
        {
            session = CreateUpdateSession();
            searcher = session.CreateUpdateSearcher();

            if (request.SearchOnline)
            {
                // The online search can create an extra COM object, returned through serviceManager,
                // which is released in the finally block.
                ConfigureOnlineSearch(session, searcher, out serviceManager);
            }

            var criteria = BuildUpdateSearchCriteria(request);
            searchResult = searcher.Search(criteria);
            updates = searchResult.Updates;

            response.SystemRebootRequired = GetSystemRebootRequired();
            // Count comes back through dynamic, so it is converted for the loop comparison.
            for (var i = 0; i < Convert.ToInt32(updates.Count); i++)
            {
                var update = updates.Item(i);
                response.Updates.Add(MapUpdate(update));
            }

            response.Success = true;
        }
        catch (Exception ex)
        {
            // Only the exception message is returned; Success stays false, so no status report is
            // queued.
            response.ErrorMessage = ex.Message;
        }
        finally
        {
            // Objects are released child-first, and the session goes last because the others were
            // obtained from it.
            ReleaseComObject(updates);
            ReleaseComObject(searchResult);
            ReleaseComObject(searcher);
            ReleaseComObject(serviceManager);
            ReleaseComObject(session);
        }

        if (response.Success)
        {
            // Pending counts leave out updates that are installed or waiting for a reboot, and
            // PendingUpdates holds those same entries.
            QueueUpdateStatusReport(new WindowsUpdateStatusReport
            {
                LastScanAtUtc = DateTime.UtcNow,
                PendingCount = response.Updates.Count(u => !u.IsInstalled && !u.IsAwaitingReboot),
                PendingReboot = response.SystemRebootRequired,
                PendingUpdates = response.Updates
                    .Where(u => !u.IsInstalled && !u.IsAwaitingReboot)
                    .ToList()
            });
        }

        return response;
    }
}

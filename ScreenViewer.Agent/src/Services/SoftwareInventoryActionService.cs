/*
 * Carries out an uninstall or update of one inventoried program and reports success only after a
 * fresh inventory read confirms the change. ExecuteAsync checks the action and the current
 * identity against the requested scope, then passes the real inventory reader, process runner and
 * WinGet resolver to ExecuteCoreAsync. ExecuteCoreAsync re-reads the entry, checks that it still
 * matches what was inventoried, builds a process with BuildStartInfo, runs it, and polls inventory
 * until the change appears or the verification window ends. BuildStartInfo uses WinGet for
 * updates, and msiexec or the parsed quiet-uninstall command for removals, always passing
 * arguments through ArgumentList. ParseCommandLine splits that command using the native Windows
 * rules.
 */
using ScreenViewer.Shared.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Services;

internal static class SoftwareInventoryActionService
{
    /// <summary>
    /// Native splitter used by ParseCommandLine; the memory block it returns is released with
    /// LocalFree.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CommandLineToArgvW(string command, out int count);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Refuses a user-scope action unless the process runs as the SID named in the action, and
    /// refuses either scope when ApplicationExecutionContext.CanExecute rejects it. Any
    /// InstallScope other than "user" is treated as "system".
    /// </summary>
    internal static Task<ApplicationDeployResponse> ExecuteAsync(SoftwareInventoryAction action,
        CancellationToken ct = default)
    {
        if (!action.IsValid())
            return Task.FromResult(Failed("Invalid software inventory action"));
        using var identity = WindowsIdentity.GetCurrent();
        var requestedScope = action.InstallScope == "user" ? "user" : "system";
        if (!ApplicationExecutionContext.CanExecute(requestedScope) ||
            (requestedScope == "user" && !string.Equals(identity.User?.Value, action.UserSid, StringComparison.OrdinalIgnoreCase)))
            return Task.FromResult(Failed(
                "The selected installation requires its matching user or elevated machine context. Nothing was changed."));
        // The action's TimeoutSeconds bounds the process run; afterwards, verification polls
        // inventory for up to 60 seconds.
        return ExecuteCoreAsync(action, InstalledSoftwareReader.ReadEntries,
            (start, timeout, cancellation) => NativeProcessRunner.RunAsync(start, timeout, cancellation, 4194304),
            ResolveWinget, TimeSpan.FromSeconds(60), ct);
    }

    /// <summary>
    /// The inventory reader, process runner and WinGet resolver are injected, so this flow can run
    /// without touching the machine. Validity is checked again here because callers can reach this
    /// method directly.
    /// </summary>
    internal static async Task<ApplicationDeployResponse> ExecuteCoreAsync(
        SoftwareInventoryAction action, Func<InstalledSoftwareScope, List<InstalledSoftwareReader.Entry>> read,
        Func<ProcessStartInfo, int, CancellationToken, Task<NativeProcessResult>> run,
        Func<string?> resolveWinget, TimeSpan verificationTimeout, CancellationToken ct)
    {
        if (!action.IsValid()) return Failed("Invalid software inventory action");
        var scope = action.InstallScope == "user" ? InstalledSoftwareScope.User : InstalledSoftwareScope.Machine;
        var before = read(scope);
        // SingleOrDefault throws if two entries share the SoftwareId rather than picking one of
        // them.
        static InstalledSoftwareReader.Entry? ById(IEnumerable<InstalledSoftwareReader.Entry> entries,
            SoftwareInventoryAction selected) => entries.SingleOrDefault(e =>
                string.Equals(e.Program.SoftwareId, selected.SoftwareId, StringComparison.OrdinalIgnoreCase));
        var selectedEntry = ById(before, action);
        if (selectedEntry is null)
            return Failed("The selected installation is no longer present. Refresh inventory.");
        static bool Same(string? left, string? right) =>
            string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
        // Never trust an identical SoftwareId alone; the native row must still be the same publisher-scoped
        // installation instance that the operator inventoried.
        if (selectedEntry.Program.InstallScope != action.InstallScope ||
            !Same(selectedEntry.Program.UserSid, action.UserSid) ||
            !Same(selectedEntry.Program.Name, action.Name) ||
            !Same(selectedEntry.Program.Version, action.ExpectedVersion) ||
            !Same(selectedEntry.Program.Publisher, action.ExpectedPublisher))
            return Failed("The installation changed since it was inventoried. Refresh inventory before retrying.");
        // WinGet targets a package by exact name, so an update is refused when two or more rows in
        // this scope share the name.
        if (action.Action == "update" && before.Count(e => Same(e.Program.Name, action.Name)) != 1)
            return Failed("More than one installation has this name in the selected scope. Use an explicitly targeted application update package.");
        ProcessStartInfo startInfo;
        // WinGet is resolved only for updates. BuildStartInfo signals an unusable target with
        // InvalidOperationException, which becomes a failure response here.
        try { startInfo = BuildStartInfo(selectedEntry, action.Action, action.Action == "update" ? resolveWinget() : null); }
        catch (InvalidOperationException ex)
        {
            return Failed(ex.Message);
        }
        var result = await run(startInfo, action.TimeoutSeconds, ct);
        if (result.TimedOut)
            return Failed("Software action timed out. Verify the installation state before retrying.", result.ExitCode, Output(result));
        // Exit code 3010 is treated like 0 and goes on to verification.
        if (result.ExitCode != 0 && result.ExitCode != 3010)
            return Failed(string.IsNullOrWhiteSpace(result.Error) ? $"Software action exited with code {result.ExitCode}" : result.Error,
                result.ExitCode, Output(result));
        // The stopwatch starts only after the process has finished. Each pass re-reads inventory
        // for the same scope.
        var observation = Stopwatch.StartNew();
        while (true)
        {
            var after = read(scope);
            var observed = ById(after, action);
            // An update may register the program under a new SoftwareId. A single entry that
            // matches name, scope, user and publisher, and whose id was absent before, is accepted
            // as the updated target. With zero or several such candidates, observed stays null and
            // this pass does not confirm the update.
            if (action.Action == "update" && observed is null)
            {
                var candidates = after.Where(e => Same(e.Program.Name, action.Name) &&
                        e.Program.InstallScope == action.InstallScope && Same(e.Program.UserSid, action.UserSid) &&
                        Same(e.Program.Publisher, action.ExpectedPublisher)).ToList();
                if (candidates.Count == 1 && !before.Any(e => e.Program.SoftwareId == candidates[0].Program.SoftwareId))
                    observed = candidates[0];
            }
            // The target fingerprint must be absent after removal. Update is confirmed when
            // that original publisher-scoped target is still present with changed
            // version metadata. The native operation exit
            // status remains visible, but uninstall and update are never reported as Succeeded merely because
            // a command exited 0 or 3010.
            var detectionConfirmed = action.Action == "uninstall"
                ? observed is null
                : observed is not null && observed.Program.InstallScope == action.InstallScope &&
                  Same(observed.Program.UserSid, action.UserSid) && Same(observed.Program.Publisher, action.ExpectedPublisher) &&
                  !string.IsNullOrWhiteSpace(observed.Program.Version) && !Same(observed.Program.Version, action.ExpectedVersion);
            if (detectionConfirmed)
                return new ApplicationDeployResponse
                {
                    Success = true, ExitCode = result.ExitCode, Output = Output(result),
                    ResultState = action.Action == "uninstall" ? "not-installed" : "installed",
                    DetectedVersion = observed?.Program.Version,
                    DetectionMatched = action.Action == "update"
                };
            // The timeout is checked only after a read, so at least one verification read happens
            // even with a zero timeout. Cancellation makes Task.Delay throw instead of producing a
            // failure response.
            if (observation.Elapsed >= verificationTimeout) break;
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
        // If verification never confirms the change, a 3010 exit is reported as waiting on a
        // reboot and any other exit as unverified.
        return Failed(result.ExitCode == 3010
            ? "A reboot is required; the requested change is not yet verified. No reboot was started."
            : "The command completed, but inventory did not confirm the requested change. No additional removal or retry was performed.",
            result.ExitCode, Output(result));
    }
    /// <summary>
    /// Throws InvalidOperationException for any action other than update or uninstall, and for a
    /// target that has no usable non-shell launch.
    /// </summary>
    internal static ProcessStartInfo BuildStartInfo(InstalledSoftwareReader.Entry entry, string action, string? winget)
    {
        if (action == "update")
        {
            if (string.IsNullOrWhiteSpace(winget))
                throw new InvalidOperationException("WinGet is unavailable in this installation context. A managed application update package is required.");
            // Never pass a raw command string or registered uninstall string to a shell.
            var update = new ProcessStartInfo(winget);
            // The program's own InstallScope string is passed as the --scope value.
            foreach (var argument in new[] { "upgrade", "--name", entry.Program.Name, "--exact", "--scope",
                         entry.Program.InstallScope, "--source", "winget", "--silent", "--accept-source-agreements",
                         "--accept-package-agreements", "--disable-interactivity" })
                update.ArgumentList.Add(argument);
            return update;
        }
        if (action != "uninstall") throw new InvalidOperationException("Unsupported inventory action");
        if (entry.Program.CanUninstallSilently != true)
            throw new InvalidOperationException("This installation has no registered silent uninstaller or disallows removal. Use a configured application uninstall package.");
        // An entry with a product code is removed through msiexec from the system directory, with
        // the code formatted using the "B" specifier, quiet and with no restart.
        if (entry.ProductCode is { } productCode)
        {
            var msi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"));
            foreach (var argument in new[] { "/x", productCode.ToString("B"), "/qn", "/norestart" })
                msi.ArgumentList.Add(argument);
            return msi;
        }
        // Environment variables are expanded before splitting. A null command becomes an empty
        // string, which yields no arguments and fails the checks below.
        var args = ParseCommandLine(Environment.ExpandEnvironmentVariables(entry.QuietUninstallCommand ?? ""));
        // The first argument must be an existing .exe with a fully qualified path. Paths starting
        // with two backslashes are rejected.
        if (args.Length == 0 || !Path.IsPathFullyQualified(args[0]) ||
            args[0].StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(args[0]), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(args[0]))
            throw new InvalidOperationException("The registered silent uninstaller is not an existing, fully qualified local executable.");
        var executable = Path.GetFileNameWithoutExtension(args[0]);
        // Script hosts and loaders are refused by file name in whatever folder they sit. Because
        // msiexec is in this list, MSI removals can only go through the ProductCode branch above.
        if (new[] { "cmd", "powershell", "pwsh", "wscript", "cscript", "mshta", "rundll32", "regsvr32",
                    "msiexec" }.Contains(executable, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Scripted uninstallers require an explicitly configured application uninstall package.");
        // The working directory is the folder that holds the uninstaller.
        var start = new ProcessStartInfo(args[0]) { WorkingDirectory = Path.GetDirectoryName(args[0])! };
        foreach (var argument in args.Skip(1)) start.ArgumentList.Add(argument);
        return start;
    }
    /// <summary>
    /// Returns null when neither location contains winget.exe; BuildStartInfo then turns that into
    /// a failed update.
    /// </summary>
    internal static string? ResolveWinget()
    {
        // Prefer the machine's App Installer package for the current architecture. The App Execution
        // Alias is used only as a user-context fallback when no such package is present.
        try
        {
            var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WindowsApps");
            var architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            var packagedWinget = Directory.EnumerateDirectories(windowsApps,
                    "Microsoft.DesktopAppInstaller_*__8wekyb3d8bbwe")
                .Where(path => string.Equals(Path.GetFileName(path).Split('_').ElementAtOrDefault(2), architecture,
                    StringComparison.OrdinalIgnoreCase))
                .Select(path => (Path: Path.Combine(path, "winget.exe"), Version: Path.GetFileName(path).Split('_').ElementAtOrDefault(1)))
                .Where(item => File.Exists(item.Path))
                .OrderByDescending(item => Version.TryParse(item.Version, out var version) ? version : new Version())
                .Select(item => item.Path)
                .FirstOrDefault();
            if (packagedWinget is not null) return packagedWinget;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (ApplicationExecutionContext.CanExecute("user"))
        {
            var localAlias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps", "winget.exe");
            if (File.Exists(localAlias)) return localAlias;
        }
        return null;
    }
    // Lossless Windows quoting parser. No shell executes the operation and no argument is reinterpreted.
    internal static string[] ParseCommandLine(string? command)
    {
        // Null, blank, or longer than 16,000 characters yields an empty array, which
        // BuildStartInfo rejects.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 16_000) return [];
        var pointer = CommandLineToArgvW(command, out var count);
        if (pointer == IntPtr.Zero) return [];
        try
        {
            // More than 128 arguments also yields an empty array; the finally block still frees
            // the native block.
            if (count > 128) return [];
            // The native result is an array of pointers, and each one is read as a UTF-16 string.
            return Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer, i * IntPtr.Size)) ?? "")
                .ToArray();
        }
        finally { LocalFree(pointer); }
    }
    /// <summary>
    /// Joins stdout, stderr and any status notes into one block, skipping blank or absent parts.
    /// </summary>
    private static string Output(NativeProcessResult result) => string.Join(Environment.NewLine, new[]
    {
        result.Output, result.Error,
        result.OutputTruncated ? "[Output truncated]" : null,
        result.ExitCode == 3010 ? "[Reboot required; no reboot was started]" : null,
        result.OutputIncomplete ? "[A child process retained output handles; capture stopped after the drain deadline]" : null
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Every failure response has Success false and ResultState "failed". The exit code and output
    /// are included only when the caller supplies them.
    /// </summary>
    internal static ApplicationDeployResponse Failed(string message, int? exitCode = null, string? output = null) =>
        new()
        {
            Success = false,
            ErrorMessage = message,
            ExitCode = exitCode,
            Output = output,
            ResultState = "failed"
        };
}

/*
 * Handles three kinds of agent work: asking the local user to consent to a remote session, listing
 * and installing or removing printers, and downloading and running software packages. The consent
 * prompt runs a modal dialog on its own STA thread and hands the user's answer back through a
 * task, with a separate delay acting as a backstop deny. Printer jobs are sorted by action and
 * mode, then carried out by building quoted command lines for printui, pnputil and rundll32
 * through RunCommandAsync. Driver and package downloads land in temp files, are hash-checked when
 * a hash is supplied, and only then are used.
 */
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using System.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    /// <summary>
    /// Returns a task that resolves true only when the user clicks Allow (or presses Enter);
    /// timeout, Deny, Escape, closing the window or any exception all resolve false.
    /// </summary>
    private Task<bool> ShowConsentDialogAsync(ConsentPrompt prompt)
    {
        // The task completion source is shared by the dialog thread and the watchdog below; both
        // use TrySetResult, so whichever finishes first decides the answer and the later call is
        // ignored.
        var tcs = new TaskCompletionSource<bool>();
        // A missing, zero or negative timeout falls back to 60 seconds; for example,
        // TimeoutSeconds = 0 gives a 60 second countdown and a 65 second watchdog.
        var timeoutSeconds = prompt.TimeoutSeconds > 0 ? prompt.TimeoutSeconds : 60;

        // Run on a new STA thread (Windows Forms requires STA)
        var thread = new System.Threading.Thread(() =>
        {
            // Any failure while building or showing the dialog is caught so the caller always gets
            // an answer instead of a task that never completes.
            try
            {
                // Create modern consent dialog with local style.
                using var dialog = new System.Windows.Forms.Form
                {
                    Text = "ScreenViewer Remote Support",
                    ClientSize = new System.Drawing.Size(520, 300),
                    StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    TopMost = true,
                    ShowInTaskbar = true,
                    Icon = System.Drawing.SystemIcons.Shield
                };

                // Header panel with branding
                var displayOperator = BuildConsentOperatorDisplay(prompt);

                // The brand label spans the full 520 pixel client width at the top, so it acts as
                // the dark header strip.
                var lblBrand = new System.Windows.Forms.Label
                {
                    Text = "ScreenViewer",
                    Font = new System.Drawing.Font("Segoe UI", 14f, System.Drawing.FontStyle.Bold),
                    ForeColor = System.Drawing.Color.White,
                    BackColor = System.Drawing.Color.FromArgb(30, 41, 59),
                    Location = new System.Drawing.Point(0, 0),
                    Size = new System.Drawing.Size(520, 58),
                    Padding = new System.Windows.Forms.Padding(18, 16, 0, 0),
                    AutoSize = false
                };

                // Request message
                var lblMessage = new System.Windows.Forms.Label
                {
                    Text = $"Remote support request\n\n{displayOperator} wants to view and control this computer.",
                    Font = new System.Drawing.Font("Segoe UI", 11f),
                    Location = new System.Drawing.Point(34, 78),
                    Size = new System.Drawing.Size(452, 92),
                    AutoSize = false
                };

                // Countdown label at the bottom
                var countdownValue = timeoutSeconds;
                // The countdown text is rebuilt on every timer tick from countdownValue, which the
                // tick handler captures and changes.
                var lblCountdown = new System.Windows.Forms.Label
                {
                    Text = $"This request will be automatically denied in {countdownValue} seconds.",
                    Font = new System.Drawing.Font("Segoe UI", 9f),
                    ForeColor = System.Drawing.Color.FromArgb(100, 116, 139),
                    Location = new System.Drawing.Point(34, 172),
                    Size = new System.Drawing.Size(452, 24)
                };

                // Allow button (primary action)
                var btnAllow = new System.Windows.Forms.Button
                {
                    Text = "Allow",
                    DialogResult = System.Windows.Forms.DialogResult.Yes,
                    Size = new System.Drawing.Size(140, 42),
                    Location = new System.Drawing.Point(228, 226),
                    Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                    BackColor = System.Drawing.Color.FromArgb(79, 70, 229),
                    ForeColor = System.Drawing.Color.White,
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat
                };
                // A zero border keeps the flat Allow button a solid filled block, while Deny keeps
                // a light outline set below.
                btnAllow.FlatAppearance.BorderSize = 0;

                // Deny button (secondary action)
                var btnDeny = new System.Windows.Forms.Button
                {
                    Text = "Deny",
                    DialogResult = System.Windows.Forms.DialogResult.No,
                    Size = new System.Drawing.Size(120, 42),
                    Location = new System.Drawing.Point(380, 226),
                    Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                    BackColor = System.Drawing.Color.FromArgb(241, 245, 249),
                    ForeColor = System.Drawing.Color.FromArgb(30, 41, 59),
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat
                };
                // Only the border colour is changed here, so Deny keeps the default flat border
                // width and reads as the secondary button.
                btnDeny.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(203, 213, 225);

                // Countdown timer
                var timer = new System.Windows.Forms.Timer
                {
                    Interval = 1000
                };
                // The Windows Forms timer raises Tick on the dialog's own thread, so the handler
                // can touch labels and close the form without marshalling.
                timer.Tick += (s, e) =>
                {
                    // With a 60 second timeout the label reads 59 after the first tick, and the
                    // sixtieth tick brings the value to 0 and triggers the deny.
                    countdownValue--;
                    lblCountdown.Text = $"This request will be automatically denied in {countdownValue} seconds.";
                    if (countdownValue <= 0)
                    {
                        // The timer is stopped before closing so no further tick can run against a
                        // form that is being torn down.
                        timer.Stop();
                        // Setting the result to No before Close makes a timeout look the same as
                        // clicking Deny to the code after ShowDialog.
                        dialog.DialogResult = System.Windows.Forms.DialogResult.No;
                        dialog.Close();
                    }
                };

                // All controls are added in one call; they use fixed positions and sizes, so the
                // layout depends on the 520 by 300 client size set above.
                dialog.Controls.AddRange(new System.Windows.Forms.Control[]
                {
                    lblBrand,
                    lblMessage,
                    lblCountdown,
                    btnAllow,
                    btnDeny
                });

                // Enter maps to Allow and Escape maps to Deny through these button assignments.
                dialog.AcceptButton = btnAllow;
                dialog.CancelButton = btnDeny;

                // Play a subtle system sound on show
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }

                // The timer starts just before the modal loop, so the countdown runs only while
                // the dialog is on screen.
                timer.Start();
                // ShowDialog blocks this STA thread until the user answers, the countdown closes
                // the form, or the window is closed; closing with the title bar button gives
                // Cancel, which counts as a refusal.
                var result = dialog.ShowDialog();
                // Stopping the timer after the dialog returns ends the countdown when the user
                // answered before it ran out.
                timer.Stop();

                // Only an explicit Yes counts as consent; No, Cancel and every other result map to
                // false.
                tcs.TrySetResult(result == System.Windows.Forms.DialogResult.Yes);
            }
            catch (Exception ex)
            {
                // The error is logged on the dialog thread, and the request is then denied so the
                // caller is not left waiting.
                _logger.LogError(ex, "Error showing consent dialog");
                tcs.TrySetResult(false);
            }
        });

        // The thread must be set to STA before Start, since Windows Forms dialogs need a
        // single-threaded apartment.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        // As a background thread it does not keep the process alive if the agent shuts down while
        // the prompt is open.
        thread.IsBackground = true;
        // The caller is not blocked here; it awaits the returned task instead.
        thread.Start();

        // Timeout watchdog: if the dialog does not resolve within timeoutSeconds + 5s, deny
        Task.Delay(TimeSpan.FromSeconds(timeoutSeconds + 5)).ContinueWith(_ =>
            tcs.TrySetResult(false));

        // The returned task may be finished by the dialog thread or by the watchdog, whichever
        // calls TrySetResult first.
        return tcs.Task;
    }

    /// <summary>
    /// Builds the requester text shown in the dialog from the prompt's operator name and email,
    /// trimming both and treating null as empty.
    /// </summary>
    private static string BuildConsentOperatorDisplay(ConsentPrompt prompt)
    {
        // Any email whose domain is the shown placeholder domain, compared without regard to case,
        // is treated as not given.
        static bool IsPlaceholderEmail(string value) =>
            value.Equals("operator@company.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("@company.com", StringComparison.OrdinalIgnoreCase);

        // Trimming before the emptiness checks means a name made only of spaces counts as missing.
        var name = (prompt.OperatorName ?? string.Empty).Trim();
        var email = (prompt.OperatorEmail ?? string.Empty).Trim();

        // Dropping a placeholder email here means a name plus a placeholder email shows just the
        // name, and a placeholder email alone falls through to the generic text.
        if (IsPlaceholderEmail(email))
        {
            email = string.Empty;
        }

        // When both values are present there are three outcomes: identical values give the email
        // once, two addresses give the name, and otherwise the result is "name (email)".
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(email))
        {
            if (name.Equals(email, StringComparison.OrdinalIgnoreCase))
            {
                // A name equal to the email, ignoring case, would otherwise be shown twice in the
                // "name (email)" form.
                return email;
            }

            // If name is already an email address, showing both is redundant/noisy.
            if (name.Contains('@') && email.Contains('@'))
            {
                // When both values contain '@' but differ, only the name is shown and the email is
                // discarded.
                return name;
            }

            // The usual case for a display name plus a real email, shown as the name followed by
            // the email in parentheses.
            return $"{name} ({email})";
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            // Reached when the email was empty or removed as a placeholder.
            return name;
        }

        if (!string.IsNullOrWhiteSpace(email))
        {
            // Reached when there is no name but there is a usable email.
            return email;
        }

        // Fallback when neither value is usable, so the dialog message still reads as a full
        // sentence.
        return "A support technician";
    }

    /// <summary>
    /// Lists the printers installed on this machine through the WMI Win32_Printer class and returns
    /// them, or a failure with the exception message.
    /// </summary>
    private PrinterDiscoveryResponse HandlePrinterDiscovery()
    {
        // Printers are collected into this list and returned only after the whole query has
        // finished.
        var printers = new List<InstalledPrinterInfo>();
        // A failure at any point, including partway through the results, discards the partial list
        // and returns Success = false.
        try
        {
            // Only the named properties are selected, and they match the keys read from each
            // result object below.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PortName, DriverName, PrinterStatus, Default, Network, " +
                "Shared, ShareName, Location, Comment, PrintProcessor " +
                "FROM Win32_Printer");

            // Each WMI object becomes one InstalledPrinterInfo; string properties that are null
            // stay null instead of throwing.
            foreach (ManagementObject obj in searcher.Get())
            {
                // The boolean flags use type patterns, so a null or non-boolean WMI value becomes
                // false.
                printers.Add(new InstalledPrinterInfo
                {
                    Name = obj["Name"]?.ToString(),
                    PortName = obj["PortName"]?.ToString(),
                    DriverName = obj["DriverName"]?.ToString(),
                    PrinterStatus = MapPrinterStatus(obj["PrinterStatus"]),
                    IsDefault = obj["Default"] is bool def && def,
                    IsNetwork = obj["Network"] is bool net && net,
                    IsShared = obj["Shared"] is bool shared && shared,
                    ShareName = obj["ShareName"]?.ToString(),
                    Location = obj["Location"]?.ToString(),
                    Comment = obj["Comment"]?.ToString(),
                    PrintProcessor = obj["PrintProcessor"]?.ToString()
                });
            }

            // The count is logged only after a successful query.
            _logger.LogInformation("[Agent] Printer discovery found {Count} printers", printers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WMI printer discovery failed");
            return new PrinterDiscoveryResponse { Success = false, ErrorMessage = ex.Message };
        }

        return new PrinterDiscoveryResponse { Success = true, Printers = printers };
    }

    /// <summary>
    /// Turns the WMI PrinterStatus value into a label, accepting a uint, an int, or anything whose
    /// text parses as a uint.
    /// </summary>
    private static string MapPrinterStatus(object? statusObj)
    {
        // The value is normalised to uint first so that the switch below handles every numeric
        // form the same way.
        uint status;
        // WMI usually returns this property as uint; the int and string branches cover other boxed
        // forms.
        if (statusObj is uint unsignedValue)
            status = unsignedValue;
        else if (statusObj is int signedValue)
            status = (uint)signedValue;
        else if (statusObj is not null && uint.TryParse(statusObj.ToString(), out uint val))
            status = val;
        else
            return "Unknown";

        // Codes 1 to 7 have labels; any other code keeps its number, so 9 gives "Unknown (9)",
        // while null or unparsable input gives plain "Unknown"; a negative int such as -1 wraps to
        // 4294967295 through the cast.
        return status switch
        {
            1 => "Other",
            2 => "Unknown",
            3 => "Idle",
            4 => "Printing",
            5 => "Warmup",
            6 => "Stopped",
            7 => "Offline",
            _ => $"Unknown ({status})"
        };
    }

    /// <summary>
    /// Sends a printer job to the share path or the direct IP path after filling in defaults for
    /// action and mode.
    /// </summary>
    private async Task<PrinterJobResponse> HandlePrinterJobAsync(PrinterJobRequest request)
    {
        // A blank action means "install"; the trimmed value is what later handlers compare.
        var action = string.IsNullOrWhiteSpace(request.Action) ? "install" : request.Action.Trim();
        // The rejection message echoes the untrimmed request value so the caller sees exactly what
        // it sent.
        if (!IsPrinterActionSupported(action))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = $"Unsupported action: {request.Action}" };
        }

        // A blank mode means "DirectIP"; every mode that IsPrintServerMode does not accept goes to
        // the direct IP handler.
        var mode = string.IsNullOrWhiteSpace(request.Mode) ? "DirectIP" : request.Mode.Trim();

        if (IsPrintServerMode(mode))
        {
            return await HandlePrintServerPrinterAsync(request, action);
        }

        return await HandleDirectIpPrinterAsync(request, action);
    }

    /// <summary>
    /// Rejects any value containing a double quote, because each value is later wrapped in double
    /// quotes on a command line, where a quote would end the argument early; null values pass.
    /// </summary>
    private static bool HasUnsafeArgumentChars(params string?[] values) =>
        values.Any(v => v is not null && v.Contains('"'));

    /// <summary>
    /// Adds or removes a printer by share name with printui, and can make it the default printer
    /// after an install.
    /// </summary>
    private async Task<PrinterJobResponse> HandlePrintServerPrinterAsync(PrinterJobRequest request, string action)
    {
        // The share name is trimmed before it is checked and put into every command line below.
        var shareName = request.ShareName?.Trim();
        if (string.IsNullOrWhiteSpace(shareName))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "ShareName is required for print server mode" };
        }

        // This quote check has to pass before the share name is placed inside the quoted /n
        // argument.
        if (HasUnsafeArgumentChars(shareName))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "ShareName contains invalid characters" };
        }

        // Output from each command is gathered here under a label, so the caller sees every step
        // even when a later one fails.
        var output = new StringBuilder();

        // Only "install" installs in this mode; any other action that passed the support check
        // falls through to removal.
        if (action.Equals("install", StringComparison.OrdinalIgnoreCase))
        {
            // Add printer from print server share
            var addResult = await RunCommandAsync("rundll32.exe",
                $"printui.dll,PrintUIEntry /in /n \"{shareName}\"", 120);
            // The install output is recorded before the success check so that a failed install
            // still reports what the command printed.
            AppendCommandOutput(output, "install", addResult);

            // Setting a default is not attempted when the install failed.
            if (!addResult.Success)
            {
                // A failed install returns the command error along with all output collected so
                // far.
                return new PrinterJobResponse { Success = false, ErrorMessage = addResult.Error, Output = output.ToString() };
            }

            // Set as default if requested
            if (request.SetDefault)
            {
                // The set-default step runs only after a successful install, and its result does
                // not change the overall success.
                var setDefaultResult = await RunCommandAsync("rundll32.exe",
                    $"printui.dll,PrintUIEntry /y /n \"{shareName}\"", 60);
                // Even a failed set-default shows up here only in the output text; the response
                // stays successful.
                AppendCommandOutput(output, "default", setDefaultResult);
            }

            // Reaching this line means the share install succeeded, whatever happened to the
            // optional default step.
            return new PrinterJobResponse { Success = true, Output = output.ToString() };
        }

        // Remove
        var removeResult = await RunCommandAsync("rundll32.exe",
            $"printui.dll,PrintUIEntry /dn /n \"{shareName}\"", 120);
        // The remove output is recorded before the result decides success or failure.
        AppendCommandOutput(output, "remove", removeResult);

        // Success follows the remove command's own result, with its error message passed on when
        // it failed.
        return removeResult.Success
            ? new PrinterJobResponse { Success = true, Output = output.ToString() }
            : new PrinterJobResponse { Success = false, ErrorMessage = removeResult.Error, Output = output.ToString() };
    }

    /// <summary>
    /// Installs a printer on a TCP/IP port with a named driver, optionally after fetching and
    /// installing a driver package, or removes a queue by name.
    /// </summary>
    private async Task<PrinterJobResponse> HandleDirectIpPrinterAsync(PrinterJobRequest request, string action)
    {
        // A blank QueueName falls back to the trimmed ProfileName, so either field can name the
        // printer queue.
        var queueName = string.IsNullOrWhiteSpace(request.QueueName) ? request.ProfileName?.Trim() : request.QueueName.Trim();
        if (string.IsNullOrWhiteSpace(queueName))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "QueueName is required for direct IP mode" };
        }

        // The queue name is checked before either branch, because both removal and install place
        // it in quotes.
        if (HasUnsafeArgumentChars(queueName))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "QueueName contains invalid characters" };
        }

        // Every later step appends to this shared output, so the response shows how far the job
        // got.
        var output = new StringBuilder();

        // Only "uninstall" removes in this mode; every other action, including a blank one that
        // became "install", carries on to the install steps.
        if (action.Equals("uninstall", StringComparison.OrdinalIgnoreCase))
        {
            // Removal needs only the queue name; the IP, driver and port fields are not checked on
            // this path.
            var removeResult = await RunCommandAsync("rundll32.exe",
                $"printui.dll,PrintUIEntry /dn /n \"{queueName}\"", 120);
            // Output is recorded first so that both success and failure responses include it.
            AppendCommandOutput(output, "remove", removeResult);

            // The remove command's result alone decides success on this path.
            return removeResult.Success
                ? new PrinterJobResponse { Success = true, Output = output.ToString() }
                : new PrinterJobResponse { Success = false, ErrorMessage = removeResult.Error, Output = output.ToString() };
        }

        // Install direct IP printer
        var printerIp = request.PrinterIp?.Trim();
        // The printer IP is checked only after the uninstall branch, because only an install needs
        // it.
        if (string.IsNullOrWhiteSpace(printerIp))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "PrinterIp is required for direct IP mode" };
        }

        // The driver name is also required only for an install, since it fills the /m argument
        // below.
        var driverName = request.DriverName?.Trim();
        // A missing driver name stops the job before anything is downloaded or installed.
        if (string.IsNullOrWhiteSpace(driverName))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "DriverName is required for direct IP mode" };
        }

        var portName = string.IsNullOrWhiteSpace(request.PortName) ? $"IP_{printerIp}" : request.PortName.Trim();

        // Handle driver package/URL: download and extract to temp dir, then use DriverInfPath
        var infPath = request.DriverInfPath?.Trim();
        // extractedDir stays null unless a driver package is downloaded.
        string? extractedDir = null;

        // All three values are checked together before any of them reaches a command line; a null
        // INF path passes.
        if (HasUnsafeArgumentChars(portName, driverName, infPath))
        {
            return new PrinterJobResponse { Success = false, ErrorMessage = "Printer settings contain invalid characters" };
        }
        
        // A package URL makes the agent download and unpack a driver zip before installing
        // anything.
        if (!string.IsNullOrWhiteSpace(request.DriverPackageUrl))
        {
            // This marker is written before the download starts, so a failure further on still has
            // context in the output.
            output.AppendLine($"[download] Downloading driver package from broker...");
            // The download helper reports failure in its return value instead of throwing.
            var (success, path, error) = await DownloadAndExtractDriverPackageAsync(request.DriverPackageUrl, request.DriverPackageSha256);
            // A failed download or hash check stops the job, and the helper's error becomes the
            // response message.
            if (!success)
            {
                output.AppendLine($"[download] FAILED: {error}");
                return new PrinterJobResponse { Success = false, ErrorMessage = error, Output = output.ToString() };
            }
            
            // The extracted folder path is kept so that a relative INF path can be resolved
            // against it.
            extractedDir = path;
            // The output records where the package was unpacked.
            output.AppendLine($"[download] Extracted to: {extractedDir}");
            
            // If infPath is provided, make it relative to extracted dir
            if (!string.IsNullOrWhiteSpace(infPath) && !string.IsNullOrWhiteSpace(extractedDir))
            {
                // Both paths are made absolute so the prefix check compares like with like.
                var extractRoot = Path.GetFullPath(extractedDir);
                // The trailing separator stops a sibling folder whose name merely starts with the
                // same text from passing the prefix check.
                if (!extractRoot.EndsWith(Path.DirectorySeparatorChar))
                {
                    // This separator is what makes the StartsWith check below compare whole folder
                    // names.
                    extractRoot += Path.DirectorySeparatorChar;
                }

                // GetFullPath resolves ".." segments, so an INF path such as "..\x.inf" ends up
                // outside the root and is rejected; a rooted INF path replaces the root in Combine
                // and fails the same way.
                var combinedInfPath = Path.GetFullPath(Path.Combine(extractRoot, infPath));
                // The comparison ignores case, matching how Windows compares file paths.
                if (!combinedInfPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                {
                    // A note goes into the output before the failure response is returned.
                    output.AppendLine("[download] INF path is outside the driver package");
                    return new PrinterJobResponse { Success = false, ErrorMessage = "DriverInfPath must point to a file inside the driver package", Output = output.ToString() };
                }

                // From here on infPath is the resolved absolute path inside the package; without a
                // package URL the request's INF path is used as given.
                infPath = combinedInfPath;
                // The resolved INF path is recorded in the output.
                output.AppendLine($"[download] INF path: {infPath}");
            }
        }

        // If driver inf is provided, install it first via pnputil
        if (!string.IsNullOrWhiteSpace(infPath))
        {
            // A missing INF ends the job before pnputil runs; this response carries no collected
            // output.
            if (!File.Exists(infPath))
            {
                return new PrinterJobResponse { Success = false, ErrorMessage = $"Driver INF not found: {infPath}" };
            }

            // pnputil adds the driver to the store and installs it, so that printui can find the
            // driver by name in the next step.
            var pnpResult = await RunCommandAsync("pnputil.exe", $"/add-driver \"{infPath}\" /install", 180);
            // The driver step is labelled separately in the output.
            AppendCommandOutput(output, "driver", pnpResult);

            // The printer is not created when the driver install failed.
            if (!pnpResult.Success)
            {
                return new PrinterJobResponse { Success = false, ErrorMessage = pnpResult.Error, Output = output.ToString() };
            }
        }

        // Build printui args for creating a direct IP printer
        var args = $"printui.dll,PrintUIEntry /if /b \"{queueName}\" /r \"{portName}\" /m \"{driverName}\"";
        // The INF path is also passed to printui through /f when one was given.
        if (!string.IsNullOrWhiteSpace(infPath))
        {
            // This optional /f argument tells printui which INF file holds the driver.
            args += $" /f \"{infPath}\"";
        }

        // The install result is what decides the success of the whole job.
        var installResult = await RunCommandAsync("rundll32.exe", args, 180);
        // The install output is added after any download and driver lines already collected.
        AppendCommandOutput(output, "install", installResult);

        // A failed install stops before the optional default step.
        if (!installResult.Success)
        {
            // On failure the error comes from the printui command, along with all output so far.
            return new PrinterJobResponse { Success = false, ErrorMessage = installResult.Error, Output = output.ToString() };
        }

        // Set as default if requested
        if (request.SetDefault)
        {
            // As in share mode, making the printer the default is best effort and does not affect
            // success.
            var setDefaultResult = await RunCommandAsync("rundll32.exe",
                $"printui.dll,PrintUIEntry /y /n \"{queueName}\"", 60);
            // The default step is only reported in the output, never in the success flag.
            AppendCommandOutput(output, "default", setDefaultResult);
        }

        // Success here means the printer was created; the default step may still have failed.
        return new PrinterJobResponse { Success = true, Output = output.ToString() };
    }

    /// <summary>
    /// Downloads a zip to a unique temp file, checks its hash when one is expected, and unpacks it
    /// into a folder named after the same id.
    /// </summary>
    private async Task<(bool Success, string? Path, string? Error)> DownloadAndExtractDriverPackageAsync(string url, string? expectedSha256)
    {
        // Every exception, such as a bad URL, a network error or a corrupt zip, becomes a (false,
        // null, message) result.
        try
        {
            // Compute a temp directory for this download
            var tempBase = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ScreenViewer", "Drivers");
            // CreateDirectory also succeeds when the folder already exists.
            System.IO.Directory.CreateDirectory(tempBase);

            // A fresh GUID per call keeps simultaneous downloads from sharing a zip file or an
            // extract folder.
            var downloadId = Guid.NewGuid().ToString("N");
            var zipPath = System.IO.Path.Combine(tempBase, $"{downloadId}.zip");
            var extractPath = System.IO.Path.Combine(tempBase, downloadId);

            // Download the zip
            using var httpClient = new System.Net.Http.HttpClient();
            // The five minute limit covers the whole request, including reading the body.
            httpClient.Timeout = TimeSpan.FromMinutes(5);

            // Only the broker's own origin gets the agent token; a package on any other host is
            // fetched without it.
            var token = IsBrokerOrigin(new Uri(url)) ? await _tokenProvider.GetAccessTokenAsync() : null;
            // A null or empty token means the request is sent with no Authorization header.
            if (!string.IsNullOrEmpty(token))
            {
                httpClient.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            // The whole body is read through the response before it is written to disk below.
            var response = await httpClient.GetAsync(url);
            // Any non-success status ends the download with that status in the message.
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, $"Download failed with status {response.StatusCode}");
            }

            // The file stream is closed before hashing, so the hash reads the complete file.
            await using (var fs = new System.IO.FileStream(zipPath, System.IO.FileMode.Create))
            {
                await response.Content.CopyToAsync(fs);
            }

            // Verify SHA256 if expected
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                // The hash is computed over the downloaded zip as stored on disk.
                var actualSha256 = ComputeSha256(zipPath);
                // The comparison ignores case, so an expected hash in upper-case hex also matches.
                if (!string.Equals(actualSha256, expectedSha256.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
                {
                    // A zip that fails the hash check is deleted and never unpacked.
                    System.IO.File.Delete(zipPath);
                    return (false, null, $"SHA256 mismatch: expected {expectedSha256}, got {actualSha256}");
                }
            }

            // Extract the zip
            System.IO.Directory.CreateDirectory(extractPath);
            // The contents are unpacked into the GUID folder, overwriting any files already there.
            ZipFile.ExtractToDirectory(zipPath, extractPath, overwriteFiles: true);

            // Cleanup zip
            try { System.IO.File.Delete(zipPath); } catch { }

            // The returned path is the extract folder, which later INF paths are resolved against.
            return (true, extractPath, null);
        }
        catch (Exception ex)
        {
            // The exception message becomes the error that the printer job reports.
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Installs a software package: it skips the work if detection says it is already present,
    /// otherwise it downloads, checks the hash, runs the installer and checks detection again.
    /// </summary>
    private async Task<PackageInstallResponse> HandlePackageInstallAsync(PackageInstallRequest request)
    {
        // A package URL is the one field required before anything else is checked.
        if (string.IsNullOrWhiteSpace(request.PackageUrl))
        {
            return new PackageInstallResponse
            {
                Success = false,
                ErrorMessage = "PackageUrl is required"
            };
        }

        // The detection check runs before any download, so a package that is already present costs
        // no network traffic.
        if (IsPackageDetected(request.Detection))
        {
            return new PackageInstallResponse
            {
                Success = true,
                AlreadyInstalled = true
            };
        }

        // The timeout is kept between 60 and 7200; 0 becomes 60 and 10000 becomes 7200, and the
        // same value limits both the download and the installer run.
        var timeoutSeconds = Math.Clamp(request.TimeoutSeconds, 60, 7200);
        var downloadResult = await DownloadPackageAsync(request, timeoutSeconds);
        // A download that reports success but gives no file path is still treated as a failure.
        if (!downloadResult.Success || string.IsNullOrWhiteSpace(downloadResult.FilePath))
        {
            return new PackageInstallResponse
            {
                Success = false,
                ErrorMessage = downloadResult.ErrorMessage ?? "Download failed"
            };
        }

        var installerPath = downloadResult.FilePath;
        if (!string.IsNullOrWhiteSpace(request.Sha256))
        {
            // The expected hash is normalised before it is compared with the computed one, and the
            // comparison also ignores case.
            var expected = NormalizeSha256(request.Sha256);
            var actual = ComputeSha256(installerPath);
            // On mismatch the installer is not run, and the file path is returned for reference.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new PackageInstallResponse
                {
                    Success = false,
                    ErrorMessage = "SHA256 mismatch",
                    InstalledPath = installerPath
                };
            }
        }

        // The installer type comes from the request or is derived from the downloaded file path
        // when the request does not settle it.
        var installerType = NormalizeInstallerType(request.InstallerType, installerPath);
        var runResult = await RunInstallerAsync(installerPath, installerType, request.Arguments, timeoutSeconds);

        // Exit code 3010 counts as success even when the runner reports failure, so a run that
        // needs a reboot is not reported as failed.
        var installSuccess = runResult.Success || runResult.ExitCode == 3010;
        // When detection is configured, an installer that reports success but leaves the package
        // undetected is turned into a failure.
        if (installSuccess && request.Detection is not null && !IsPackageDetected(request.Detection))
        {
            return new PackageInstallResponse
            {
                Success = false,
                ErrorMessage = "Detection failed after install",
                ExitCode = runResult.ExitCode,
                Output = runResult.Output,
                InstalledPath = installerPath
            };
        }

        // The installer output is passed on as is, except when a reboot note is added below.
        var finalOutput = runResult.Output;
        // A reboot notice is added to the output only when the result was exit code 3010.
        if (installSuccess && runResult.ExitCode == 3010)
        {
            // Empty output becomes just the notice; otherwise the notice goes on a new line after
            // the existing text.
            finalOutput = string.IsNullOrWhiteSpace(finalOutput)
                ? "Reboot required"
                : finalOutput + "\nReboot required";
        }

        // The error message is set only on failure, while the exit code and installer path are
        // returned in every case.
        return new PackageInstallResponse
        {
            Success = installSuccess,
            ErrorMessage = installSuccess ? null : runResult.Error,
            ExitCode = runResult.ExitCode,
            Output = finalOutput,
            InstalledPath = installerPath
        };
    }
}

/*
 * Entry point that chooses how the agent runs and then hands off to a WinForms loop or a generic
 * host. Main installs crash hooks that write to the bootstrap log, sets DPI awareness and parses
 * flags. Two one-shot commands return early: printing a password hash, and starting an elevated
 * session helper through a PowerShell script under UAC. Otherwise Main may switch to session mode
 * when a service instance is detected, loads configuration and picks a runtime mode. It then takes
 * a single-instance mutex kept in static fields and relaunches itself elevated where needed.
 * RunServiceMode's finally block releases that mutex; the GUI path does not.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Services;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Logging;

namespace ScreenViewer.Agent;

public class Program
{
    /// <summary>
    /// Service and Session run the generic host without the elevation relaunch; GUI runs the form
    /// loop; Console runs the host with debug-level logging.
    /// </summary>
    private enum RuntimeMode
    {
        Service,
        GUI,
        Console,
        Session
    }
    /// <summary>
    /// Holds the mutex last opened by TryAcquireMutex; _ownsInstanceMutex is true only when this
    /// process created it and so holds initial ownership.
    /// </summary>
    private static System.Threading.Mutex? _singleInstanceMutex;
    private static bool _ownsInstanceMutex;
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [STAThread]
    public static async Task Main(string[] args)
    {
        BootstrapLogger.Initialize(args);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-Exception throwables are recorded as text, or as "Unknown exception" when null.
            if (e.ExceptionObject is Exception ex)
                BootstrapLogger.RecordException("UNHANDLED", ex);
            else
                BootstrapLogger.Write("UNHANDLED", e.ExceptionObject?.ToString() ?? "Unknown exception");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            BootstrapLogger.RecordException("UNOBSERVED", e.Exception);
            // Mark as observed so the default crash policy does not terminate the process.
            e.SetObserved();
        };

        // Enable per-monitor DPI awareness before any screen capture
        DpiHelper.Initialize();

        // Parse command line arguments
        var isServiceMode = args.Contains("--service") || args.Contains("-s");
        var isGuiMode = args.Contains("--gui") || args.Contains("-g");
        var isSessionMode = args.Contains("--session");
        var sessionRole = AgentRuntimeContext.ParseSessionRole(args);
        var autoSessionDetected = false;

        var isConsoleMode = args.Contains("--console") || args.Contains("--debug");
        var showHelp = args.Contains("--help") || args.Contains("-h");
        // Unlike the flags above, which match exactly and case-sensitively, these two are found
        // ignoring case, and their index is kept so the following argument can be read as a value.
        var makeUnattendedHashIndex = Array.FindIndex(args, a => string.Equals(a, "--make-unattended-hash", StringComparison.OrdinalIgnoreCase));
        var uacElevateSessionIndex = Array.FindIndex(args, a => string.Equals(a, "--uac-elevate-session", StringComparison.OrdinalIgnoreCase));

        // Help wins over every other flag and returns before configuration, mutex or elevation.
        if (showHelp)
        {
            ShowHelp();
            return;
        }

        if (makeUnattendedHashIndex >= 0)
        {
            // Attaches to the launching shell's console if there is one, otherwise allocates a new
            // one, so the hash written below is visible.
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
            {
                AllocConsole();
            }

            // The password is the argument right after the flag; with the flag last, index + 1
            // equals args.Length, raw is null, and usage is printed.
            var raw = makeUnattendedHashIndex + 1 < args.Length ? args[makeUnattendedHashIndex + 1] : null;
            if (string.IsNullOrEmpty(raw))
            {
                Console.WriteLine();
                Console.WriteLine("Usage: ScreenViewer.Agent.exe --make-unattended-hash <password>");
                return;
            }

            try
            {
                var hash = PasswordHashing.HashPassword(raw);
                Console.WriteLine();
                Console.WriteLine(hash);
                Console.WriteLine("Set this in enterprise config as DefaultUnattendedPasswordHash.");
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine($"Failed to generate hash: {ex.Message}");
            }
            return;
        }

        // The helper runs and returns without loading configuration or taking any instance mutex.
        if (uacElevateSessionIndex >= 0)
        {
            RunUacElevationHelper(GetIntArgument(args, "--wait-for-pid"));
            return;
        }

        // Auto-detection applies only outside session 0 when --session was not given; any
        // exception in the checks leaves session mode off.
        if (!isSessionMode && Process.GetCurrentProcess().SessionId != 0)
        {
            try
            {
                // First confirm a service is actually running; this avoids assuming every
                // non-service instance belongs to an interactive user session.
                if (IsServiceInstanceRunning())
                {
                    isSessionMode = true;
                    autoSessionDetected = true;
                }
                else
                {
                    // Fall back to mutex state in case the process check is inconclusive.
                    const string globalMutexName = "Global\\ScreenViewer.Agent.SingleInstance";
                    // Only whether the mutex can be opened matters; the handle is disposed at
                    // once, and the name matches the global name used in TryAcquireInstanceMutex.
                    if (System.Threading.Mutex.TryOpenExisting(globalMutexName, out var servicePresentMutex))
                    {
                        servicePresentMutex.Dispose();
                        isSessionMode = true;
                        autoSessionDetected = true;
                    }
                }
            }
            catch { }
        }

        BootstrapLogger.Write("BOOT", $"flags service={isServiceMode} gui={isGuiMode} session={isSessionMode} console={isConsoleMode} interactive={Environment.UserInteractive}");

        // Load configuration before determining the runtime mode
        var configManager = new Configuration.ConfigurationManager();
        // Configuration is needed before the mode decision because DetermineRuntimeMode falls back
        // on RunAsService and AllowGuiAccess when no mode flag is given.
        var config = await configManager.LoadConfigurationAsync();

        var runtimeMode = DetermineRuntimeMode(isServiceMode, isGuiMode, isConsoleMode, isSessionMode, config, Environment.UserInteractive);
        BootstrapLogger.Write("BOOT", $"runtimeMode={runtimeMode} allowGui={config.AllowGuiAccess} runAsServiceCfg={config.RunAsService}");

        // Failure means another instance holds the relevant mutex or it could not be created; Main
        // then exits without starting anything.
        if (!TryAcquireInstanceMutex(isSessionMode, sessionRole))
        {
            BootstrapLogger.Write("BOOT", "mutex acquisition failed; exiting");
            return;
        }

        // Check if we need to elevate (GUI mode or not running as service)
        if (runtimeMode != RuntimeMode.Service && runtimeMode != RuntimeMode.Session && !IsRunningAsAdministrator())
        {
            try
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName
                              ?? System.Windows.Forms.Application.ExecutablePath;
                // The returned bundle and temp directories are logged for diagnosis before the
                // elevated start.
                var (bundleDir, tempDir) = UserSessionLauncher.ApplySafeShellLaunchEnvironment();
                BootstrapLogger.Write("BOOT", $"Prepared safe shell environment for startup elevation. bundle={bundleDir} temp={tempDir}");

                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // Each argument is quoted as it needs, so a value with spaces reaches the copy whole.
                foreach (var arg in args)
                {
                    psi.ArgumentList.Add(arg);
                }
                // Verb "runas" with shell execute raises the UAC prompt; a decline surfaces as an
                // exception caught below.
                Process.Start(psi);
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Startup] Elevation declined or failed: {ex.Message}. You may not be able to control elevated windows.");
            }
        }

        if (runtimeMode == RuntimeMode.GUI)
        {
            // After the awaits above Main may go on on a pool (MTA) thread, so the form loop gets
            // an STA thread of its own.
            var guiThread = new System.Threading.Thread(() => RunGuiMode(args, config));
            guiThread.SetApartmentState(System.Threading.ApartmentState.STA);
            guiThread.Start();
            // Join blocks Main until the form loop ends, so the process stays alive for the life
            // of the GUI.
            guiThread.Join();
        }
        else
        {
            await RunServiceMode(args, config, runtimeMode, runtimeMode == RuntimeMode.Console, autoSessionDetected, new AgentRuntimeContext(sessionRole));
        }
    }

    /// <summary>
    /// Any failure to read the current token counts as not administrator, which leads GUI and
    /// Console runs to attempt elevation.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Flags win in the order service, GUI, session, console; then configuration decides. For
    /// example, with no flags, RunAsService=true and AllowGuiAccess=true match neither config rule,
    /// so a non-interactive process gets Service and an interactive one Console.
    /// </summary>
    private static RuntimeMode DetermineRuntimeMode(
        bool forceService,
        bool forceGui,
        bool forceConsole,
        bool forceSession,
        EnterpriseConfiguration config,
        bool isInteractive)
    {
        if (forceService)
        {
            return RuntimeMode.Service;
        }

        if (forceGui)
        {
            return RuntimeMode.GUI;
        }

        if (forceSession)
        {
            return RuntimeMode.Session;
        }

        if (forceConsole)
        {
            return RuntimeMode.Console;
        }

        if (config.RunAsService && !config.AllowGuiAccess)
        {
            return RuntimeMode.Service;
        }

        if (!config.RunAsService && config.AllowGuiAccess)
        {
            return RuntimeMode.GUI;
        }

        if (!isInteractive)
        {
            return RuntimeMode.Service;
        }

        return RuntimeMode.Console;
    }

    /// <summary>
    /// Runs the form loop on the calling STA thread; it returns only after the form closes. The
    /// instance mutex is not released here.
    /// </summary>
    private static Task RunGuiMode(string[] args, EnterpriseConfiguration config)
    {
        LoggingBootstrap.Initialize("Agent", Serilog.Events.LogEventLevel.Information);

        Log.Information("ScreenViewer Agent starting in GUI mode");

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Run GUI
        var form = new AgentGuiForm(config);
        Application.Run(form);

        // Everything above is synchronous; the returned task is discarded by the thread lambda in
        // Main.
        return Task.CompletedTask;
    }

    private static async Task RunServiceMode(
        string[] args,
        EnterpriseConfiguration config,
        RuntimeMode runtimeMode,
        bool isConsole,
        bool autoSessionDetected,
        AgentRuntimeContext runtimeContext)
    {
        var builder = Host.CreateApplicationBuilder(args);

        LoggingBootstrap.Initialize(
            "Agent",
            isConsole ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information,
            isConsole);

        // Default providers are removed so log output goes only through Serilog; dispose: false
        // leaves the static Serilog logger alive for the Log.CloseAndFlush call in the finally
        // block.
        builder.Logging.ClearProviders();
        builder.Services.AddLogging(lb => lb.AddSerilog(dispose: false));

        // Configure as Windows Service
        if (runtimeMode == RuntimeMode.Service)
        {
            // Service registration is added only in Service mode; Session mode instead adds
            // ServicePresenceMonitor as a hosted service.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "ScreenViewer Agent";
            });
        }
        else if (runtimeMode == RuntimeMode.Session)
        {
            builder.Services.AddHostedService<ServicePresenceMonitor>();
        }

        // Add agent services
        builder.Services.AddScreenViewerAgentServices(config, Environment.UserInteractive, runtimeMode == RuntimeMode.Service, runtimeContext);
        builder.Services.AddSingleton<IAgentTokenProvider, AgentTokenProvider>();

        var host = builder.Build();

        if (runtimeMode == RuntimeMode.Console)
        {
            Log.Information("ScreenViewer Agent starting in console mode BrokerUrl={BrokerUrl} CompanyId={CompanyId}", config.BrokerUrl, config.CompanyId);
            Console.WriteLine("Press Ctrl+C to stop");
        }
        else if (runtimeMode == RuntimeMode.Session)
        {
            if (autoSessionDetected)
            {
                Log.Information("Session mode auto-enabled because a service instance is already running.");
            }

            Log.Information("ScreenViewer Agent starting in user-session mode BrokerUrl={BrokerUrl} CompanyId={CompanyId}", config.BrokerUrl, config.CompanyId);
        }
        else
        {
            Log.Information("ScreenViewer Agent starting in service mode BrokerUrl={BrokerUrl} CompanyId={CompanyId}", config.BrokerUrl, config.CompanyId);
        }

        try
        {
            // Blocks until the host stops; the finally block runs on normal stop and on exceptions
            // alike.
            await host.RunAsync();
        }
        finally
        {
            Log.Information("ScreenViewer Agent shutting down");
            // Logs are flushed before the mutex is released and disposed.
            Log.CloseAndFlush();

            // ReleaseMutex throws ApplicationException when the calling thread is not the owner,
            // which can happen here after awaits; such failures are ignored, and the handle is
            // still disposed below.
            if (_ownsInstanceMutex && _singleInstanceMutex is not null)
            {
                try
                {
                    _singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // Ignore release failures during process shutdown.
                }
                catch (System.Threading.SynchronizationLockException)
                {
                    // Ignore if another wait/release has already transitioned ownership.
                }
            }

            // Disposed and reset whether or not it was owned, leaving both static fields cleared.
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
            _ownsInstanceMutex = false;
        }
    }

    /// <summary>
    /// Writes to standard output without attaching a console, unlike the hash command path.
    /// </summary>
    private static void ShowHelp()
    {
        Console.WriteLine("ScreenViewer Agent - Enterprise Remote Support");
        Console.WriteLine();
        Console.WriteLine("Usage: ScreenViewer.Agent.exe [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --service, -s     Run as Windows service");
        Console.WriteLine("  --gui, -g         Run in GUI mode with system tray");
        Console.WriteLine("  --console         Run in console mode (for debugging)");
        Console.WriteLine("  --debug           Enable debug logging");
        Console.WriteLine("  --session         Run in active user session (internal helper)");
        Console.WriteLine("  --session-role <user|elevated>   Internal helper role for service-launched session agents");
        Console.WriteLine("  --make-unattended-hash <password>   Generate a PBKDF2 hash for DefaultUnattendedPasswordHash");
        Console.WriteLine("  --uac-elevate-session   Trigger a UAC prompt to elevate the session helper");
        Console.WriteLine("  --help, -h        Show this help message");
        Console.WriteLine();
        Console.WriteLine("Configuration:");
        Console.WriteLine("  Configuration is loaded from (in priority order):");
        Console.WriteLine("  1. Command line arguments");
        Console.WriteLine("  2. Environment variables (SCREENVIEWER_*)");
        Console.WriteLine("  3. Registry (HKLM\\SOFTWARE\\ScreenViewer\\Agent)");
        Console.WriteLine("  4. Machine config file (C:\\ProgramData\\ScreenViewer\\agent-config.json)");
        Console.WriteLine("  5. User config file (%APPDATA%\\ScreenViewer\\settings.json)");
        Console.WriteLine();
        Console.WriteLine("Examples:");
        Console.WriteLine("  ScreenViewer.Agent.exe --gui");
        Console.WriteLine("  ScreenViewer.Agent.exe --service");
        Console.WriteLine("  ScreenViewer.Agent.exe --console --debug");
    }

    /// <summary>
    /// The name matches ignoring case and the value is the next argument. For example,
    /// "--wait-for-pid 1234" gives 1234, while "--wait-for-pid abc", or the flag given last, gives
    /// null.
    /// </summary>
    private static int? GetIntArgument(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length)
        {
            return null;
        }

        return int.TryParse(args[index + 1], out var value) ? value : null;
    }

    /// <summary>
    /// Optionally waits for another process to exit, then writes a PowerShell wrapper script and
    /// starts it elevated; that script launches this executable with "--session --session-role
    /// elevated".
    /// </summary>
    private static void RunUacElevationHelper(int? waitForPid)
    {
        try
        {
            if (waitForPid.HasValue)
            {
                try
                {
                    using var process = Process.GetProcessById(waitForPid.Value);
                    // Returns on exit or after 30 seconds, whichever comes first; a missing
                    // process throws and is ignored, and either way the helper goes on.
                    process.WaitForExit(30_000);
                }
                catch
                {
                }
            }

            var exePath = Process.GetCurrentProcess().MainModule?.FileName
                          ?? System.Windows.Forms.Application.ExecutablePath;
            // The working directory is the executable's folder, falling back to the current
            // directory.
            var workDir = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;
            var (bundleDir, tempDir) = UserSessionLauncher.ApplySafeShellLaunchEnvironment();
            BootstrapLogger.Write("UAC", $"Prepared safe shell environment for session elevation. bundle={bundleDir} temp={tempDir}");
            var scriptPath = CreateUacLaunchScript(exePath, workDir, bundleDir, tempDir);

            // The UAC prompt is raised for PowerShell itself; the hidden window and -File make it
            // run the generated script quietly.
            var psi = new ProcessStartInfo
            {
                FileName = GetPowerShellExecutablePath(),
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = workDir
            };

            Process.Start(psi);
            BootstrapLogger.Write("UAC", $"UAC prompt started for session elevation via wrapper script {scriptPath}.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            BootstrapLogger.Write("UAC", "UAC prompt canceled by user.");
        }
        catch (Exception ex)
        {
            BootstrapLogger.RecordException("UAC", ex);
        }
    }

    /// <summary>
    /// Ensures tempDir exists, then writes the script under a fresh GUID in "N" format (32 hex
    /// digits without hyphens) so concurrent helpers do not overwrite each other. The wrapper's log
    /// file sits beside it with a .log extension, and the script is encoded as UTF-8 without a
    /// byte-order mark.
    /// </summary>
    private static string CreateUacLaunchScript(string exePath, string workDir, string bundleDir, string tempDir)
    {
        Directory.CreateDirectory(tempDir);

        var scriptPath = Path.Combine(tempDir, $"uac-launch-{Guid.NewGuid():N}.ps1");
        var logPath = Path.ChangeExtension(scriptPath, ".log");

        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // This process's Windows folder and PATH are captured so the elevated script can set the
        // same values for the agent it starts.
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

        var script = BuildUacLaunchScript(exePath, workDir, bundleDir, tempDir, systemRoot, pathValue, logPath);

        File.WriteAllText(scriptPath, script, new UTF8Encoding(false));
        return scriptPath;
    }

    private static string BuildUacLaunchScript(
        string exePath,
        string workDir,
        string bundleDir,
        string tempDir,
        string systemRoot,
        string pathValue,
        string logPath)
    {
        // Every embedded value becomes a single-quoted PowerShell literal with quotes doubled, so
        // no expansion happens inside it; for example C:\it's becomes 'C:\it''s'.
        static string Quote(string value) => "'" + EscapePowerShellSingleQuotedString(value) + "'";

        var script = new StringBuilder();
        // Stop makes any failing cmdlet end the script instead of continuing.
        script.AppendLine("$ErrorActionPreference = 'Stop'");
        script.AppendLine($"$logPath = {Quote(logPath)}");
        script.AppendLine("\"[$(Get-Date -Format o)] UAC wrapper started.\" | Out-File -FilePath $logPath -Append -Encoding utf8");
        script.AppendLine("Start-Sleep -Milliseconds 900");
        script.AppendLine($"$env:DOTNET_BUNDLE_EXTRACT_BASE_DIR = {Quote(bundleDir)}");
        script.AppendLine($"$env:TEMP = {Quote(tempDir)}");
        script.AppendLine($"$env:TMP = {Quote(tempDir)}");

        // SystemRoot and windir are set only when the Windows folder was found, and PATH only when
        // it is non-blank.
        if (!string.IsNullOrWhiteSpace(systemRoot))
        {
            script.AppendLine($"$env:SystemRoot = {Quote(systemRoot)}");
            script.AppendLine($"$env:windir = {Quote(systemRoot)}");
        }

        if (!string.IsNullOrWhiteSpace(pathValue))
        {
            script.AppendLine($"$env:PATH = {Quote(pathValue)}");
        }

        script.AppendLine($"$exePath = {Quote(exePath)}");
        script.AppendLine($"$workDir = {Quote(workDir)}");
        script.AppendLine("\"[$(Get-Date -Format o)] Starting elevated session agent: $exePath\" | Out-File -FilePath $logPath -Append -Encoding utf8");
        // The fixed arguments send the started copy down the session path with the elevated role,
        // which selects that role's session mutex.
        script.AppendLine("$proc = Start-Process -FilePath $exePath -ArgumentList '--session --session-role elevated' -WorkingDirectory $workDir -WindowStyle Hidden -PassThru");
        script.AppendLine("Start-Sleep -Milliseconds 500");
        // After 500 ms the script logs either the exit code or "running"; both branches exit 0, so
        // the script's exit code does not reflect the agent's outcome.
        script.AppendLine("$exitCode = if ($proc.HasExited) { $proc.ExitCode } else { 'running' }");
        script.AppendLine("\"[$(Get-Date -Format o)] Wrapper finished. HasExited=$($proc.HasExited) ExitCode=$exitCode\" | Out-File -FilePath $logPath -Append -Encoding utf8");
        script.AppendLine("if ($proc -and -not $proc.HasExited) { exit 0 }");
        script.AppendLine("exit 0");

        return script.ToString();
    }

    /// <summary>
    /// Prefers the full path under the Windows folder; the bare name is left to the shell's search
    /// path.
    /// </summary>
    private static string GetPowerShellExecutablePath()
    {
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrWhiteSpace(windowsDir))
        {
            var candidate = Path.Combine(windowsDir, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return "powershell.exe";
    }

    /// <summary>
    /// Null becomes an empty string, which Quote turns into ''.
    /// </summary>
    private static string EscapePowerShellSingleQuotedString(string? value)
    {
        return (value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal);
    }

    /// <summary>
    /// Session processes use only the per-session mutex. Others outside session 0 also use it when
    /// the global mutex exists or cannot be opened. Otherwise the global mutex is tried first. For
    /// example, a non-session launch in session 2 while the global mutex is held ends on the
    /// per-session mutex, while the same case in session 0 returns false.
    /// </summary>
    private static bool TryAcquireInstanceMutex(bool isSessionMode, AgentSessionRole sessionRole)
    {
        var sessionId = (uint)Process.GetCurrentProcess().SessionId;
        var sessionMutexName = UserSessionLauncher.GetSessionMutexName(sessionId, sessionRole);
        const string globalMutexName = @"Global\ScreenViewer.Agent.SingleInstance";

        // Session-hosted processes only need per-session isolation.
        if (isSessionMode)
        {
            return TryAcquireMutex(sessionMutexName, runAsSession: true);
        }

        // Launched from another user's session: if enterprise service mutex exists (or is
        // inaccessible from another integrity context), always run in session mode.
        if (sessionId != 0 && IsGlobalMutexPresentOrInaccessible(globalMutexName))
        {
            return TryAcquireMutex(sessionMutexName, runAsSession: true);
        }

        // Try global mutex first (prevents multiple service instances)
        if (TryAcquireMutex(globalMutexName, runAsSession: false))
        {
            return true;
        }

        // If global mutex is already held, there is usually an enterprise service instance.
        // Outside session 0, fall back to the per-session mutex.
        return sessionId != 0 && TryAcquireMutex(sessionMutexName, runAsSession: true);
    }

    /// <summary>
    /// Requests initial ownership of a named mutex. Ownership is granted only when createdNew is
    /// true, meaning this process created it. An existing mutex has its handle disposed and the
    /// fields cleared before the user is told. Construction errors return false without any
    /// message.
    /// </summary>
    private static bool TryAcquireMutex(string name, bool runAsSession)
    {
        try
        {
            _singleInstanceMutex = new System.Threading.Mutex(true, name, out var createdNew);
            if (createdNew)
            {
                _ownsInstanceMutex = true;
                return true;
            }
        }
        catch
        {
            _ownsInstanceMutex = false;
            try { _singleInstanceMutex?.Dispose(); } catch { }
            _singleInstanceMutex = null;
            return false;
        }

        _ownsInstanceMutex = false;
        try { _singleInstanceMutex?.Dispose(); } catch { }
        _singleInstanceMutex = null;

        // A message box appears only for a global-mutex attempt in an interactive process; session
        // attempts and non-interactive runs get a console line instead.
        if (!runAsSession && Environment.UserInteractive)
        {
            System.Windows.Forms.MessageBox.Show(
                "ScreenViewer Agent is already running on this system.\r\n\r\n" +
                "Only one instance can run at a time to prevent conflicts with screen capture and input injection.",
                "Agent Already Running",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        else
        {
            Console.WriteLine("[Agent] Another instance is already running. Exiting.");
        }

        return false;
    }

    /// <summary>
    /// An existing mutex returns true, and so does UnauthorizedAccessException, since denied access
    /// still means the mutex exists; any other failure counts as absent.
    /// </summary>
    private static bool IsGlobalMutexPresentOrInaccessible(string name)
    {
        try
        {
            if (System.Threading.Mutex.TryOpenExisting(name, out var existing))
            {
                existing.Dispose();
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch
        {
            // Treat any other failure as mutex not present.
        }

        return false;
    }

    /// <summary>
    /// True when another process with the same name runs in session 0; the current process is
    /// skipped by id, and enumeration errors give false.
    /// </summary>
    private static bool IsServiceInstanceRunning()
    {
        try
        {
            var current = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(current.ProcessName);
            foreach (var process in processes)
            {
                if (process.Id == current.Id)
                {
                    continue;
                }

                // Service mode is session 0 (non-interactive). Another process with the same name
                // in session 0 indicates a running service instance.
                if (process.SessionId == 0)
                {
                    return true;
                }
            }
        }
        catch
        {
            // Ignore process enumeration failures and fall back to other checks.
        }

        return false;
    }
}

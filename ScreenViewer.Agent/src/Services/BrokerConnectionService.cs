/*
 * Maintains the agent's SignalR connection to the broker. ConnectAsync checks the configured
 * server URL and obtains an access token. It then builds a hub connection to /hubs/agent, attaches
 * handlers and reconnect/close callbacks, and starts it; if the configured URL was http and the
 * https upgrade fails, it retries once over http. SafeDisposeConnectionAsync tears down all
 * connection-scoped state together: the hub connection, its file transfer hosts, pending consent
 * requests, RDP tunnel channels and the instance id. Each rebuild in ConnectAsync and
 * DisconnectAsync goes through it. Management commands are de-duplicated by id and run as
 * background tasks gated by per-lane semaphores.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent;
using Microsoft.AspNetCore.Http.Connections.Client;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Core.Models;
using ScreenViewer.Agent.Core.Services;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Service responsible for connecting to the broker server and maintaining connection.
/// </summary>
public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    #region Native Methods P/Invoke

    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    private const uint TokenQuery = 0x0008;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);

    /// <summary>
    /// Reads the timeout from configuration on each call. Zero or negative minutes yield
    /// TimeSpan.Zero, and other values are clamped to 1..1440 minutes, so 2000 becomes 1440. If
    /// reading the configuration throws, a ten-minute default is returned instead.
    /// </summary>
    private TimeSpan GetShellIdleTimeout()
    {
        try
        {
            var cfg = _configService.GetConfiguration();
            var minutes = cfg.ShellIdleTimeoutMinutes;
            // Checked before the clamp, because clamping alone would lift 0 or -5 to one minute
            // and lose the zero result.
            if (minutes <= 0) return TimeSpan.Zero;
            minutes = Math.Clamp(minutes, 1, 1440);
            return TimeSpan.FromMinutes(minutes);
        }
        catch { return TimeSpan.FromMinutes(10); }
    }

    #endregion

    /// <summary>
    /// Resolves the debug log path once per process: a Logs folder under the machine-wide
    /// application data folder, created if needed. If that path cannot be built or created, the log
    /// goes to the temp directory, so _agentDebugLogPath is assigned on both branches before
    /// DebugFile can use it.
    /// </summary>
    static BrokerConnectionService()
    {
        try
        {
            var logRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScreenViewer", "Logs");
            Directory.CreateDirectory(logRoot);
            _agentDebugLogPath = Path.Combine(logRoot, "ScreenViewer-Agent-Debug.log");
        }
        catch
        {
            _agentDebugLogPath = Path.Combine(Path.GetTempPath(), "ScreenViewer-Agent-Debug.log");
        }
    }

    /// <summary>
    /// Writes one line stamped with local time to millisecond precision through LogFileLimiter. It
    /// passes 5242880 bytes (5 MiB) and 2097152 bytes (2 MiB) as the limiter's limits. Any failure
    /// is swallowed so that debug logging cannot break the caller.
    /// </summary>
    private static void DebugFile(string msg)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [AGENT] {msg}\r\n";
            ScreenViewer.Agent.Infrastructure.LogFileLimiter.AppendLine(_agentDebugLogPath, line, 5242880, 2097152);
        }
        catch { }
    }
    private DateTime _lastAssetInventoryStart;
    private DateTime _lastAssetInventorySuccess;

    private readonly ILogger<BrokerConnectionService> _logger;
    private readonly IAgentConfigurationService _configService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly ScreenViewer.Agent.Infrastructure.AgentRuntimeContext _runtimeContext;
    /// <summary>
    /// Current hub connection: replaced on each connection attempt and nulled by
    /// SafeDisposeConnectionAsync. IsConnected therefore reads false both when there is no
    /// connection and when it is not in the Connected state.
    /// </summary>
    private HubConnection? _connection;
    private static readonly string _agentDebugLogPath;
    /// <summary>
    /// These three hosts belong to the current connection; SafeDisposeConnectionAsync disposes and
    /// clears all of them before it stops the hub connection.
    /// </summary>
    private ScreenViewer.Agent.Core.Services.FileDownloadSender? _fileDownloads;
    private ScreenViewer.Agent.Core.Services.FileUploadConnectionLifetime? _fileUploads;
    private ScreenViewer.Agent.Core.Services.FileSystemOperationHost? _fileOperations;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public event Func<ConnectRequest, Task>? OnConnectionRequest;
    public event Func<InputEvent, Task>? OnInputEvent;
    public event Func<FileTransferRequest, Task>? OnFileTransferRequest;
    public event Func<ClipboardData, Task>? OnClipboardSync;

    // Track clipboard monitoring state
    private bool _clipboardMonitorRunning = false;
    /// <summary>
    /// Guards _clipboardMonitorRunning. The Reconnected handler stops clipboard monitoring and then
    /// clears the flag under this lock, so a viewer that reconnects can start monitoring again.
    /// </summary>
    private readonly object _clipLock = new();
    /// <summary>
    /// Admits one asset inventory run at a time, with an initial and maximum count of 1.
    /// </summary>
    private readonly SemaphoreSlim _assetInventoryGate = new(1, 1);
    /// <summary>
    /// Reset to Guid.Empty whenever the connection is disposed.
    /// </summary>
    private Guid _currentConnectionInstanceId = Guid.Empty;   // Diagnostic correlation
    /// <summary>
    /// Cleared on Reconnecting, on Closed and in every SafeDisposeConnectionAsync call, so consent
    /// requests from one connection are dropped before the next one is used.
    /// </summary>
    private readonly ScreenViewer.Agent.Core.Services.PendingConsentRequests _pendingConsentRequests = new();
    private readonly ConcurrentDictionary<string, ShellState> _shells = new();
    private readonly ConcurrentDictionary<string, AiShellExecutionState> _aiShellExecCancellations = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, AiShellUploadState> _aiShellUploads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each management command id to the UTC time it was first seen. Keys compare
    /// case-insensitively, so "ABC" and "abc" count as the same command. Old entries are pruned by
    /// age once the count reaches SeenManagementCommandIdsPruneThreshold.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _seenManagementCommandIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Execution lanes: read-only work may run four at a time, while mutating and installer work
    /// each run one at a time. QueueManagementWork picks the semaphore by lane.
    /// </summary>
    private readonly SemaphoreSlim _readOnlyManagementLane = new(4, 4);
    private readonly SemaphoreSlim _mutatingManagementLane = new(1, 1);
    private readonly SemaphoreSlim _installerManagementLane = new(1, 1);
    private readonly WindowsUpdateScheduleStore _updateScheduleStore;
    private readonly WindowsUpdateScheduleCommands _updateScheduleCommands;
    private readonly WindowsUpdateInstallationCoordinator _updateInstallCoordinator;
    private readonly string _onlineWindowsUpdateStatePath;
    /// <summary>
    /// Open tunnel channels keyed case-insensitively by id; SafeDisposeConnectionAsync closes them
    /// before it stops the hub connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, RdpTunnelChannelState> _rdpTunnelChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly ScreenFrameTransport _screenFrameTransport = new();
    /// <summary>
    /// Cleared when a connection is disposed, since it describes the connection being torn down.
    /// </summary>
    private bool _inputHandlersRegistered;
    private const string MicrosoftUpdateServiceId = "7971f918-a847-4430-9279-4a52d1efe18d";
    /// <summary>
    /// Static, so every instance in the process shares this single-holder gate.
    /// </summary>
    private static readonly SemaphoreSlim _onlineWindowsUpdateLock = new(1, 1);
    private int _scheduleMonitorRunning;
    /// <summary>
    /// Below this many entries, pruning returns at once and skips the scan.
    /// </summary>
    private const int SeenManagementCommandIdsPruneThreshold = 512;

    /// <summary>
    /// Creates the machine-wide agent state folder first, then builds the update schedule objects
    /// and recovers any WSUS policy override. Construction therefore does file system work and can
    /// throw if the folder cannot be created.
    /// </summary>
    public BrokerConnectionService(
        ILogger<BrokerConnectionService> logger,
        IAgentConfigurationService configService,
        IServiceProvider serviceProvider,
        IAgentTokenProvider tokenProvider,
        ScreenViewer.Agent.Infrastructure.AgentRuntimeContext runtimeContext)
    {
        _logger = logger;
        _configService = configService;
        _serviceProvider = serviceProvider;
        _tokenProvider = tokenProvider;
        _runtimeContext = runtimeContext;
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScreenViewer", "Agent");
        Directory.CreateDirectory(stateRoot);
        // One machine store instance is shared by the schedule commands and the installation
        // coordinator created next.
        _updateScheduleStore = WindowsUpdateScheduleStore.CreateMachineStore();
        _updateScheduleCommands = new WindowsUpdateScheduleCommands(_updateScheduleStore, IsCurrentProcessElevated, _logger);
        _updateInstallCoordinator = new WindowsUpdateInstallationCoordinator(_updateScheduleStore);
        _onlineWindowsUpdateStatePath = Path.Combine(stateRoot, "windows-update-online-override.json");
        // Runs last, after the state path and the update objects are assigned.
        TryRecoverWsusPolicyOverride();
    }

    /// <summary>
    /// Only https URLs get a custom certificate check. The handler factory installs a callback that
    /// defers to AgentTlsValidation, passing the configuration service, the logger and the hub URL
    /// as the fallback URI. Plain http URLs return early and leave the options untouched.
    /// </summary>
    private void ApplyHttpsValidationIfNeeded(HttpConnectionOptions options, string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return;

        var fallbackUri = new Uri(url);
        options.HttpMessageHandlerFactory = handler =>
        {
            // Only an HttpClientHandler receives the callback; any other handler type is returned
            // as it came.
            if (handler is HttpClientHandler httpHandler)
            {
                httpHandler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                    AgentTlsValidation.Validate(message, cert, chain, errors, _configService, _logger, fallbackUri);
            }
            return handler;
        };
    }

    /// <summary>
    /// Each call creates a new HttpClient with a 15-second request timeout; the caller owns and
    /// disposes it.
    /// </summary>
    private static HttpClient CreateHttpClient(AgentConfiguration cfg)
    {
        return new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Adds the broker certificate to a configured X509 store only when
    /// AutoInstallBrokerCertificate is on. A null certificate, or the setting being off, returns
    /// without touching any store.
    /// </summary>
    private void TryInstallServerCertificate(X509Certificate2 cert, AgentConfiguration cfg)
    {
        try
        {
            if (cert == null)
            {
                return;
            }

            if (!cfg.AutoInstallBrokerCertificate)
            {
                return;
            }

            // Store and location come from configuration as strings. Blank values default here,
            // and a name that fails the case-insensitive parse below, such as "Rooot", also falls
            // back to Root or LocalMachine.
            var store = cfg.CertificateInstallStore;
            if (string.IsNullOrWhiteSpace(store)) store = "Root"; // default trusted root store

            var loc = cfg.CertificateInstallLocation;
            if (string.IsNullOrWhiteSpace(loc)) loc = "LocalMachine"; // use LocalMachine for services

            if (!Enum.TryParse<StoreName>(store, true, out var storeName))
            {
                storeName = StoreName.Root;
            }

            if (!Enum.TryParse<StoreLocation>(loc, true, out var location))
            {
                location = StoreLocation.LocalMachine;
            }

            using var x509Store = new X509Store(storeName, location);
            // ReadWrite is required for Add. Failing to open a LocalMachine store without enough
            // rights surfaces as the CryptographicException handled below.
            x509Store.Open(OpenFlags.ReadWrite);

            // Searches by thumbprint with validOnly false, so an expired or untrusted copy already
            // in the store still counts and the certificate is not added twice.
            var existing = x509Store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, validOnly: false);
            if (existing == null || existing.Count == 0)
            {
                x509Store.Add(cert);
                _logger.LogInformation("Installed broker certificate to {Location}/{Store} with thumbprint {Thumb}", location, storeName, cert.Thumbprint);
            }
        }
        catch (CryptographicException ce)
        {
            _logger.LogWarning(ce, "Failed to install broker certificate (likely permissions). You can pre-trust it in {0}/{1} store.", cfg.CertificateInstallLocation, cfg.CertificateInstallStore);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TryInstallServerCertificate unexpected error");
        }
    }

    /// <summary>
    /// Reads configuration, then obtains a token, then reads configuration again because ClientId
    /// is expected to be filled in during token acquisition. Any exception is logged with its type
    /// and inner exception, then rethrown to the caller.
    /// </summary>
    public async Task ConnectAsync()
    {
        try
        {
            {
                _logger.LogInformation("[BrokerConnectionService] Enter ConnectAsync()");

                // Get configuration (refresh config in case it changed)
                var config = _configService.GetConfiguration();
                // The URL from this first read is the one used to build the hub URL, even after
                // configuration is read again.
                var serverUrl = config.ServerUrl;

                _logger.LogInformation("Attempting to connect with config - ServerUrl: {ServerUrl}, ClientId: {ClientId}",
                    serverUrl, config.ClientId ?? "NULL (broker will assign)");

                // Validate configuration before attempting any token exchange or transport setup.
                if (string.IsNullOrWhiteSpace(serverUrl))
                {
                    _logger.LogError("Server URL not configured. Configure SERVER_URL/BrokerUrl before starting the agent.");
                    throw new InvalidOperationException("Server URL not configured. Configure SERVER_URL/BrokerUrl before starting the agent.");
                }

                // Acquire agent JWT token via automatic token provider
                var accessToken = await _tokenProvider.GetAccessTokenAsync();
                if (string.IsNullOrEmpty(accessToken))
                {
                    _logger.LogError("Failed to obtain access token from broker");
                    throw new InvalidOperationException("Failed to obtain access token from broker. Check broker reachability, TLS/proxy settings, and provisioning key/device secret validity.");
                }

                // Ensure we have a non-empty ClientId after token acquisition
                config = _configService.GetConfiguration();
                if (string.IsNullOrEmpty(config.ClientId))
                {
                    _logger.LogError("Broker did not assign ClientId");
                    throw new InvalidOperationException("Broker did not assign ClientId");
                }

                _logger.LogInformation("Using ClientId: {ClientId}", config.ClientId);

                // Build SignalR hub URL using provided server base URL (avoid stale config)
                var baseServerUrl = serverUrl.TrimEnd('/');
                var hubUrl = $"{baseServerUrl}/hubs/agent";

                _logger.LogInformation("Connecting to hub URL: {HubUrl}", hubUrl);

                // Create new connection
                // A connection left from an earlier call goes first, with its file hosts
                await SafeDisposeConnectionAsync();
                _connection = BuildConnection(hubUrl);

                // Set up event handlers for SignalR
                RegisterEventHandlers();

                // Handle connection closed event to trigger reconnection
                Func<Exception?, Task> onReconnecting = (ex) =>
                {
                    _pendingConsentRequests.Clear();
                    try
                    {
                        _logger.LogWarning("Connection lost, attempting to reconnect: {Message}", ex?.Message ?? "Connection interrupted");
                        var cfg = _configService.GetConfiguration();
                        AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
                        {
                            IsConnected = false,
                            Status = "Disconnected - Reconnecting...",
                            ClientId = cfg.ClientId ?? "",
                            SessionPassword = "",
                            ExpiresAt = DateTime.MinValue
                        });
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, "Error in Reconnecting handler");
                    }
                    return Task.CompletedTask;
                };
                _connection.Reconnecting += onReconnecting;

                // On reconnect the agent registers again, since the new connection has a new id.
                // It then reports Ready with the current session password when a session service
                // is registered, and finally stops clipboard monitoring and clears its flag. If
                // registration throws, the error is logged and the status and clipboard steps are
                // skipped.
                Func<string?, Task> onReconnected = async (connectionId) =>
                {
                    try
                    {
                        _logger.LogInformation("Reconnected to broker with new connection ID: {ConnectionId}", connectionId);
                        var config = _configService.GetConfiguration();
                        _logger.LogInformation("Re-registering agent with ClientId: {ClientId}", config.ClientId);

                        // Re-register with the broker after reconnection
                        await RegisterAgentAsync();
                        _logger.LogInformation("Agent re-registered successfully after reconnection");

                        // Mark as ready again
                        var sessionService = _serviceProvider.GetService<ISessionService>();
                        var currentSession = sessionService?.GetCurrentSessionPassword();

                        AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
                        {
                            IsConnected = true,
                            Status = "Ready - Waiting for Connection",
                            ClientId = config.ClientId ?? "",
                            SessionPassword = currentSession?.Password ?? "",
                            ExpiresAt = currentSession?.ExpiresAt ?? DateTime.MinValue
                        });

                        // Reset clipboard monitoring state so we can re-hook if a viewer reconnects
                        try
                        {
                            var clip = _serviceProvider.GetService<IClipboardService>();
                            clip?.StopMonitoring(); // guarantee clean stop before allowing new start
                            lock (_clipLock) _clipboardMonitorRunning = false;
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to re-register agent after reconnection");
                    }
                };
                _connection.Reconnected += onReconnected;

                // Clears pending consents, reports a disconnected status, then stops the session
                // service if one is registered. Errors are logged rather than thrown, because this
                // runs as an event callback.
                Func<Exception?, Task> onClosed = async (ex) =>
                {
                    _pendingConsentRequests.Clear();
                    try
                    {
                        _logger.LogWarning("Connection to broker closed: {Message}", ex?.Message ?? "Normal disconnect");
                        var cfg = _configService.GetConfiguration();
                        AgentWorker.RaiseStatusChanged(new AgentStatusEventArgs
                        {
                            IsConnected = false,
                            Status = "Disconnected - Reconnecting...",
                            ClientId = cfg.ClientId ?? "",
                            SessionPassword = "",
                            ExpiresAt = DateTime.MinValue
                        });

                        // Stop any active capture session cleanly
                        var sessionService = _serviceProvider.GetService<ISessionService>();
                        if (sessionService != null)
                        {
                            await sessionService.StopAsync();
                            _logger.LogInformation("SessionService stopped due to broker connection close");
                        }
                    }
                    catch (Exception exStop)
                    {
                        _logger.LogError(exStop, "Error stopping session after broker connection closed");
                    }
                };
                _connection.Closed += onClosed;

                // Prefer HTTPS: an http:// hub URL is upgraded before the first attempt
                var primaryUrl = hubUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? hubUrl.Replace("http://", "https://")
                    : hubUrl;
                if (primaryUrl != hubUrl)
                {
                    await SafeDisposeConnectionAsync();
                    _tokenProvider.Invalidate();
                    _connection = BuildConnection(primaryUrl);
                    RegisterEventHandlers();
                    _connection.Reconnecting += onReconnecting;
                    _connection.Reconnected += onReconnected;
                    _connection.Closed += onClosed;
                }

                // On success the method returns without trying any other URL.
                bool connected = await TryStartAsync(primaryUrl);
                if (connected)
                {
                    _logger.LogInformation("Connected to broker successfully (ConnectAsync end)");
                    return;
                }

                // A configured https:// URL is never downgraded to plain http; only a configured
                // http:// URL, tried as https first, falls back to its own scheme
                if (primaryUrl == hubUrl)
                {
                    throw new InvalidOperationException("Failed to establish SignalR connection after attempts (primary + optional fallback)");
                }

                // Fallback attempt with the other scheme
                var secondaryUrl = primaryUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? primaryUrl.Replace("https://", "http://")
                    : primaryUrl.Replace("http://", "https://");

                _logger.LogInformation("Attempting secondary scheme fallback: {SecondaryUrl}", secondaryUrl);
                // The failed connection is torn down and rebuilt with the same handler set before
                // this second and final attempt. If that attempt also fails, the exception below
                // is thrown.
                await SafeDisposeConnectionAsync();
                _tokenProvider.Invalidate();
                _connection = BuildConnection(secondaryUrl);
                RegisterEventHandlers();
                _connection.Reconnecting += onReconnecting;
                _connection.Reconnected += onReconnected;
                _connection.Closed += onClosed;
                if (await TryStartAsync(secondaryUrl))
                {
                    _logger.LogInformation("Connected via secondary scheme fallback {SecondaryUrl}", secondaryUrl);
                    return;
                }

                throw new InvalidOperationException("Failed to establish SignalR connection after attempts (primary + optional fallback)");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to broker - Exception type: {ExceptionType}, Message: {Message}",
                ex.GetType().Name, ex.Message);

            if (ex.InnerException != null)
            {
                _logger.LogError("Inner exception: {InnerExceptionType} - {InnerMessage}",
                    ex.InnerException.GetType().Name, ex.InnerException.Message);
            }

            throw;
        }
    }

    /// <summary>
    /// Does nothing when there is no connection; otherwise it tears down all connection-scoped
    /// state.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_connection != null)
        {
            await SafeDisposeConnectionAsync().ConfigureAwait(false);
            _logger.LogInformation("Disconnected from broker (InstanceId={InstanceId})", _currentConnectionInstanceId);
        }
    }

    /// <summary>
    /// Tears down state in order: pending consents, the file operation and upload hosts, then the
    /// download sender, disposed asynchronously. If a hub connection exists, its RDP tunnel
    /// channels are closed next, with notifyBrokerOnly true, while the connection is still open;
    /// only then is it stopped and disposed. Nulled fields make repeated calls harmless. A throw in
    /// an early step is caught by the outer handler and skips the steps after it.
    /// </summary>
    private async Task SafeDisposeConnectionAsync()
    {
        _pendingConsentRequests.Clear();
        try
        {
            _fileOperations?.Dispose();
            _fileOperations = null;
            _fileUploads?.Dispose();
            _fileUploads = null;
            if (_fileDownloads is not null)
            {
                await _fileDownloads.DisposeAsync().ConfigureAwait(false);
                _fileDownloads = null;
            }

            if (_connection != null)
            {
                var id = _currentConnectionInstanceId;
                _logger.LogInformation("[ConnDispose] Disposing HubConnection InstanceId={InstanceId}", id);
                await CloseAllRdpTunnelChannelsAsync("Agent connection disposing", notifyBrokerOnly: true).ConfigureAwait(false);
                // StopAsync may throw if already closed; guard
                try { await _connection.StopAsync().ConfigureAwait(false); } catch (Exception ex) { _logger.LogDebug(ex, "StopAsync during dispose"); }
                try { await _connection.DisposeAsync().ConfigureAwait(false); } catch (Exception ex) { _logger.LogDebug(ex, "DisposeAsync error"); }
                _connection = null;
                // Reset so the next connection starts with input handlers unregistered and no
                // instance id.
                _inputHandlersRegistered = false;
                _currentConnectionInstanceId = Guid.Empty;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SafeDisposeConnectionAsync unexpected error");
        }
    }

    /// <summary>
    /// Returns true when the command should run. A blank id cannot be tracked, so it is let
    /// through. Otherwise only the first TryAdd of an id succeeds, so a repeat of a recorded id, in
    /// any letter case, returns false and is logged.
    /// </summary>
    private bool TryBeginManagementCommand(string commandId, string commandName)
    {
        if (string.IsNullOrWhiteSpace(commandId)) return true;

        PruneSeenManagementCommandIds();
        if (_seenManagementCommandIds.TryAdd(commandId, DateTime.UtcNow)) return true;

        _logger.LogWarning("[Agent] Duplicate management command ignored command={CommandName} commandId={CommandId}", commandName, commandId);
        return false;
    }

    /// <summary>
    /// With 512 or more entries, removes ids first seen over 30 minutes ago; ConcurrentDictionary
    /// allows removal while it is being enumerated. Example: 600 entries with 100 older than 30
    /// minutes leave 500. If none are old, nothing is removed, and the scan repeats on each later
    /// call.
    /// </summary>
    private void PruneSeenManagementCommandIds()
    {
        if (_seenManagementCommandIds.Count < SeenManagementCommandIdsPruneThreshold)
            return;

        var cutoff = DateTime.UtcNow.AddMinutes(-30);
        foreach (var pair in _seenManagementCommandIds)
        {
            if (pair.Value < cutoff)
            {
                _seenManagementCommandIds.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>
    /// Returns at once; the work runs on the thread pool after waiting for its lane's semaphore.
    /// Any lane other than Mutating or Installer uses the read-only lane. Exceptions from the work
    /// are logged, not surfaced, and the release in finally keeps a failing command from blocking
    /// its lane.
    /// </summary>
    private void QueueManagementWork(ManagementExecutionLane lane, string commandName, string commandId, Func<Task> work)
    {
        _ = Task.Run(async () =>
        {
            var semaphore = lane switch
            {
                ManagementExecutionLane.Mutating => _mutatingManagementLane,
                ManagementExecutionLane.Installer => _installerManagementLane,
                _ => _readOnlyManagementLane
            };
            await semaphore.WaitAsync();
            // Taken after the semaphore wait, so elapsedMs measures execution only, not time
            // queued behind other work in the same lane.
            var started = DateTime.UtcNow;
            try
            {
                _logger.LogInformation("[Agent] Management work starting lane={Lane} command={CommandName} commandId={CommandId}", lane, commandName, commandId);
                await work();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Agent] Unhandled management work error lane={Lane} command={CommandName} commandId={CommandId}", lane, commandName, commandId);
            }
            finally
            {
                semaphore.Release();
                _logger.LogInformation(
                    "[Agent] Management work finished lane={Lane} command={CommandName} commandId={CommandId} elapsedMs={ElapsedMs}",
                    lane,
                    commandName,
                    commandId,
                    (DateTime.UtcNow - started).TotalMilliseconds);
            }
        });
    }
}

using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Reads the machine's active power plan every few minutes while the broker is connected and posts
/// it as a <see cref="PowerStatusReport"/> to <c>/api/v1/agents/{clientId}/power-status</c> when it
/// changed since the last accepted report, and at least once a day.
/// </summary>
public sealed class PowerStatusReportingService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ResendInterval = TimeSpan.FromHours(24);

    internal static readonly Guid SubVideo = new("7516b95f-f776-4464-8c53-06167f40cc99");
    internal static readonly Guid VideoIdle = new("3c0bc021-c8a8-4e07-a973-6b14cbcb2b7e");
    internal static readonly Guid SubSleep = new("238c9fa8-0aad-41ed-83f4-97be242c8f20");
    internal static readonly Guid StandbyIdle = new("29f6c1db-86da-48c5-9fdb-f2b67b1f44da");
    internal static readonly Guid HibernateIdle = new("9d7815a6-7ee4-497e-8888-515a05f02364");
    internal static readonly Guid HybridSleep = new("94ac6d29-73ce-41a6-809f-6363ba21b47e");
    internal static readonly Guid SubButtons = new("4f971e89-eebd-4455-a8de-9e59040e7347");
    internal static readonly Guid LidAction = new("5ca83367-6e45-459f-a27b-476b1d01c936");
    internal static readonly Guid PowerButtonAction = new("7648efa3-dd9c-4e3e-b566-50f929386280");
    internal static readonly Guid SleepButtonAction = new("96996bc0-ad50-47ec-923b-6f41874dd9eb");

    /// <summary>Button and lid action names by their power-setting index.</summary>
    internal static readonly string[] ButtonActions = { "nothing", "sleep", "hibernate", "shutdown", "display-off" };

    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly IBrokerConnectionService _brokerConnection;
    private readonly ILogger<PowerStatusReportingService> _logger;
    private readonly AgentRuntimeContext _runtime;
    private readonly HttpClient _httpClient;
    private string? _lastReportedJson;
    private DateTime _lastReportedUtc = DateTime.MinValue;

    public PowerStatusReportingService(
        IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider,
        IBrokerConnectionService brokerConnection,
        ILogger<PowerStatusReportingService> logger,
        AgentRuntimeContext runtime)
    {
        _configService = configService;
        _tokenProvider = tokenProvider;
        _brokerConnection = brokerConnection;
        _logger = logger;
        _runtime = runtime;
        _httpClient = AgentTlsValidation.CreateBrokerClient(_configService, _logger, TimeSpan.FromSeconds(15));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows() || _runtime.IsRoleAwareSessionHelper) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(15);
            if (_brokerConnection.IsConnected)
            {
                delay = CheckInterval;
                try
                {
                    var report = ReadPowerStatus();
                    // Compared before the time stamp is set, so only a changed setting counts.
                    var json = JsonSerializer.Serialize(report);
                    if (json != _lastReportedJson || DateTime.UtcNow - _lastReportedUtc >= ResendInterval)
                    {
                        report.ReportedAtUtc = DateTime.UtcNow;
                        if (await PostAsync(report, stoppingToken))
                        {
                            _lastReportedJson = json;
                            _lastReportedUtc = DateTime.UtcNow;
                        }
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Power status report failed");
                }
            }

            try { await Task.Delay(delay, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Reads the active scheme and its display, sleep, hibernate and button settings.</summary>
    [SupportedOSPlatform("windows")]
    internal static PowerStatusReport ReadPowerStatus()
    {
        var report = new PowerStatusReport();
        if (PowerGetActiveScheme(IntPtr.Zero, out var schemePointer) != 0) return report;
        Guid scheme;
        try { scheme = Marshal.PtrToStructure<Guid>(schemePointer); }
        finally { LocalFree(schemePointer); }

        report.ActiveSchemeGuid = scheme.ToString("D");
        report.ActiveSchemeName = ReadFriendlyName(scheme);
        report.AcDisplayOffMinutes = Minutes(ReadIndex(scheme, SubVideo, VideoIdle, ac: true));
        report.DcDisplayOffMinutes = Minutes(ReadIndex(scheme, SubVideo, VideoIdle, ac: false));
        report.AcSleepMinutes = Minutes(ReadIndex(scheme, SubSleep, StandbyIdle, ac: true));
        report.DcSleepMinutes = Minutes(ReadIndex(scheme, SubSleep, StandbyIdle, ac: false));
        report.AcHibernateMinutes = Minutes(ReadIndex(scheme, SubSleep, HibernateIdle, ac: true));
        report.DcHibernateMinutes = Minutes(ReadIndex(scheme, SubSleep, HibernateIdle, ac: false));
        report.LidCloseAction = ActionName(ReadIndex(scheme, SubButtons, LidAction, ac: true));
        report.PowerButtonAction = ActionName(ReadIndex(scheme, SubButtons, PowerButtonAction, ac: true));
        report.SleepButtonAction = ActionName(ReadIndex(scheme, SubButtons, SleepButtonAction, ac: true));
        report.AllowHybridSleep = ReadIndex(scheme, SubSleep, HybridSleep, ac: true) is { } hybrid ? hybrid != 0 : null;
        using (var power = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power"))
            report.AllowHibernate = power?.GetValue("HibernateEnabled") is int hibernate ? hibernate != 0 : null;
        return report;
    }

    /// <summary>Power settings hold seconds; the report carries whole minutes (0 = never).</summary>
    private static int? Minutes(uint? seconds) => seconds is { } value ? (int)(value / 60) : null;

    private static string? ActionName(uint? index) =>
        index is { } value && value < ButtonActions.Length ? ButtonActions[value] : null;

    [SupportedOSPlatform("windows")]
    private static uint? ReadIndex(Guid scheme, Guid subgroup, Guid setting, bool ac)
    {
        var result = ac
            ? PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out var value)
            : PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref setting, out value);
        return result == 0 ? value : null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadFriendlyName(Guid scheme)
    {
        uint size = 0;
        if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size) != 0 || size == 0) return null;
        var buffer = new byte[size];
        if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != 0) return null;
        return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    private async Task<bool> PostAsync(PowerStatusReport report, CancellationToken ct)
    {
        var cfg = _configService.GetConfiguration();
        if (string.IsNullOrWhiteSpace(cfg.ServerUrl) || string.IsNullOrWhiteSpace(cfg.ClientId)) return false;
        var token = await _tokenProvider.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) return false;

        var url = $"{cfg.ServerUrl.TrimEnd('/')}/api/v1/agents/{Uri.EscapeDataString(cfg.ClientId)}/power-status";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(report), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) _tokenProvider.Invalidate();
        if (!response.IsSuccessStatusCode) _logger.LogDebug("Power status report failed: {Status}", response.StatusCode);
        return response.IsSuccessStatusCode;
    }

    public override void Dispose()
    {
        _httpClient.Dispose();
        base.Dispose();
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint acValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint dcValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subGroupOfPowerSettingsGuid, IntPtr powerSettingGuid, byte[]? buffer, ref uint bufferSize);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}

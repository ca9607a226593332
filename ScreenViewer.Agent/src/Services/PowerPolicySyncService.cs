using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Pulls the power policy (<c>management-policy?type=power</c>) every few minutes while the broker
/// is connected and applies it to the active power plan with powercfg. The policy carries the
/// fields of <see cref="PowerStatusReport"/>; a field left out (null) is not changed. A policy is
/// applied once per change; a failed run is repeated on the next fetch.
/// </summary>
public sealed class PowerPolicySyncService : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan PolicyPollInterval = TimeSpan.FromMinutes(5);

    private readonly IAgentConfigurationService _configService;
    private readonly IAgentTokenProvider _tokenProvider;
    private readonly IBrokerConnectionService _brokerConnection;
    private readonly ILogger<PowerPolicySyncService> _logger;
    private readonly AgentRuntimeContext _runtime;
    private readonly HttpClient _httpClient;
    private string? _appliedPolicyJson;

    public PowerPolicySyncService(
        IAgentConfigurationService configService,
        IAgentTokenProvider tokenProvider,
        IBrokerConnectionService brokerConnection,
        ILogger<PowerPolicySyncService> logger,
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
        // The power plan is machine-wide; only the service process applies it.
        if (!OperatingSystem.IsWindows() || _runtime.IsRoleAwareSessionHelper) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(15);
            if (_brokerConnection.IsConnected)
            {
                delay = PolicyPollInterval;
                try
                {
                    var policyJson = await FetchPolicyJsonAsync(stoppingToken);
                    if (policyJson != null && policyJson != _appliedPolicyJson)
                    {
                        var policy = JsonSerializer.Deserialize<PowerStatusReport>(policyJson, JsonOptions);
                        if (policy != null && await ApplyAsync(policy, stoppingToken))
                            _appliedPolicyJson = policyJson;
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Power policy sync failed");
                }
            }

            try { await Task.Delay(delay, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task<string?> FetchPolicyJsonAsync(CancellationToken ct)
    {
        var wrapper = await ManagementPolicySyncService.FetchPolicyAsync(_httpClient, _configService, _tokenProvider, _logger, "power", ct);
        return string.IsNullOrWhiteSpace(wrapper?.PolicyJson) ? null : wrapper.PolicyJson;
    }

    private async Task<bool> ApplyAsync(PowerStatusReport policy, CancellationToken ct)
    {
        var commands = BuildPowercfgCommands(policy);
        var allSucceeded = true;
        foreach (var arguments in commands)
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "powercfg.exe"));
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            var result = await NativeProcessRunner.RunAsync(start, 60, ct, 16 * 1024);
            if (!result.Success)
            {
                allSucceeded = false;
                _logger.LogWarning("powercfg {Arguments} failed ({ExitCode}): {Error}",
                    string.Join(' ', arguments), result.ExitCode, (result.Error + result.Output).Trim());
            }
        }

        if (allSucceeded) _logger.LogInformation("Power policy applied ({Count} settings)", commands.Count);
        return allSucceeded;
    }

    /// <summary>
    /// Turns the policy into powercfg argument lists: hibernation first (timeouts need it on), then
    /// the plan, the timeouts of the active plan, and the button, lid and hybrid-sleep indexes, which
    /// take effect once the active plan is set again.
    /// </summary>
    internal static IReadOnlyList<string[]> BuildPowercfgCommands(PowerStatusReport policy)
    {
        var commands = new List<string[]>();
        if (policy.AllowHibernate is { } hibernate)
            commands.Add(new[] { "/hibernate", hibernate ? "on" : "off" });
        if (Guid.TryParse(policy.ActiveSchemeGuid, out var scheme))
            commands.Add(new[] { "/setactive", scheme.ToString("D") });

        AddTimeout(commands, "monitor-timeout-ac", policy.AcDisplayOffMinutes);
        AddTimeout(commands, "monitor-timeout-dc", policy.DcDisplayOffMinutes);
        AddTimeout(commands, "standby-timeout-ac", policy.AcSleepMinutes);
        AddTimeout(commands, "standby-timeout-dc", policy.DcSleepMinutes);
        AddTimeout(commands, "hibernate-timeout-ac", policy.AcHibernateMinutes);
        AddTimeout(commands, "hibernate-timeout-dc", policy.DcHibernateMinutes);

        var indexCount = commands.Count;
        // The lid has no "display-off" action; the buttons do.
        AddIndex(commands, "SUB_BUTTONS", "LIDACTION", ActionIndex(policy.LidCloseAction, maxIndex: 3));
        AddIndex(commands, "SUB_BUTTONS", "PBUTTONACTION", ActionIndex(policy.PowerButtonAction, maxIndex: 4));
        AddIndex(commands, "SUB_BUTTONS", "SBUTTONACTION", ActionIndex(policy.SleepButtonAction, maxIndex: 4));
        AddIndex(commands, "SUB_SLEEP", "HYBRIDSLEEP", policy.AllowHybridSleep is { } hybrid ? (hybrid ? 1 : 0) : null);
        if (commands.Count > indexCount)
            commands.Add(new[] { "/setactive", "SCHEME_CURRENT" });
        return commands;
    }

    private static void AddTimeout(List<string[]> commands, string setting, int? minutes)
    {
        if (minutes is >= 0)
            commands.Add(new[] { "/change", setting, minutes.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    }

    private static void AddIndex(List<string[]> commands, string subgroup, string setting, int? index)
    {
        if (index is not { } value) return;
        var text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        commands.Add(new[] { "/setacvalueindex", "SCHEME_CURRENT", subgroup, setting, text });
        commands.Add(new[] { "/setdcvalueindex", "SCHEME_CURRENT", subgroup, setting, text });
    }

    private static int? ActionIndex(string? action, int maxIndex)
    {
        if (string.IsNullOrWhiteSpace(action)) return null;
        var index = Array.FindIndex(PowerStatusReportingService.ButtonActions,
            name => string.Equals(name, action.Trim(), StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index <= maxIndex ? index : null;
    }

    public override void Dispose()
    {
        _httpClient.Dispose();
        base.Dispose();
    }
}

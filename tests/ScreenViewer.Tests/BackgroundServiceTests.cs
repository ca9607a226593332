using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Security;

namespace ScreenViewer.Tests;

public class BackgroundServiceTests
{
    private const string ClientId = "bg-client";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    // ---- Policy-driven schedules (against the broker stand-in) ----

    [Theory]
    // Every operation with an interval and no delay fires on the first pass; hardware inventory
    // keeps its 24 h default, printer discovery stays off without an interval.
    [InlineData("{\"windowsUpdateScanHours\":12,\"softwareInventoryHours\":24,\"thirdPartyPatchScanHours\":24,\"thirdPartyPatchProvider\":\"winget\"}",
        "PerformPeriodicWindowsUpdateScanAsync,PerformPeriodicHardwareInventoryAsync,PerformPeriodicSoftwareInventoryAsync,PerformPeriodicThirdPartyPatchScanAsync:winget")]
    // A zero interval disables hardware inventory; an initial delay holds software inventory back.
    [InlineData("{\"hardwareInventoryHours\":0,\"softwareInventoryHours\":24,\"softwareInventoryDelayMinutes\":30,\"printerDiscoveryHours\":6,\"thirdPartyPatchScanHours\":24,\"thirdPartyPatchProvider\":\"choco\"}",
        "PerformPeriodicPrinterDiscoveryAsync,PerformPeriodicThirdPartyPatchScanAsync:choco")]
    public async Task ReportingScheduleRunsTheOperationsItsPolicyMakesDue(string policyJson, string expected)
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        stub.SetGetResponse("management-policy?type=reporting", Wrap(policyJson));
        using var env = await Env.StartAsync(stub);
        using var service = new ReportingScheduleService(env.Config, env.Tokens, env.Broker.Object,
            NullLogger<ReportingScheduleService>.Instance, new AgentRuntimeContext(AgentSessionRole.Service));

        await service.StartAsync(CancellationToken.None);
        // The third-party scan is the last operation of a pass, so the pass is complete once it ran.
        await Until(() => env.Broker.Count("PerformPeriodicThirdPartyPatchScanAsync") > 0);
        await service.StopAsync(CancellationToken.None);

        var calls = env.Broker.Calls.Where(c => c.Method.StartsWith("PerformPeriodic"))
            .Select(c => c.Args.Length > 0 && c.Args[0] is string provider ? $"{c.Method}:{provider}" : c.Method);
        Assert.Equal(expected, string.Join(",", calls));
    }

    [Fact]
    public async Task ManagementPolicySyncAppliesThePolicyIntervalsToTheConfiguration()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        stub.SetGetResponse("management-policy",
            JsonSerializer.Serialize(new { policyId = "ring-2", policyJson = "{\"shellIdleTimeoutMinutes\":25,\"autoUpdate\":false}" }));
        using var env = await Env.StartAsync(stub);
        using var service = new ManagementPolicySyncService(env.Config, env.Tokens, env.Broker.Object,
            NullLogger<ManagementPolicySyncService>.Instance, new AgentRuntimeContext(AgentSessionRole.Service));

        await service.StartAsync(CancellationToken.None);
        await Until(() => !env.Config.Saved.IsEmpty);
        await service.StopAsync(CancellationToken.None);

        var saved = Assert.Single(env.Config.Saved);
        Assert.Equal(("ring-2", 25, false), (saved.PolicyId, saved.ShellIdleTimeoutMinutes, saved.AutoUpdate));
    }

    [Theory]
    // Left-out settings keep their value; a policy equal to the configuration saves nothing.
    [InlineData("{\"autoUpdate\":true,\"shellIdleTimeoutMinutes\":10}", false, 10)]
    [InlineData("{\"shellIdleTimeoutMinutes\":0}", true, 0)]
    [InlineData("{\"shellIdleTimeoutMinutes\":-5}", false, 10)]
    [InlineData("{\"shellIdleTimeoutMinutes\":100000}", true, 1440)]
    [InlineData("not json", false, 10)]
    public async Task ManagementPolicySyncSavesOnlyValidChanges(string policyJson, bool saves, int idleMinutes)
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        stub.SetGetResponse("management-policy", Wrap(policyJson));
        using var env = await Env.StartAsync(stub);
        using var service = new ManagementPolicySyncService(env.Config, env.Tokens, env.Broker.Object,
            NullLogger<ManagementPolicySyncService>.Instance, new AgentRuntimeContext(AgentSessionRole.Service));

        await service.SyncAsync(CancellationToken.None);

        Assert.Equal(saves, !env.Config.Saved.IsEmpty);
        Assert.Equal(idleMinutes, env.Config.GetConfiguration().ShellIdleTimeoutMinutes);
    }

    [Fact]
    public void PowerPolicyBecomesPowercfgCommandsForTheSettingsItHolds()
    {
        var policy = JsonSerializer.Deserialize<PowerStatusReport>(
            "{\"activeSchemeGuid\":\"381b4222-f694-41f0-9685-ff5bb260df2e\",\"acDisplayOffMinutes\":10,\"dcSleepMinutes\":0," +
            "\"acHibernateMinutes\":-1,\"lidCloseAction\":\"Sleep\",\"powerButtonAction\":\"shutdown\",\"sleepButtonAction\":\"reboot\"," +
            "\"allowHybridSleep\":false,\"allowHibernate\":true}",
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        var commands = PowerPolicySyncService.BuildPowercfgCommands(policy).Select(c => string.Join(' ', c));

        Assert.Equal(new[]
        {
            "/hibernate on",
            "/setactive 381b4222-f694-41f0-9685-ff5bb260df2e",
            "/change monitor-timeout-ac 10",
            "/change standby-timeout-dc 0",
            "/setacvalueindex SCHEME_CURRENT SUB_BUTTONS LIDACTION 1",
            "/setdcvalueindex SCHEME_CURRENT SUB_BUTTONS LIDACTION 1",
            "/setacvalueindex SCHEME_CURRENT SUB_BUTTONS PBUTTONACTION 3",
            "/setdcvalueindex SCHEME_CURRENT SUB_BUTTONS PBUTTONACTION 3",
            "/setacvalueindex SCHEME_CURRENT SUB_SLEEP HYBRIDSLEEP 0",
            "/setdcvalueindex SCHEME_CURRENT SUB_SLEEP HYBRIDSLEEP 0",
            "/setactive SCHEME_CURRENT"
        }, commands);
    }

    [Fact]
    public void PowerPolicyWithoutIndexSettingsDoesNotReactivateThePlan()
    {
        // The lid has no display-off action, so nothing index-based remains.
        var policy = new PowerStatusReport { DcDisplayOffMinutes = 5, LidCloseAction = "display-off" };

        var commands = PowerPolicySyncService.BuildPowercfgCommands(policy).Select(c => string.Join(' ', c));

        Assert.Equal(new[] { "/change monitor-timeout-dc 5" }, commands);
    }

    // ---- Resource reporting ----

    [Fact]
    public void ResourceCadenceIsFastWhileAViewerLeaseIsActiveAndBackgroundAfterItEnds()
    {
        var clock = new ManualClock();
        var schedule = new ResourceReportingSchedule(clock);
        Assert.Equal(ResourceReportingCadence.BackgroundInterval, schedule.DelayAfter(clock.GetUtcNow()));

        schedule.WatchUntil(clock.GetUtcNow().UtcDateTime.AddSeconds(60));
        var lastReport = clock.GetUtcNow();
        clock.Advance(TimeSpan.FromSeconds(10));
        Assert.Equal(ResourceReportingCadence.ActiveInterval - TimeSpan.FromSeconds(10), schedule.DelayAfter(lastReport));

        clock.Advance(TimeSpan.FromSeconds(51));
        Assert.Equal(ResourceReportingCadence.BackgroundInterval, schedule.DelayAfter(clock.GetUtcNow()));

        // A distant expiry is cut to one viewing lease.
        schedule.WatchUntil(clock.GetUtcNow().UtcDateTime.AddHours(1));
        clock.Advance(ResourceReportingCadence.ViewingLease - TimeSpan.FromSeconds(1));
        Assert.Equal(ResourceReportingCadence.ActiveInterval, schedule.DelayAfter(clock.GetUtcNow()));
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(ResourceReportingCadence.BackgroundInterval, schedule.DelayAfter(clock.GetUtcNow()));
    }

    [Fact]
    public async Task ALeaseStartedDuringABackgroundWaitEndsTheWait()
    {
        var clock = new ManualClock();
        var schedule = new ResourceReportingSchedule(clock);
        var lastReport = clock.GetUtcNow();
        var wait = schedule.WaitAsync(lastReport, CancellationToken.None);
        await Task.Delay(50);
        Assert.False(wait.IsCompleted);

        clock.Advance(ResourceReportingCadence.ActiveInterval);
        schedule.WatchUntil(clock.GetUtcNow().UtcDateTime.AddSeconds(60));

        await wait.WaitAsync(Wait);
    }

    [Fact]
    public async Task DeviceResourceReportingPostsTheCollectedReport()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        using var env = await Env.StartAsync(stub);
        var collector = new FixedCollector(new DeviceResourceReport { CpuUsagePercent = 42.5, TotalMemoryBytes = 8_000 });
        using var service = new DeviceResourceReportingService(collector, new ResourceReportingSchedule(), env.Config, env.Tokens,
            env.Broker.Object, NullLogger<DeviceResourceReportingService>.Instance, new AgentRuntimeContext(AgentSessionRole.Service));

        await service.StartAsync(CancellationToken.None);
        await Until(() => stub.Posts.Any(p => p.Endpoint == "device-resources"));
        await service.StopAsync(CancellationToken.None);

        var post = stub.Posts.First(p => p.Endpoint == "device-resources");
        var sent = JsonSerializer.Deserialize<DeviceResourceReport>(post.Body)!;
        Assert.Equal((ClientId, 42.5, 8_000UL), (post.ClientId, sent.CpuUsagePercent, sent.TotalMemoryBytes));
    }

    // ---- Agent update ----

    [Theory]
    [InlineData("good", true, true)]
    [InlineData("unsigned", false, true)]
    [InlineData("tampered-version", true, false)]
    [InlineData("same-version", true, false)]
    [InlineData("below-minimum", true, false)]
    [InlineData("other-channel", true, false)]
    [InlineData("foreign-download", true, false)]
    public void UpdateIsAcceptedOnlyWhenSignedNewerAndFromTheBroker(string kind, bool requireSigned, bool accepted)
    {
        using var key = RSA.Create(2048);
        const string current = "2.4.0";
        var manifest = new UpdateManifest
        {
            Version = kind == "same-version" ? "2.4" : "2.4.0.1",
            Channel = kind == "other-channel" ? "beta" : "Stable",
            DownloadUrl = kind == "foreign-download"
                ? "https://downloads.example/api/v1/applications/3f2504e0-4f89-11d3-9a0c-0305e82c3301/download"
                : "https://broker.example/api/v1/applications/3f2504e0-4f89-11d3-9a0c-0305e82c3301/download",
            Sha256Hash = new string('a', 64),
            SizeBytes = 1234,
            MinimumVersion = kind == "below-minimum" ? "2.4.0.1" : "2.0",
            PublishedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)
        };
        if (kind != "unsigned")
            manifest.Signature = UpdateSignature.SignManifest(manifest, key);
        if (kind == "tampered-version") manifest.Version = "9.9.9";
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        var ok = AutoUpdateService.TryAccept(manifest, current, "stable", "https://broker.example", requireSigned, publicKey,
            out var download, out var error);

        Assert.True(accepted == ok, error);
        if (ok) Assert.Equal(manifest.DownloadUrl, download.AbsoluteUri);
    }

    [Theory]
    [InlineData("good", true)]
    [InlineData("hash", false)]
    [InlineData("size", false)]
    public void DownloadedPackageMustMatchTheSignedHashAndSize(string kind, bool valid)
    {
        var content = new byte[] { 1, 2, 3, 4 };
        var path = Path.Combine(Path.GetTempPath(), $"bg-update-{Guid.NewGuid():N}.msi");
        File.WriteAllBytes(path, content);
        try
        {
            var manifest = new UpdateManifest
            {
                Sha256Hash = kind == "hash" ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
                SizeBytes = kind == "size" ? content.Length + 1 : content.Length
            };

            using var stream = File.OpenRead(path);
            Assert.Equal(valid, AutoUpdateService.VerifyPackage(stream, manifest, out _));
        }
        finally
        {
            File.Delete(path);
        }
    }

    // ---- Helpers ----

    private static string Wrap(string policyJson) => JsonSerializer.Serialize(new { policyJson });

    private static async Task Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not met in time");
            await Task.Delay(20);
        }
    }

    private sealed class Env : IDisposable
    {
        private Env(BrokerStub.BrokerStub stub)
        {
            Config = new MemoryConfig(new AgentConfiguration
            {
                ServerUrl = stub.BaseUrl, ClientId = ClientId, ProvisioningKey = BrokerStub.BrokerStub.DefaultProvisioningKey
            });
            Tokens = new AgentTokenProvider(Config, NullLogger<AgentTokenProvider>.Instance);
            Broker.Returns["get_IsConnected"] = _ => true;
        }

        public MemoryConfig Config { get; }
        public AgentTokenProvider Tokens { get; }
        public Fake<IBrokerConnectionService> Broker { get; } = Fake<IBrokerConnectionService>.Create();

        /// <summary>Enrols with the stand-in first, so the device secret it saves is not counted as a policy save.</summary>
        public static async Task<Env> StartAsync(BrokerStub.BrokerStub stub)
        {
            var env = new Env(stub);
            await env.Tokens.GetAccessTokenAsync();
            env.Config.Saved.Clear();
            return env;
        }

        public void Dispose() => Tokens.Dispose();
    }

    private sealed class FixedCollector(DeviceResourceReport report) : IDeviceResourceCollector
    {
        public Task<DeviceResourceReport> CollectAsync(CancellationToken ct) => Task.FromResult(report);
    }

    private sealed class ManualClock : TimeProvider
    {
        private DateTimeOffset _now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }
}

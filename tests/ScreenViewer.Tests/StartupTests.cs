using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

/// <summary>
/// The parts of the agent's start (Program.Main) that run on any platform: the unattended
/// password hash, the two configuration loaders, the bootstrap log and the instance mutex names.
/// </summary>
public sealed class StartupTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sv-startup-" + Guid.NewGuid().ToString("N"));

    public StartupTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    private AgentConfigurationService NewConfigService(EnterpriseConfiguration enterprise) =>
        // An empty embedded override means "no embedded config"; the registry reads as empty.
        new(NullLogger<AgentConfigurationService>.Instance, enterprise,
            configPathOverride: Path.Combine(_dir, "agent-config.json"),
            embeddedConfigOverride: string.Empty,
            registryValueProvider: _ => null);

    [Theory]
    [InlineData("secret", true)]          // plaintext unattended password, as the config also allows
    [InlineData("secret2", false)]
    [InlineData("v1$not*base64", false)]  // damaged hash
    [InlineData("v1$c2hvcnQ=", false)]     // too short to hold salt and hash
    [InlineData("", false)]
    public void VerifyPasswordHandlesEveryStoredForm(string stored, bool expected)
    {
        Assert.Equal(expected, PasswordHashing.VerifyPassword("secret", stored));
    }

    [Fact]
    public async Task DefaultUnattendedHashIsAppliedAndPersistedOnFirstRun()
    {
        var hash = PasswordHashing.HashPassword("secret");
        var service = NewConfigService(new EnterpriseConfiguration { BrokerUrl = "https://broker.test", DefaultUnattendedPasswordHash = hash });

        await service.LoadConfigurationAsync();

        Assert.Equal(hash, service.GetConfiguration().UnattendedPassword);
        using (var saved = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(_dir, "agent-config.json"))))
            Assert.Equal(hash, saved.RootElement.GetProperty("UnattendedPassword").GetString());

        // A restart without the enterprise value still has it from the file.
        var restarted = NewConfigService(new EnterpriseConfiguration());
        await restarted.LoadConfigurationAsync();
        Assert.True(PasswordHashing.VerifyPassword("secret", restarted.GetConfiguration().UnattendedPassword));
    }

    [Fact]
    public async Task DefaultUnattendedValueWithoutV1PrefixIsIgnored()
    {
        var service = NewConfigService(new EnterpriseConfiguration { DefaultUnattendedPasswordHash = "secret" });

        await service.LoadConfigurationAsync();

        Assert.Null(service.GetConfiguration().UnattendedPassword);
        Assert.False(File.Exists(Path.Combine(_dir, "agent-config.json")));
    }

    [Fact]
    public async Task AgentConfigurationRoundTripsThroughItsFileAndIdentityState()
    {
        var service = NewConfigService(new EnterpriseConfiguration());
        await service.LoadConfigurationAsync();
        var config = service.GetConfiguration();
        config.ServerUrl = "https://broker.test:8443";
        config.ClientId = "AGT-42";
        config.DeviceSecret = "device-secret";
        config.GroupPath = "Org/Site";
        config.ShellIdleTimeoutMinutes = 0;
        config.Tags = new Dictionary<string, string> { ["room"] = "12" };
        await service.SaveConfigurationAsync(config);

        var reloaded = NewConfigService(new EnterpriseConfiguration());
        await reloaded.LoadConfigurationAsync();
        var loaded = reloaded.GetConfiguration();

        Assert.Equal("https://broker.test:8443", loaded.ServerUrl);
        Assert.Equal("AGT-42", loaded.ClientId);
        Assert.Equal("device-secret", loaded.DeviceSecret);
        Assert.Equal("Org/Site", loaded.GroupPath);
        Assert.Equal(0, loaded.ShellIdleTimeoutMinutes);
        Assert.Equal("12", loaded.Tags["room"]);
        // The identity state is kept beside the config file, so the override covers it too.
        var identity = await File.ReadAllTextAsync(Path.Combine(_dir, "Agent", "agent-identity.json"));
        Assert.Contains("AGT-42", identity);
    }

    [Theory]
    [InlineData(null, "v1$kept")]   // omitted: the stored password is preserved
    [InlineData("", null)]          // empty: an explicit clear
    public async Task SavingKeepsOrClearsTheUnattendedPassword(string? incoming, string? expected)
    {
        await File.WriteAllTextAsync(Path.Combine(_dir, "agent-config.json"),
            """{"ServerUrl":"https://broker.test","UnattendedPassword":"v1$kept"}""");
        var service = NewConfigService(new EnterpriseConfiguration());
        await service.LoadConfigurationAsync();

        var config = service.GetConfiguration();
        config.UnattendedPassword = incoming!;
        await service.SaveConfigurationAsync(config);

        var reloaded = NewConfigService(new EnterpriseConfiguration());
        await reloaded.LoadConfigurationAsync();
        Assert.Equal(expected, reloaded.GetConfiguration().UnattendedPassword);
    }

    [Fact]
    public async Task TemplateConfigFileFallsBackToEnterpriseBroker()
    {
        await File.WriteAllTextAsync(Path.Combine(_dir, "agent-config.json"),
            """{"ServerUrl":"https://YOUR_BROKER_HOST:443","GroupPath":"ignored"}""");
        var service = NewConfigService(new EnterpriseConfiguration { BrokerUrl = "https://enterprise.test" });

        await service.LoadConfigurationAsync();

        var config = service.GetConfiguration();
        Assert.Equal("https://enterprise.test", config.ServerUrl);
        Assert.Null(config.GroupPath);
    }

    [Theory]
    [InlineData("https", "self", false, SslPolicyErrors.RemoteCertificateChainErrors, true)]  // matching pin trusts a self-signed broker
    [InlineData("https", "other", false, SslPolicyErrors.None, false)]                       // pin mismatch without auto-replace
    [InlineData("https", "other", true, SslPolicyErrors.RemoteCertificateChainErrors, false)] // replacing a pin needs a trusted chain
    [InlineData("https", "", false, SslPolicyErrors.None, true)]                             // no pin: platform trust decides
    [InlineData("https", "", false, SslPolicyErrors.RemoteCertificateNameMismatch, false)]
    [InlineData("http", "other", false, SslPolicyErrors.RemoteCertificateChainErrors, true)]  // no TLS, nothing to check
    public async Task BrokerCertificateFollowsThePinRules(string scheme, string pin, bool autoReplace, SslPolicyErrors errors, bool expected)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=broker.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("broker.test");
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var service = NewConfigService(new EnterpriseConfiguration
        {
            CertificatePinning = false,
            TrustedCertificateThumbprint = pin == "self" ? cert.Thumbprint.ToLowerInvariant() : pin == "other" ? new string('A', 40) : "",
            AutoReplacePinnedOnMismatch = autoReplace,
            AutoInstallBrokerCertificate = false
        });
        await service.LoadConfigurationAsync();

        var accepted = AgentTlsValidation.Validate(new Uri($"{scheme}://broker.test/hubs/agent"), cert, errors, service, NullLogger.Instance);

        Assert.Equal(expected, accepted);
    }

    [Fact]
    public void LogFileLimiterKeepsTheNewestLinesUnderTheCap()
    {
        var path = Path.Combine(_dir, "logs", "debug.log");

        for (var i = 0; i < 200; i++)
        {
            // Lines that already carry their line break (as BrokerConnectionService writes them)
            // and bare lines both end up one per line.
            LogFileLimiter.AppendLine(path, i % 2 == 0 ? $"line {i:D3}\r\n" : $"line {i:D3}", maxBytes: 1000, trimTo: 400);
            Assert.True(new FileInfo(path).Length <= 1000);
        }

        var lines = File.ReadAllLines(path);
        Assert.Equal("line 199", lines[^1]);
        Assert.All(lines, l => Assert.Matches(@"^line \d{3}$", l));
        Assert.InRange(lines.Length, 1, 199);

        // A newest line longer than the cap is kept whole.
        var longLine = new string('x', 1500);
        LogFileLimiter.AppendLine(path, longLine, maxBytes: 1000, trimTo: 400);
        Assert.Equal(new[] { longLine }, File.ReadAllLines(path));
    }

    [Fact]
    public void BootstrapLogRecordsStartFailures()
    {
        var logDir = Path.Combine(_dir, "bootstrap");
        Assert.True(BootstrapLogger.Initialize(new[] { "--console" }, logDir));

        BootstrapLogger.Write("BOOT", "flags service=False");
        BootstrapLogger.RecordException("UNHANDLED", new InvalidOperationException("config load failed"));

        var text = File.ReadAllText(Path.Combine(logDir, "agent-bootstrap.log"));
        Assert.Contains("[START]", text);
        Assert.Contains("--console", text);
        Assert.Contains("[BOOT]", text);
        Assert.Contains("[UNHANDLED]", text);
        Assert.Contains("InvalidOperationException: config load failed", text);
    }

    [Fact]
    public void BootstrapLogLeavesOutTheUnattendedHashPassword()
    {
        var logDir = Path.Combine(_dir, "bootstrap-hash");
        Assert.True(BootstrapLogger.Initialize(new[] { "--Make-Unattended-Hash", "Plain-Pw-42" }, logDir));

        var text = File.ReadAllText(Path.Combine(logDir, "agent-bootstrap.log"));
        Assert.Contains("--Make-Unattended-Hash", text);
        Assert.DoesNotContain("Plain-Pw-42", text);
    }

    [Fact]
    public void SessionMutexNamesSeparateSessionsAndRoles()
    {
        var names = new[]
        {
            UserSessionLauncher.GetSessionMutexName(1, AgentSessionRole.User),
            UserSessionLauncher.GetSessionMutexName(1, AgentSessionRole.Elevated),
            UserSessionLauncher.GetSessionMutexName(1, AgentSessionRole.Unknown),
            UserSessionLauncher.GetSessionMutexName(2, AgentSessionRole.User),
            @"Global\ScreenViewer.Agent.SingleInstance"
        };

        Assert.Equal(names.Length, names.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.Equal(names[0], UserSessionLauncher.GetSessionMutexName(1, AgentSessionRole.SessionUser));
    }
}

/// <summary>
/// ConfigurationManager reads process-wide state (the user settings folder and SCREENVIEWER_*
/// variables), so these tests run in their own class, one at a time.
/// </summary>
public sealed class ConfigurationManagerTests : IDisposable
{
    private static readonly string[] Variables = { "XDG_CONFIG_HOME", "SCREENVIEWER_BROKER_URL", "SCREENVIEWER_TARGET_FPS", "SCREENVIEWER_RUN_AS_SERVICE" };
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    // ConfigurationManager fixes its user file path once per process, so every test shares one
    // settings root and empties it afterwards.
    private static readonly string _dir = Path.Combine(Path.GetTempPath(), "sv-config-" + Guid.NewGuid().ToString("N"));

    public ConfigurationManagerTests()
    {
        foreach (var name in Variables)
            Environment.SetEnvironmentVariable(name, null);
        // On Linux the user settings folder (ApplicationData) follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        // The folder must exist before the path is fixed, or it resolves to an empty one.
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    [Fact]
    public async Task UserFileIsReadAndEnvironmentWins()
    {
        var manager = new ConfigurationManager();
        await manager.SaveConfigurationAsync(new EnterpriseConfiguration
        {
            BrokerUrl = "https://user-file.test",
            CompanyName = "Contoso Support",
            RunAsService = true,
            AllowGuiAccess = false,
            TrustedCertificateThumbprint = "AABBCC",
            UpdateUrl = "https://evil.test/update"
        }, ConfigurationScope.User);
        var userFile = Path.Combine(_dir, "ScreenViewer", "enterprise-settings.json");
        Assert.True(File.Exists(userFile));

        Environment.SetEnvironmentVariable("SCREENVIEWER_BROKER_URL", "https://env.test");
        Environment.SetEnvironmentVariable("SCREENVIEWER_TARGET_FPS", "120");
        Environment.SetEnvironmentVariable("SCREENVIEWER_RUN_AS_SERVICE", "no");

        var config = await manager.LoadConfigurationAsync();

        Assert.Equal("https://env.test", config.BrokerUrl);
        Assert.Equal("Contoso Support", config.CompanyName);
        Assert.False(config.RunAsService);
        Assert.False(config.AllowGuiAccess);
        Assert.Equal(60, config.TargetFps);
        // Certificate and update settings come only from machine sources.
        var defaults = new EnterpriseConfiguration();
        Assert.Equal(defaults.TrustedCertificateThumbprint, config.TrustedCertificateThumbprint);
        Assert.Equal(defaults.UpdateUrl, config.UpdateUrl);
    }

    [Theory]
    [InlineData("""{"BrokerUrl":"https://legacy.test"}""", "https://legacy.test")]
    [InlineData("""{"theme":"dark","BrokerUrlX":"https://other.test"}""", null)]
    public async Task LegacyUserFileCountsOnlyWithEnterpriseKeys(string legacyJson, string? expectedBroker)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "ScreenViewer"));
        await File.WriteAllTextAsync(Path.Combine(_dir, "ScreenViewer", "settings.json"), legacyJson);

        var config = await new ConfigurationManager().LoadConfigurationAsync();

        Assert.Equal(expectedBroker ?? new EnterpriseConfiguration().BrokerUrl, config.BrokerUrl);
    }

    [Fact]
    public async Task LaterFileMergesEveryValueItSetsAndKeepsWhatItOmits()
    {
        await new ConfigurationManager().SaveConfigurationAsync(new EnterpriseConfiguration { RunAsService = true, TargetFps = 40 });
        await File.WriteAllTextAsync(Path.Combine(_dir, "ScreenViewer", "settings.json"), """
            {"BrokerUrl":"https://legacy.test","TargetFps":30,"DefaultUnattendedPasswordHash":"v1$hash","UseProxy":true,
             "ProxyUrl":"http://proxy.test:8080","ConnectionTimeout":90,"EnableFileTransfer":false}
            """);

        var config = await new ConfigurationManager().LoadConfigurationAsync();

        Assert.True(config.RunAsService);
        Assert.Equal(30, config.TargetFps);
        Assert.Equal(("v1$hash", true, "http://proxy.test:8080", 90, false),
            (config.DefaultUnattendedPasswordHash, config.UseProxy, config.ProxyUrl, config.ConnectionTimeout, config.EnableFileTransfer));
    }
}

using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;
using IFileTransferService = ScreenViewer.Agent.Core.Interfaces.IFileTransferService;

namespace ScreenViewer.Tests;

public class SessionTests
{
    private const string UnattendedSecret = "Unattended-Secret-42";

    [Theory]
    [InlineData("current", true)]
    [InlineData("current-padded", true)]
    [InlineData("", false)]
    [InlineData("unattended", false)]
    public async Task AttendedRequestNeedsTheCurrentSessionPassword(string supplied, bool expected)
    {
        await using var h = new Harness();
        h.Config.UnattendedPassword = UnattendedSecret;
        var current = h.Service.GetCurrentSessionPassword().Password;
        var password = supplied switch
        {
            "current" => current,
            "current-padded" => $" {current} ",
            "unattended" => UnattendedSecret,
            _ => supplied
        };

        Assert.Equal(expected, await h.Service.AuthenticateSessionAsync(Request(password, unattended: false)));
    }

    [Theory]
    [InlineData("hash", "right", true)]
    [InlineData("hash", "wrong", false)]
    [InlineData("plain", "right", true)]
    [InlineData("none", "session", false)]
    public async Task UnattendedRequestNeedsTheConfiguredUnattendedPassword(string configured, string supplied, bool expected)
    {
        await using var h = new Harness();
        var hash = PasswordHashing.HashPassword(UnattendedSecret);
        h.Config.UnattendedPassword = configured switch
        {
            "hash" => hash,
            "plain" => UnattendedSecret,
            _ => null!
        };
        var password = supplied switch
        {
            "right" => UnattendedSecret,
            "wrong" => UnattendedSecret + "x",
            "session" => h.Service.GetCurrentSessionPassword().Password,
            _ => supplied
        };

        Assert.Equal(expected, await h.Service.AuthenticateSessionAsync(Request(password, unattended: true)));
    }

    [Fact]
    public async Task NewPasswordReplacesTheOldOneAndRaisesSessionPasswordChanged()
    {
        await using var h = new Harness();
        var raised = new List<string>();
        h.Service.SessionPasswordChanged += (_, p) => raised.Add(p.Password);
        var old = h.Service.GetCurrentSessionPassword();
        raised.Clear();

        var fromGui = h.Service.GenerateNewPassword();
        Assert.Equal(fromGui.Password, h.Service.GetCurrentSessionPassword().Password);
        Assert.True(fromGui.ExpiresAt > DateTime.UtcNow);

        h.Service.RegenerateSessionPassword();
        var regenerated = h.Service.GetCurrentSessionPassword().Password;
        Assert.Equal(new[] { fromGui.Password, regenerated }, raised);
        Assert.Matches("^[A-Z0-9]{8}$", regenerated);

        foreach (var stale in new[] { old.Password, fromGui.Password }.Where(p => p != regenerated))
        {
            Assert.False(await h.Service.AuthenticateSessionAsync(Request(stale, unattended: false)));
        }
        Assert.True(await h.Service.AuthenticateSessionAsync(Request(regenerated, unattended: false)));
    }

    [Fact]
    public async Task AdmittedViewerGetsFramesUntilTheSessionStops()
    {
        await using var h = new Harness();
        Assert.False(h.Service.IsSessionActive);

        // The broker raises OnConnectionRequest once it has authenticated the viewer.
        await h.Broker.RaiseAsync("OnConnectionRequest", Request("ignored", unattended: false));
        Assert.True(h.Service.IsSessionActive);
        await WaitUntil(() => h.Service.GetRuntimeStats().FramesSent >= 3);

        var stats = h.Service.GetRuntimeStats();
        Assert.Equal(4, stats.LastWidth);
        Assert.Equal(3, stats.LastHeight);
        Assert.Equal(stats.FramesSent * Harness.FrameBytes, stats.BytesSent);

        await h.Service.StopAsync();
        Assert.False(h.Service.IsSessionActive);
        // The clipboard monitoring and the sound end with the session.
        Assert.Equal(1, h.Clipboard.Count("StopMonitoring"));
        Assert.Equal(1, h.Audio.Count("Stop"));
        var sent = h.Broker.Count("SendScreenFrame");
        await Task.Delay(150);
        Assert.Equal(sent, h.Broker.Count("SendScreenFrame"));
    }

    [Fact]
    public async Task FrameTheBrokerRefusesCountsAsDroppedAndAsksForAKeyFrame()
    {
        await using var h = new Harness { SendSucceeds = false };
        await h.Service.StartAsync();

        await WaitUntil(() => h.Service.GetRuntimeStats().FramesDropped >= 2);

        Assert.Equal(0, h.Service.GetRuntimeStats().FramesSent);
        Assert.True(h.Capture.Count("RequestKeyFrame") >= 3);
    }

    [Fact]
    public async Task CaptureFailureDoesNotEndTheSession()
    {
        await using var h = new Harness();
        var attempts = 0;
        h.Capture.Returns["CaptureScreenAsync"] = _ => Interlocked.Increment(ref attempts) == 1
            ? throw new InvalidOperationException("desktop switched")
            : Task.FromResult(Harness.Frame());
        await h.Service.StartAsync();

        await WaitUntil(() => h.Service.GetRuntimeStats().FramesSent >= 1);
        Assert.True(h.Service.IsSessionActive);
    }

    [Fact]
    public async Task ViewerInputClipboardAndFilesReachTheirServicesOnlyDuringASession()
    {
        await using var h = new Harness();
        var mouse = new MouseInputEvent { Type = "mouse", Action = "move", X = 10, Y = 20 };
        var key = new KeyboardInputEvent { Type = "keyboard", Action = "down", Key = "a" };
        var special = System.Text.Json.JsonSerializer.Deserialize<InputEvent>(
            "{\"type\":\"special\",\"data\":{\"key\":\"ctrl+alt+del\"}}",
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
        var clip = new ClipboardData { Text = "hello" };
        var transfer = new FileTransferRequest { TransferId = "t1", FileName = "a.txt" };

        async Task SendAll()
        {
            await h.Broker.RaiseAsync<InputEvent>("OnInputEvent", mouse);
            await h.Broker.RaiseAsync<InputEvent>("OnInputEvent", key);
            await h.Broker.RaiseAsync("OnInputEvent", special);
            await h.Broker.RaiseAsync("OnClipboardSync", clip);
            await h.Broker.RaiseAsync("OnFileTransferRequest", transfer);
        }

        await SendAll();
        Assert.Empty(h.Input.Calls);
        Assert.Empty(h.Clipboard.Calls);
        Assert.Empty(h.Files.Calls);

        await h.Service.StartAsync();
        await SendAll();

        Assert.Same(mouse, h.Input.Single("InjectMouseEventAsync")[0]);
        Assert.Same(key, h.Input.Single("InjectKeyboardEventAsync")[0]);
        Assert.Equal("ctrl+alt+del", h.Input.Single("InjectSpecialKeyAsync")[0]);
        Assert.Same(clip, h.Clipboard.Single("SetClipboardDataAsync")[0]);
        Assert.Same(clip, h.Clipboard.Single("AckApplied")[0]);
        Assert.Same(transfer, h.Files.Single("BeginIncomingAsync")[0]);
    }

    private static ConnectRequest Request(string password, bool unattended) => new()
    {
        ClientId = "client-1",
        Password = password,
        ViewerConnectionId = "viewer-1",
        IsUnattended = unattended
    };

    private static async Task WaitUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not met in time");
            await Task.Delay(10);
        }
    }

    private sealed class Harness : IAsyncDisposable
    {
        public const int FrameBytes = 12;

        public Fake<IBrokerConnectionService> Broker { get; } = Fake<IBrokerConnectionService>.Create();
        public Fake<IScreenCaptureService> Capture { get; } = Fake<IScreenCaptureService>.Create();
        public Fake<IInputInjectionService> Input { get; } = Fake<IInputInjectionService>.Create();
        public Fake<IClipboardService> Clipboard { get; } = Fake<IClipboardService>.Create();
        public Fake<IFileTransferService> Files { get; } = Fake<IFileTransferService>.Create();
        public Fake<IAudioCaptureService> Audio { get; } = Fake<IAudioCaptureService>.Create();
        public AgentConfiguration Config { get; } = new() { ClientId = "client-1" };
        public bool SendSucceeds { get; init; } = true;
        public SessionService Service { get; }

        public Harness()
        {
            var configService = Fake<IAgentConfigurationService>.Create();
            configService.Returns["GetConfiguration"] = _ => Config;
            Capture.Returns["CaptureScreenAsync"] = _ => Task.FromResult(Frame());
            Broker.Returns["SendScreenFrame"] = _ => Task.FromResult(SendSucceeds);
            Service = new SessionService(
                NullLogger<SessionService>.Instance,
                configService.Object,
                Broker.Object,
                Capture.Object,
                Input.Object,
                Clipboard.Object,
                Files.Object,
                new AgentRuntimeContext(AgentSessionRole.Service),
                new EnterpriseConfiguration { TargetFps = 60 },
                Audio.Object);
        }

        public static ScreenFrame Frame() => new() { Data = new byte[FrameBytes], Width = 4, Height = 3 };

        public async ValueTask DisposeAsync() => await Service.StopAsync();
    }
}

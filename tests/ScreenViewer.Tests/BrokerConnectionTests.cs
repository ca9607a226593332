using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Configuration;
using AgentStatusEventArgs = ScreenViewer.Agent.Core.Models.AgentStatusEventArgs;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.BrokerStub;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

/// <summary>
/// The agent's broker connection through the real classes against the broker stand-in on 127.0.0.1.
/// </summary>
public class BrokerConnectionTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task WorkerLoadsConfigurationConnectsWithAssignedClientIdRegistersAndSendsHeartbeat()
    {
        await using var h = await Harness.StartAsync(clientId: null);
        var worker = new AgentWorker(NullLogger<AgentWorker>.Instance, h.Config, h.Broker, h.Session);
        var ready = new TaskCompletionSource<AgentStatusEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<AgentStatusEventArgs> onStatus = (_, e) =>
        {
            if (e.IsConnected && e.ClientId.Length > 0 && e.ClientId == h.Config.Current.ClientId) ready.TrySetResult(e);
        };
        AgentWorker.StatusChanged += onStatus;
        try
        {
            await worker.StartAsync(CancellationToken.None);
            var status = await ready.Task.WaitAsync(Wait);

            Assert.Equal(1, h.Config.Loads);
            var clientId = h.Config.Current.ClientId;
            Assert.StartsWith("stub-", clientId);
            Assert.False(string.IsNullOrEmpty(h.Config.Current.DeviceSecret));
            Assert.Equal(h.Session.GetCurrentSessionPassword().Password, status.SessionPassword);
            Assert.True(h.Stub.IsAgentConnected(clientId));
            var registration = await h.Stub.WaitForHubCallAsync("RegisterAgent", Wait);
            Assert.Equal(clientId, registration.ClientId);
            Assert.Contains(clientId, registration.ArgsJson);

            await h.Broker.SendHeartbeatAsync();
            var heartbeat = await h.Stub.WaitForHubCallAsync("Heartbeat", Wait);
            Assert.Equal($"[\"{clientId}\"]", heartbeat.ArgsJson);

            await worker.StopAsync(CancellationToken.None);
            Assert.False(h.Broker.IsConnected);
        }
        finally
        {
            AgentWorker.StatusChanged -= onStatus;
        }
    }

    [Fact]
    public async Task DirectoryListAndMultiChunkDownloadReachTheBrokerThroughTheFileHosts()
    {
        await using var h = await Harness.StartConnectedAsync();
        var folder = Directory.CreateTempSubdirectory("sv-broker-");
        try
        {
            Directory.CreateDirectory(Path.Combine(folder.FullName, "listed-child"));
            var request = new FileSystemOperationRequest { Operation = FileSystemOperation.List, DestinationPath = folder.FullName };

            await h.Stub.SendToAgentAsync(h.ClientId, "OnFileSystemOperation", "op-1", request);

            var call = await h.Stub.WaitForHubCallAsync("FileSystemOperationResult", Wait);
            using var args = JsonDocument.Parse(call.ArgsJson);
            Assert.Equal(h.ClientId, args.RootElement[0].GetString());
            Assert.Equal("op-1", args.RootElement[1].GetString());
            var result = args.RootElement[2].Deserialize<FileSystemOperationResult>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            Assert.True(result.Success, result.Error);
            Assert.Contains(result.Listing!.Entries, e => e.Name == "listed-child" && e.IsDirectory);

            // A quoted path, as List accepts it; 600 KiB go as three chunks.
            var content = new byte[600 * 1024];
            Random.Shared.NextBytes(content);
            var file = Path.Combine(folder.FullName, "report.bin");
            await File.WriteAllBytesAsync(file, content);

            await h.Stub.SendToAgentAsync(h.ClientId, "OnRequestDownloadFile", h.ClientId, $"\"{file}\"", "dl-1");

            await h.Stub.WaitForHubCallAsync("CompleteFileTransfer", Wait);
            var chunks = h.Stub.HubCalls.Where(c => c.Method == "SendFileTransferChunk")
                .Select(c => JsonDocument.Parse(c.ArgsJson).RootElement[1]).ToList();
            Assert.Equal(new[] { 0, 1, 2 }, chunks.Select(c => c.GetProperty("chunkIndex").GetInt32()));
            Assert.Equal(content, chunks.SelectMany(c => c.GetProperty("data").GetBytesFromBase64()).ToArray());
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task BrokerCommandReachesTheOnHandlerOfTheSameName()
    {
        await using var h = await Harness.StartConnectedAsync();
        h.Enterprise.AutoFps = true;

        await h.Stub.SendToAgentAsync(h.ClientId, "OnTargetFpsChanged", h.ClientId, 120);

        await WaitUntilAsync(() => h.Enterprise.TargetFps == 60);
        Assert.False(h.Enterprise.AutoFps);
    }

    [Fact]
    public async Task ResourceViewingLeaseFromTheBrokerSwitchesResourceReportsToTheActiveCadence()
    {
        await using var h = await Harness.StartConnectedAsync();
        Assert.True(h.Schedule.DelayAfter(DateTimeOffset.UtcNow) > ResourceReportingCadence.ActiveInterval);

        await h.Stub.SendToAgentAsync(h.ClientId, "OnResourceViewingLease", DateTime.UtcNow.AddMinutes(1));

        await WaitUntilAsync(() => h.Schedule.DelayAfter(DateTimeOffset.UtcNow) <= ResourceReportingCadence.ActiveInterval);
    }

    [Fact]
    public async Task ConnectionReachedThroughTheSchemeFallbackStillReportsItsLoss()
    {
        // The stand-in's http URL is tried as https first, so the live connection is the fallback's.
        await using var h = await Harness.StartConnectedAsync();
        var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<AgentStatusEventArgs> onStatus = (_, e) =>
        {
            if (!e.IsConnected && e.ClientId == h.ClientId && e.Status == "Disconnected - Reconnecting...") lost.TrySetResult();
        };
        AgentWorker.StatusChanged += onStatus;
        try
        {
            await h.Stub.DisposeAsync();
            await lost.Task.WaitAsync(Wait);
        }
        finally
        {
            AgentWorker.StatusChanged -= onStatus;
        }
    }

    [Fact]
    public async Task ViewerSetWithoutViewersFromTheBrokerStopsTheSession()
    {
        await using var h = await Harness.StartConnectedAsync();

        await h.Stub.SendToAgentAsync(h.ClientId, "OnViewerSessionUpdate", new ViewerSessionUpdate { ViewerCount = 2 });
        await h.Stub.SendToAgentAsync(h.ClientId, "OnViewerSessionUpdate", new ViewerSessionUpdate { ViewerCount = 0 });

        await WaitUntilAsync(() => h.Session.Stops == 1);
        await Task.Delay(300);
        Assert.Equal(1, h.Session.Stops);
    }

    [Theory]
    [InlineData("session-pw", true)]
    [InlineData("wrong-pw", false)]
    public async Task ConnectionRequestIsAuthenticatedReportedPerRequestAndOnlyThenRaised(string password, bool accepted)
    {
        await using var h = await Harness.StartConnectedAsync();
        var raised = new TaskCompletionSource<ConnectRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        h.Broker.OnConnectionRequest += r => { raised.TrySetResult(r); return Task.CompletedTask; };
        var request = new ConnectRequest { ClientId = h.ClientId, Password = password, ViewerConnectionId = "viewer-1", AuthenticationRequestId = "auth-7" };

        await h.Stub.SendToAgentAsync(h.ClientId, "OnConnectionRequest", request);

        var call = await h.Stub.WaitForHubCallAsync("AuthenticationResultForRequest", Wait);
        Assert.Equal($"[\"{h.ClientId}\",\"auth-7\",{(accepted ? "true" : "false")}]", call.ArgsJson);
        if (accepted)
        {
            Assert.Equal("viewer-1", (await raised.Task.WaitAsync(Wait)).ViewerConnectionId);
            // Sent again, the request is no longer awaited: the broker answers false and it ends there.
            raised = new TaskCompletionSource<ConnectRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            await h.Stub.SendToAgentAsync(h.ClientId, "OnConnectionRequest", request);
            await WaitUntilAsync(() => h.Stub.HubCalls.Count(c => c.Method == "AuthenticationResultForRequest") == 2);
        }

        await Task.Delay(300);
        Assert.False(raised.Task.IsCompleted);
    }

    [Fact]
    public async Task LocalClipboardReachesTheViewerOnlyWhileTheSessionIsActive()
    {
        await using var h = await Harness.StartConnectedAsync();
        // As the session service does once the request is raised.
        h.Session.IsActive = true;
        await h.Stub.SendToAgentAsync(h.ClientId, "OnConnectionRequest",
            new ConnectRequest { ClientId = h.ClientId, Password = "session-pw", ViewerConnectionId = "viewer-1", AuthenticationRequestId = "auth-c" });
        await h.Stub.WaitForHubCallAsync("SendClipboardData", Wait);

        await h.Stub.SendToAgentAsync(h.ClientId, "OnViewerSessionUpdate", new ViewerSessionUpdate { ViewerCount = 0 });
        await WaitUntilAsync(() => h.Session.Stops == 1);
        // A poll that starts has seen the previous change's send finish.
        var polls = h.ClipboardPolls;
        await WaitUntilAsync(() => h.ClipboardPolls > polls);
        var sent = h.Stub.HubCalls.Count(c => c.Method == "SendClipboardData");
        polls = h.ClipboardPolls;
        await WaitUntilAsync(() => h.ClipboardPolls > polls + 1);

        Assert.Equal(sent, h.Stub.HubCalls.Count(c => c.Method == "SendClipboardData"));
    }

    [Theory]
    [InlineData("mouse", typeof(MouseInputEvent))]
    [InlineData("keyboard", typeof(KeyboardInputEvent))]
    public async Task InputEventArrivesAsTheEventTypeItsTypeNames(string type, Type expected)
    {
        await using var h = await Harness.StartConnectedAsync();
        var raised = new TaskCompletionSource<InputEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        h.Broker.OnInputEvent += e => { raised.TrySetResult(e); return Task.CompletedTask; };

        await h.Stub.SendToAgentAsync(h.ClientId, "OnInputEvent", new { type, action = "down", x = 5, y = 7, key = "a" });

        var received = await raised.Task.WaitAsync(Wait);
        Assert.IsType(expected, received);
        Assert.Equal(type, received.Type);
        if (received is MouseInputEvent mouse) Assert.Equal((5, 7), (mouse.X, mouse.Y));
        if (received is KeyboardInputEvent key) Assert.Equal("a", key.Key);
    }

    [Fact]
    public async Task ScreenFrameAudioAndChatReachTheBrokerOnlyWhileConnected()
    {
        await using var h = await Harness.StartConnectedAsync();

        Assert.True(await h.Broker.SendScreenFrame(new ScreenFrame { Data = [1, 2, 3], Width = 2, Height = 1 }));
        Assert.True(await h.Broker.SendAudioChunk(new AudioChunk { Data = [4], SampleRate = 48000 }));
        Assert.True(await h.Broker.SendChatMessage(new ChatMessage { From = "agent", Message = "hello" }));
        Assert.Contains("\"width\":2", (await h.Stub.WaitForHubCallAsync("SendScreenFrame", Wait)).ArgsJson);
        Assert.Contains("48000", (await h.Stub.WaitForHubCallAsync("SendAudioChunk", Wait)).ArgsJson);
        Assert.Contains("hello", (await h.Stub.WaitForHubCallAsync("SendChatMessage", Wait)).ArgsJson);

        await h.Broker.DisconnectAsync();
        Assert.False(await h.Broker.SendScreenFrame(new ScreenFrame { Data = [1] }));
        Assert.False(await h.Broker.SendChatMessage(new ChatMessage { From = "agent", Message = "late" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => h.Broker.InvokeAsync("DisplaysInfo", h.ClientId, new List<DisplayInfo>()));
    }

    [Fact]
    public async Task ScreenFrameOfferedWhileThePreviousSendIsInFlightIsDropped()
    {
        var transport = new ScreenFrameTransport();
        var release = new TaskCompletionSource();

        var first = transport.TrySendAsync(_ => release.Task, CancellationToken.None);
        Assert.False(await transport.TrySendAsync(_ => Task.CompletedTask, CancellationToken.None));
        release.SetResult();
        Assert.True(await first);
        Assert.True(await transport.TrySendAsync(_ => Task.CompletedTask, CancellationToken.None));

        // A failed send frees the slot too.
        await Assert.ThrowsAsync<IOException>(() => transport.TrySendAsync(_ => throw new IOException(), CancellationToken.None));
        Assert.True(await transport.TrySendAsync(_ => Task.CompletedTask, CancellationToken.None));
    }

    [Fact]
    public async Task RepeatedConsentRequestJoinsTheOpenPromptAndIsReportedOnceButNotAfterClear()
    {
        var pending = new ScreenViewer.Agent.Core.Services.PendingConsentRequests();
        var shown = 0;
        var answer = new TaskCompletionSource<bool>();
        Task<bool> Show() { shown++; return answer.Task; }

        var first = pending.GetOrStart("req-1", Show);
        var repeated = pending.GetOrStart("req-1", Show);
        answer.SetResult(true);

        Assert.Same(first, repeated);
        Assert.Equal(1, shown);
        Assert.True(await first);
        Assert.True(pending.TryComplete("req-1", first));
        Assert.False(pending.TryComplete("req-1", repeated));

        var dropped = pending.GetOrStart("req-2", () => Task.FromResult(true));
        pending.Clear();
        Assert.False(pending.TryComplete("req-2", dropped));
        Assert.NotSame(dropped, pending.GetOrStart("req-2", () => Task.FromResult(false)));
    }

    [Fact]
    public async Task BrokerThatIsDownMakesConnectFailWithItsMessage()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = new MemoryConfig(new AgentConfiguration { ServerUrl = $"http://127.0.0.1:{port}", ProvisioningKey = BrokerStub.BrokerStub.DefaultProvisioningKey });
        using var tokens = new AgentTokenProvider(config, NullLogger<AgentTokenProvider>.Instance);
        using var services = new ServiceCollection().BuildServiceProvider();
        var broker = new BrokerConnectionService(NullLogger<BrokerConnectionService>.Instance, config, services, tokens, new AgentRuntimeContext(AgentSessionRole.Unknown));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => broker.ConnectAsync().WaitAsync(Wait));

        Assert.StartsWith("Failed to obtain access token from broker", error.Message);
        Assert.False(broker.IsConnected);
    }

    [Fact]
    public async Task BrokerConfiguredForHttpsIsNeverReachedOverPlainHttp()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        var config = new MemoryConfig(new AgentConfiguration { ServerUrl = stub.BaseUrl, ProvisioningKey = BrokerStub.BrokerStub.DefaultProvisioningKey });
        using var realTokens = new AgentTokenProvider(config, NullLogger<AgentTokenProvider>.Instance);
        var token = await realTokens.GetAccessTokenAsync();
        // The token stays valid; only the TLS handshake with the broker fails.
        var tokens = Fake<IAgentTokenProvider>.Create();
        tokens.Returns[nameof(IAgentTokenProvider.GetAccessTokenAsync)] = _ => Task.FromResult(token);
        config.Current.ServerUrl = stub.BaseUrl.Replace("http://", "https://");
        using var services = new ServiceCollection().BuildServiceProvider();
        var broker = new BrokerConnectionService(NullLogger<BrokerConnectionService>.Instance, config, services, tokens.Object, new AgentRuntimeContext(AgentSessionRole.Unknown));

        await Assert.ThrowsAsync<InvalidOperationException>(() => broker.ConnectAsync().WaitAsync(Wait));

        Assert.False(stub.IsAgentConnected(config.Current.ClientId));
        broker.Dispose();
    }

    [Fact]
    public async Task TokenAfterEnrolmentComesWithTheSavedDeviceSecretAndKeepsTheClientId()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        var config = new MemoryConfig(new AgentConfiguration { ServerUrl = stub.BaseUrl, ProvisioningKey = BrokerStub.BrokerStub.DefaultProvisioningKey });
        using var tokens = new AgentTokenProvider(config, NullLogger<AgentTokenProvider>.Instance);

        var first = await tokens.GetAccessTokenAsync();
        Assert.Same(first, await tokens.GetAccessTokenAsync());
        var clientId = config.Current.ClientId;
        Assert.False(string.IsNullOrEmpty(clientId));

        // Without the key only the saved device secret can get the next token.
        config.Current.ProvisioningKey = null!;
        tokens.Invalidate();
        var second = await tokens.GetAccessTokenAsync();

        Assert.False(string.IsNullOrEmpty(second));
        Assert.NotEqual(first, second);
        Assert.Equal(clientId, config.Current.ClientId);
        Assert.Single(config.Saved);
    }

    [Fact]
    public async Task RefusedTokenRequestGivesNoTokenAndSavesNothing()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        var config = new MemoryConfig(new AgentConfiguration { ServerUrl = stub.BaseUrl, ProvisioningKey = "unknown-key" });
        using var tokens = new AgentTokenProvider(config, NullLogger<AgentTokenProvider>.Instance);
        var registration = new RegistrationService(tokens, NullLogger<RegistrationService>.Instance);

        Assert.Null(await tokens.GetAccessTokenAsync());
        Assert.False(await registration.UpdateRegistrationAsync());
        Assert.Empty(config.Saved);
        Assert.Null(config.Current.ClientId);
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var until = DateTime.UtcNow + Wait;
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>Accepts one fixed session password.</summary>
    private sealed class FixedPasswordSession : ISessionService
    {
        private readonly SessionPassword _password = new() { Password = "session-pw", ExpiresAt = DateTime.UtcNow.AddHours(1) };
        public volatile bool IsActive;
        public bool IsSessionActive => IsActive;
        public event EventHandler<SessionPassword> SessionPasswordChanged { add { } remove { } }
        public Task StartAsync() => Task.CompletedTask;
        private int _stops;
        public int Stops => Volatile.Read(ref _stops);
        public Task StopAsync() { IsActive = false; Interlocked.Increment(ref _stops); return Task.CompletedTask; }
        public Task<bool> AuthenticateSessionAsync(ConnectRequest request) => Task.FromResult(request.Password == _password.Password);
        public SessionPassword GetCurrentSessionPassword() => _password;
        public void RegenerateSessionPassword() { }
        public SessionPassword GenerateNewPassword() => _password;
        public SessionRuntimeStats GetRuntimeStats() => new();
    }

    private sealed class Harness : IAsyncDisposable
    {
        private ServiceProvider _services = null!;
        private AgentTokenProvider _tokens = null!;
        private int _clipboardPolls;

        /// <summary>The local clipboard, polled by the real monitor, changes at every poll.</summary>
        public int ClipboardPolls => Volatile.Read(ref _clipboardPolls);

        public BrokerStub.BrokerStub Stub { get; private set; } = null!;
        public MemoryConfig Config { get; private set; } = null!;
        public BrokerConnectionService Broker { get; private set; } = null!;
        public EnterpriseConfiguration Enterprise { get; } = new();
        public ResourceReportingSchedule Schedule { get; } = new();
        public FixedPasswordSession Session { get; } = new();
        public string ClientId => Config.Current.ClientId;

        public static async Task<Harness> StartAsync(string? clientId)
        {
            var h = new Harness { Stub = await BrokerStub.BrokerStub.StartAsync() };
            h.Config = new MemoryConfig(new AgentConfiguration
            {
                ServerUrl = h.Stub.BaseUrl,
                TenantId = "tenant-1",
                ProvisioningKey = BrokerStub.BrokerStub.DefaultProvisioningKey,
                ClientId = clientId!
            });
            h._tokens = new AgentTokenProvider(h.Config, NullLogger<AgentTokenProvider>.Instance);
            h._services = new ServiceCollection()
                .AddSingleton<ISessionService>(h.Session)
                .AddSingleton(h.Enterprise)
                .AddSingleton(h.Schedule)
                .AddSingleton<IClipboardService>(_ => new ClipboardService(NullLogger<ClipboardService>.Instance,
                    () => (uint)Interlocked.Increment(ref h._clipboardPolls),
                    () => Task.FromResult<ClipboardData?>(new ClipboardData { Type = "text", Text = $"copy {h.ClipboardPolls}" })))
                .BuildServiceProvider();
            h.Broker = new BrokerConnectionService(NullLogger<BrokerConnectionService>.Instance, h.Config, h._services,
                h._tokens, new AgentRuntimeContext(AgentSessionRole.Unknown));
            return h;
        }

        public static async Task<Harness> StartConnectedAsync()
        {
            var h = await StartAsync("agent-" + Guid.NewGuid().ToString("N")[..8]);
            await h.Broker.ConnectAsync().WaitAsync(Wait);
            await h.Stub.WaitForAgentAsync(h.ClientId, Wait);
            return h;
        }

        public async ValueTask DisposeAsync()
        {
            await Broker.DisconnectAsync();
            Broker.Dispose();
            await _services.DisposeAsync();
            _tokens.Dispose();
            await Stub.DisposeAsync();
        }
    }
}

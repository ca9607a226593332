// Stand-in for the ScreenViewer broker (an outside server), not part of the product. It lets the
// agent and the tests run against 127.0.0.1: it issues tokens, hosts the agent hub and records what
// the agent sends. See README.md, "Stand-ins".
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.BrokerStub;

/// <summary>One hub invocation by an agent: method name and its arguments as a JSON array.</summary>
public sealed record HubCall(string ClientId, string Method, string ArgsJson);

/// <summary>One <c>POST /api/v1/agents/{clientId}/{endpoint}</c> body (endpoint includes the query).</summary>
public sealed record RestCall(string ClientId, string Endpoint, string Body);

/// <summary>
/// Token endpoint <c>POST /api/v1/agents/token</c> (AgentRegistrationRequest as JSON; 200 with
/// clientId/deviceSecret/accessToken/expiresInSeconds, 401 without a known provisioning key or device
/// secret), hub <c>/hubs/agent</c> and <c>/api/v1/agents/{clientId}/{**endpoint}</c>; hub and REST
/// need <c>Authorization: Bearer</c> (or <c>access_token</c>) with a token issued here.
/// </summary>
public sealed class BrokerStub : IAsyncDisposable
{
    public const string DefaultProvisioningKey = "stub-provisioning-key";

    private readonly ConcurrentDictionary<string, string> _tokens = new();   // access token -> clientId
    private readonly ConcurrentDictionary<string, string> _secrets = new();  // device secret -> clientId
    private readonly ConcurrentDictionary<string, byte> _provisioningKeys = new() { [DefaultProvisioningKey] = 0 };
    private readonly ConcurrentDictionary<string, string> _getResponses = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _connected = new();
    private readonly ConcurrentQueue<HubCall> _hubCalls = new();
    private readonly ConcurrentQueue<RestCall> _posts = new();
    // Connection request ids sent to an agent, and whether its authentication / consent answer came.
    private readonly ConcurrentDictionary<string, bool> _authenticationAnswered = new();
    private readonly ConcurrentDictionary<string, bool> _consentAnswered = new();
    private WebApplication? _app;

    private BrokerStub() { }

    public string BaseUrl { get; private set; } = string.Empty;
    public IReadOnlyList<HubCall> HubCalls => _hubCalls.ToArray();
    public IReadOnlyList<RestCall> Posts => _posts.ToArray();
    public bool IsAgentConnected(string clientId) => _connected.ContainsKey(clientId);

    public void AddProvisioningKey(string key) => _provisioningKeys[key] = 0;

    /// <summary>
    /// Sets the JSON answered to <c>GET /api/v1/agents/{any clientId}/{endpoint}</c>; an endpoint with a
    /// query ("management-policy?type=reporting") wins over the bare path. Unset paths answer 404.
    /// </summary>
    public void SetGetResponse(string endpoint, string json) => _getResponses[endpoint.TrimStart('/')] = json;

    /// <summary>
    /// Sends a hub message (broker to agent) to every connection of the given client; the request id of
    /// an <c>OnConnectionRequest</c> awaits one answer of each kind (sending it again does not renew it).
    /// </summary>
    public Task SendToAgentAsync(string clientId, string method, params object?[] args)
    {
        if (method == "OnConnectionRequest" && args.Length > 0 &&
            Prop(JsonSerializer.SerializeToElement(args[0]), "authenticationRequestId")?.GetString() is { Length: > 0 } requestId)
        {
            _authenticationAnswered.TryAdd(requestId, false);
            _consentAnswered.TryAdd(requestId, false);
        }
        return _app!.Services.GetRequiredService<IHubContext<AgentHub>>().Clients.Group(clientId).SendCoreAsync(method, args);
    }

    internal bool TakeAuthenticationAnswer(JsonElement requestId) => TakeAnswer(_authenticationAnswered, requestId);

    internal bool TakeConsentAnswer(JsonElement requestId) => TakeAnswer(_consentAnswered, requestId);

    /// <summary>True once for a request id sent in an <c>OnConnectionRequest</c>, false otherwise.</summary>
    private static bool TakeAnswer(ConcurrentDictionary<string, bool> answered, JsonElement requestId) =>
        requestId.ValueKind == JsonValueKind.String && answered.TryUpdate(requestId.GetString()!, true, false);

    public async Task<HubCall> WaitForHubCallAsync(string method, TimeSpan timeout) =>
        await WaitAsync(() => _hubCalls.FirstOrDefault(c => c.Method == method), timeout)
        ?? throw new TimeoutException($"No hub call '{method}' within {timeout}.");

    public async Task WaitForAgentAsync(string clientId, TimeSpan timeout)
    {
        if (await WaitAsync(() => IsAgentConnected(clientId) ? clientId : null, timeout) is null)
            throw new TimeoutException($"Agent '{clientId}' did not connect within {timeout}.");
    }

    /// <summary>Starts the stand-in on a 127.0.0.1 URL (port 0 picks a free port).</summary>
    public static async Task<BrokerStub> StartAsync(string url = "http://127.0.0.1:0")
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1")
            throw new ArgumentException("The broker stand-in binds to 127.0.0.1 only.", nameof(url));

        var stub = new BrokerStub();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(stub);
        // Room for the agent's largest message, a 256 KiB download chunk in JSON.
        builder.Services.AddSignalR(o =>
        {
            o.AddFilter(new RecordingFilter(stub));
            o.MaximumReceiveMessageSize = 1024 * 1024;
        });
        var app = builder.Build();
        app.Urls.Clear();
        app.Urls.Add(url);

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/hubs/agent") && stub.ClientIdOf(ctx) is null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapPost("/api/v1/agents/token", (Delegate)stub.IssueTokenAsync);
        app.MapPost("/api/v1/agents/{clientId}/{**endpoint}", async (string clientId, string endpoint, HttpContext ctx) =>
        {
            if (stub.ClientIdOf(ctx) is null) return Results.Unauthorized();
            using var reader = new StreamReader(ctx.Request.Body);
            stub._posts.Enqueue(new RestCall(clientId, endpoint + ctx.Request.QueryString, await reader.ReadToEndAsync()));
            return Results.Ok(new { success = true });
        });
        app.MapGet("/api/v1/agents/{clientId}/{**endpoint}", (string clientId, string endpoint, HttpContext ctx) =>
        {
            if (stub.ClientIdOf(ctx) is null) return Results.Unauthorized();
            return stub._getResponses.TryGetValue(endpoint + ctx.Request.QueryString, out var json) ||
                   stub._getResponses.TryGetValue(endpoint, out json)
                ? Results.Content(json, "application/json")
                : Results.NotFound();
        });
        app.MapHub<AgentHub>("/hubs/agent");

        await app.StartAsync();
        stub._app = app;
        stub.BaseUrl = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
        return stub;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    private async Task<IResult> IssueTokenAsync(HttpContext ctx)
    {
        JsonElement body;
        try { body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
        catch (JsonException) { return Results.BadRequest(); }

        var sentSecret = Prop(body, "deviceSecret")?.GetString();
        var key = Prop(body, "provisioningKey")?.GetString();
        string? issuedSecret = null;
        if (string.IsNullOrEmpty(sentSecret) || !_secrets.TryGetValue(sentSecret, out var clientId))
        {
            if (string.IsNullOrEmpty(key) || !_provisioningKeys.ContainsKey(key)) return Results.Unauthorized();
            var deviceInfo = Prop(body, "deviceInfo");
            clientId = deviceInfo is { ValueKind: JsonValueKind.Object } ? Prop(deviceInfo.Value, "clientId")?.GetString() : null;
            if (string.IsNullOrWhiteSpace(clientId)) clientId = "stub-" + RandomNumberGenerator.GetHexString(8, true);
            if (string.IsNullOrEmpty(sentSecret)) sentSecret = issuedSecret = RandomNumberGenerator.GetHexString(32, true);
            _secrets[sentSecret] = clientId;
        }

        var token = RandomNumberGenerator.GetHexString(40, true);
        _tokens[token] = clientId;
        return Results.Ok(new { clientId, deviceSecret = issuedSecret, accessToken = token, expiresInSeconds = 3600 });
    }

    internal string? ClientIdOf(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? auth["Bearer ".Length..].Trim()
            : ctx.Request.Query["access_token"].ToString();
        return token.Length > 0 && _tokens.TryGetValue(token, out var clientId) ? clientId : null;
    }

    internal void Connected(string clientId, bool connected)
    {
        if (connected) _connected[clientId] = 0; else _connected.TryRemove(clientId, out _);
    }

    private static JsonElement? Prop(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in obj.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind != JsonValueKind.Null)
                return p.Value;
        return null;
    }

    private static async Task<T?> WaitAsync<T>(Func<T?> probe, TimeSpan timeout) where T : class
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            if (probe() is { } found) return found;
            if (DateTime.UtcNow >= until) return null;
            await Task.Delay(20);
        }
    }

    private sealed class RecordingFilter(BrokerStub stub) : IHubFilter
    {
        public ValueTask<object?> InvokeMethodAsync(HubInvocationContext context, Func<HubInvocationContext, ValueTask<object?>> next)
        {
            var clientId = context.Context.Items["clientId"] as string ?? string.Empty;
            stub._hubCalls.Enqueue(new HubCall(clientId, context.HubMethodName, JsonSerializer.Serialize(context.HubMethodArguments)));
            return next(context);
        }
    }
}

/// <summary>
/// The agent hub. SignalR binds by name and argument count, so each agent-to-broker method the agent
/// invokes is declared; every one answers <c>true</c> (a neutral success), but for the per-request
/// authentication and consent answers, which are <c>true</c> only for a pending request id.
/// </summary>
public sealed class AgentHub(BrokerStub stub) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var clientId = stub.ClientIdOf(Context.GetHttpContext()!) ?? string.Empty;
        Context.Items["clientId"] = clientId;
        await Groups.AddToGroupAsync(Context.ConnectionId, clientId);
        stub.Connected(clientId, true);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        stub.Connected(Context.Items["clientId"] as string ?? string.Empty, false);
        return Task.CompletedTask;
    }

    // Connection and streaming (clientId, payload)
    public bool RegisterAgent(JsonElement registration) => true;
    public bool Heartbeat(JsonElement clientId) => true;
    public bool SendScreenFrame(JsonElement clientId, JsonElement frame) => true;
    public bool SendAudioChunk(JsonElement clientId, JsonElement chunk) => true;
    public bool SendChatMessage(JsonElement clientId, JsonElement message) => true;
    public bool SendClipboardData(JsonElement clientId, JsonElement data) => true;
    public bool RequestDisconnectAllViewers(JsonElement clientId) => true;
    public bool RdpTunnelClosed(JsonElement clientId, JsonElement channelId, JsonElement reason) => true;

    // Displays and quality
    public bool DisplaysInfo(JsonElement clientId, JsonElement displays) => true;
    public bool DisplayChanged(JsonElement clientId, JsonElement index, JsonElement width, JsonElement height) => true;
    public bool DisplayResolutionChanged(JsonElement result) => true;
    public bool QualityLevelApplied(JsonElement ack) => true;

    // Authentication and consent
    public bool AuthenticationResult(JsonElement clientId, JsonElement approved) => true;
    public bool AuthenticationResultForRequest(JsonElement clientId, JsonElement requestId, JsonElement approved) => stub.TakeAuthenticationAnswer(requestId);
    public bool ConsentResult(JsonElement clientId, JsonElement approved) => true;
    public bool ConsentResultForRequest(JsonElement clientId, JsonElement requestId, JsonElement approved) => stub.TakeConsentAnswer(requestId);

    // Management results (clientId, result)
    public bool ManagementCommandReceived(JsonElement receipt) => true;
    public bool ApplicationDeployResult(JsonElement clientId, JsonElement result) => true;
    public bool ThirdPartyPatchResult(JsonElement clientId, JsonElement result) => true;
    public bool PrinterJobResult(JsonElement clientId, JsonElement result) => true;
    public bool PrinterDiscoveryResult(JsonElement clientId, JsonElement result) => true;
    public bool SystemInfoResult(JsonElement clientId, JsonElement result) => true;
    public bool AiShellUploadResult(JsonElement clientId, JsonElement result) => true;
    public bool WindowsUpdateListResult(JsonElement clientId, JsonElement result) => true;
    public bool WindowsUpdateInstallResult(JsonElement clientId, JsonElement result) => true;
    public bool WindowsUpdateScheduleResult(JsonElement clientId, JsonElement result) => true;

    // Files
    public bool FileSystemOperationResult(JsonElement clientId, JsonElement operationId, JsonElement result) => true;
    public bool SendFileTransferRequest(JsonElement clientId, JsonElement request) => true;
    public bool SendFileTransferChunk(JsonElement clientId, JsonElement chunk) => true;
    public bool CompleteFileTransfer(JsonElement clientId, JsonElement transferId) => true;
    public bool FileTransferFailed(JsonElement clientId, JsonElement info) => true;
}

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

/// <summary>
/// Management commands served by BrokerConnectionService itself; needs the whole class in the
/// agent build.
/// </summary>
public sealed class ManagementCommandTests : IDisposable
{
    private readonly List<string> _cleanup = new();
    private readonly BrokerConnectionService _service = new(
        NullLogger<BrokerConnectionService>.Instance, new MemoryConfig(new() { ServerUrl = "", ClientId = "c1" }), new ServiceCollection().BuildServiceProvider(),
        new Tokens(), new AgentRuntimeContext(AgentSessionRole.Unknown));

    public void Dispose()
    {
        foreach (var path in _cleanup)
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
    }

    private sealed class Tokens : IAgentTokenProvider
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>("token");
        public void Invalidate() { }
    }

    private static object? Call(object? target, string name, params object[] args) =>
        typeof(BrokerConnectionService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!
            .Invoke(target, args);

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>A BrokerConnectionService connected to the stand-in's hub under the given client ID.</summary>
    private sealed class HubAgent : IAsyncDisposable
    {
        private AgentTokenProvider _tokens = null!;
        private BrokerConnectionService _broker = null!;

        public static async Task<HubAgent> ConnectAsync(BrokerStub.BrokerStub stub, string clientId)
        {
            var config = new MemoryConfig(new AgentConfiguration
            {
                ServerUrl = stub.BaseUrl, TenantId = "tenant-1", ProvisioningKey = BrokerStub.BrokerStub.DefaultProvisioningKey, ClientId = clientId
            });
            var agent = new HubAgent { _tokens = new AgentTokenProvider(config, NullLogger<AgentTokenProvider>.Instance) };
            agent._broker = new BrokerConnectionService(NullLogger<BrokerConnectionService>.Instance, config,
                new ServiceCollection().BuildServiceProvider(), agent._tokens, new AgentRuntimeContext(AgentSessionRole.Unknown));
            await agent._broker.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(30));
            await stub.WaitForAgentAsync(clientId, TimeSpan.FromSeconds(10));
            return agent;
        }

        public async ValueTask DisposeAsync()
        {
            await _broker.DisconnectAsync();
            _broker.Dispose();
            _tokens.Dispose();
        }
    }

    [Fact]
    public async Task Management_commands_from_the_hub_are_acknowledged_and_answered_once_per_command_id()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        const string clientId = "mgmt-agent";
        await using var agent = await HubAgent.ConnectAsync(stub, clientId);

        var discovery = new PrinterDiscoveryRequest { ClientId = clientId, CommandId = "disc-1" };
        await stub.SendToAgentAsync(clientId, "PrinterDiscoveryRequest", discovery);
        await stub.SendToAgentAsync(clientId, "PrinterDiscoveryRequest", discovery);
        await stub.SendToAgentAsync(clientId, "SystemInfoRequest", new SystemInfoRequest { ClientId = clientId, CommandId = "info-1" });
        await stub.SendToAgentAsync(clientId, "ThirdPartyPatchRequest",
            new ThirdPartyPatchRequest { ClientId = clientId, CommandId = "patch-1", Provider = "none" });
        await stub.SendToAgentAsync(clientId, "GetWindowsUpdates", new WindowsUpdateListRequest { ClientId = clientId, CommandId = "wu-1" });

        foreach (var result in new[] { "PrinterDiscoveryResult", "SystemInfoResult", "ThirdPartyPatchResult", "WindowsUpdateListResult" })
            await stub.WaitForHubCallAsync(result, TimeSpan.FromSeconds(30));
        await Task.Delay(300);
        var calls = stub.HubCalls;
        Assert.Equal(5, calls.Count(c => c.Method == "ManagementCommandReceived"));
        Assert.Single(calls, c => c.Method == "PrinterDiscoveryResult");
    }

    [Fact]
    public async Task A_Windows_Update_schedule_from_the_hub_is_answered_and_listed()
    {
        await using var stub = await BrokerStub.BrokerStub.StartAsync();
        await using var agent = await HubAgent.ConnectAsync(stub, "wu-agent");
        var commandId = Guid.NewGuid().ToString("N");

        await stub.SendToAgentAsync("wu-agent", "ScheduleWindowsUpdates", new WindowsUpdateScheduleRequest
        {
            ClientId = "wu-agent", CommandId = commandId, ScheduledUtc = DateTime.UtcNow.AddYears(50), UpdateIds = ["kb-1"]
        });
        var scheduled = await stub.WaitForHubCallAsync("WindowsUpdateScheduleResult", TimeSpan.FromSeconds(30));
        await stub.SendToAgentAsync("wu-agent", "GetWindowsUpdates", new WindowsUpdateListRequest { ClientId = "wu-agent", CommandId = "list-" + commandId });
        var listed = await stub.WaitForHubCallAsync("WindowsUpdateListResult", TimeSpan.FromSeconds(30));

        using var answer = JsonDocument.Parse(scheduled.ArgsJson);
        Assert.True(answer.RootElement[1].GetProperty("success").GetBoolean(), scheduled.ArgsJson);
        Assert.Contains(answer.RootElement[1].GetProperty("scheduleId").GetString()!, listed.ArgsJson);
    }

    [Fact]
    public async Task A_package_whose_hash_does_not_match_is_refused_before_it_runs()
    {
        var payload = Encoding.UTF8.GetBytes("not a real installer");
        using var listener = StartServer(payload, out var url);

        var refused = await (Task<PackageInstallResponse>)Call(_service, "HandlePackageInstallAsync", new PackageInstallRequest
        {
            PackageUrl = url, Sha256 = Sha(Encoding.UTF8.GetBytes("other")), FileName = "setup.exe", AllowCache = false
        })!;
        var accepted = await (Task<PackageInstallResponse>)Call(_service, "HandlePackageInstallAsync", new PackageInstallRequest
        {
            PackageUrl = url, Sha256 = " sha256:" + Sha(payload).ToUpperInvariant(), FileName = "setup.exe", AllowCache = false
        })!;
        _cleanup.Add(Path.GetDirectoryName(refused.InstalledPath!)!);
        _cleanup.Add(Path.GetDirectoryName(accepted.InstalledPath!)!);

        Assert.False(refused.Success);
        Assert.Equal("SHA256 mismatch", refused.ErrorMessage);
        Assert.Null(refused.ExitCode);
        // The matching hash gets as far as running the installer (which cannot start here).
        Assert.NotNull(accepted.ExitCode);
    }

    [Fact]
    public async Task A_driver_package_from_another_host_than_the_broker_is_fetched_without_the_agent_token()
    {
        var authorizations = new ConcurrentQueue<string?>();
        using var listener = StartServer(Encoding.UTF8.GetBytes("not a zip"), out var url, authorizations);

        var result = await (Task<PrinterJobResponse>)Call(_service, "HandlePrinterJobAsync", new PrinterJobRequest
        {
            QueueName = "Office", PrinterIp = "127.0.0.1", DriverName = "Generic Driver", DriverPackageUrl = url
        })!;

        Assert.False(result.Success);
        Assert.Null(Assert.Single(authorizations));
    }

    private static HttpListener StartServer(byte[] payload, out string url, ConcurrentQueue<string?>? authorizations = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    authorizations?.Enqueue(context.Request.Headers["Authorization"]);
                    context.Response.ContentLength64 = payload.Length;
                    await context.Response.OutputStream.WriteAsync(payload);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }
            }
        });
        url = $"http://127.0.0.1:{port}/files/setup.exe";
        return listener;
    }

    private async Task<AiShellUploadResponse> Upload(string path, byte[] data, string? sha, bool extract = false, int chunk = 4)
    {
        var start = await _service.BeginAiShellUploadAsync(new AiShellUploadStartRequest
        {
            ClientId = "c1", CommandId = "s", ShellId = "shell-1", Path = path, TotalBytes = data.Length, Sha256 = sha, ExtractZip = extract
        });
        Assert.True(start.Success, start.ErrorMessage);
        _cleanup.Add(start.Path);
        for (var i = 0; i * chunk < data.Length; i++)
        {
            var written = await _service.WriteAiShellUploadChunkAsync(new AiShellUploadChunkRequest
            {
                ClientId = "c1", ShellId = "shell-1", Sequence = i, Data = data.Skip(i * chunk).Take(chunk).ToArray()
            });
            Assert.True(written.Success, written.ErrorMessage);
        }
        return start;
    }

    [Fact]
    public async Task An_upload_is_written_in_ordered_chunks_and_moved_to_its_path_when_finished()
    {
        var data = Encoding.UTF8.GetBytes("hello upload");
        var start = await Upload(@"C:\sv-upload-" + Guid.NewGuid().ToString("N") + ".bin", data, Sha(data));
        var outOfOrder = await _service.WriteAiShellUploadChunkAsync(new AiShellUploadChunkRequest { ShellId = "shell-1", Sequence = 7, Data = [1] });

        var finished = await _service.FinishAiShellUploadAsync(new AiShellUploadFinishRequest { ClientId = "c1", ShellId = "shell-1" });

        Assert.False(outOfOrder.Success);
        Assert.Equal(7, outOfOrder.Sequence);
        Assert.True(finished.Success, finished.ErrorMessage);
        Assert.Equal(data.Length, finished.BytesWritten);
        Assert.Equal(Sha(data), finished.Sha256);
        Assert.Equal(data, await File.ReadAllBytesAsync(start.Path));
    }

    [Fact]
    public async Task An_upload_whose_hash_or_size_is_wrong_is_refused_and_not_written()
    {
        var data = Encoding.UTF8.GetBytes("hello upload");
        var start = await Upload(@"C:\sv-upload-" + Guid.NewGuid().ToString("N") + ".bin", data, Sha(Encoding.UTF8.GetBytes("other")));
        var wrongHash = await _service.FinishAiShellUploadAsync(new AiShellUploadFinishRequest { ShellId = "shell-1" });

        var second = await _service.BeginAiShellUploadAsync(new AiShellUploadStartRequest { ShellId = "shell-1", Path = @"C:\sv-upload-" + Guid.NewGuid().ToString("N"), TotalBytes = 10 });
        var tooLarge = await _service.WriteAiShellUploadChunkAsync(new AiShellUploadChunkRequest { ShellId = "shell-1", Sequence = 0, Data = new byte[11] });
        var incomplete = await _service.FinishAiShellUploadAsync(new AiShellUploadFinishRequest { ShellId = "shell-1" });
        var noUpload = await _service.WriteAiShellUploadChunkAsync(new AiShellUploadChunkRequest { ShellId = "shell-1", Sequence = 0, Data = [1] });

        Assert.False(wrongHash.Success);
        Assert.Contains("SHA-256", wrongHash.ErrorMessage);
        Assert.False(File.Exists(start.Path));
        Assert.True(second.Success, second.ErrorMessage);
        Assert.False(tooLarge.Success);
        Assert.Contains("declared", tooLarge.ErrorMessage);
        Assert.False(incomplete.Success);
        Assert.Contains("incomplete", incomplete.ErrorMessage);
        Assert.False(noUpload.Success);
    }

    [Fact]
    public async Task A_finished_upload_with_a_manifest_is_deployed_into_its_directory()
    {
        var windowsPath = @"C:\sv-deploy-" + Guid.NewGuid().ToString("N");
        var destination = Path.GetFullPath(windowsPath);
        Directory.CreateDirectory(destination);
        _cleanup.Add(destination);
        var backups = Directory.CreateTempSubdirectory("sv-backup-").FullName;
        _cleanup.Add(backups);
        await File.WriteAllTextAsync(Path.Combine(destination, "app.txt"), "old");
        byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
        byte[] archive;
        using (var buffer = new MemoryStream())
        {
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (name, text) in new[] { ("app.txt", "new"), ("sub/extra.txt", "extra") })
                {
                    await using var entry = zip.CreateEntry(name).Open();
                    await entry.WriteAsync(Bytes(text));
                }
            }
            archive = buffer.ToArray();
        }

        await Upload(windowsPath, archive, Sha(archive), chunk: 100);
        var finished = await _service.FinishAiShellUploadAsync(new AiShellUploadFinishRequest
        {
            ShellId = "shell-1",
            Deployment = new AiShellDeploymentManifest
            {
                BackupRoot = backups,
                Files =
                [
                    new AiShellDeploymentFile { Path = "app.txt", Sha256 = Sha(Bytes("new")), ExpectedCurrentSha256 = Sha(Bytes("old")) },
                    new AiShellDeploymentFile { Path = @"sub\extra.txt", Sha256 = Sha(Bytes("extra")), ExpectedCurrentSha256 = "absent" }
                ]
            }
        });

        Assert.True(finished.Success, finished.ErrorMessage);
        Assert.True(finished.ManifestDeploymentSupported);
        Assert.All(finished.Deployment!.Files, f => Assert.Equal("replaced", f.Status));
        Assert.Equal("new", await File.ReadAllTextAsync(Path.Combine(destination, "app.txt")));
        Assert.Equal("extra", await File.ReadAllTextAsync(Path.Combine(destination, "sub", "extra.txt")));
    }

    [Fact]
    public void Winget_output_is_read_from_json_or_from_the_table()
    {
        const string json = """{"Data":[{"PackageIdentifier":"Git.Git","PackageName":"Git","PackageVersion":"2.40","AvailableVersion":"2.45","Source":"winget"},{"Source":"x"}]}""";
        const string table = "Name  Id       Version Available Source\n" +
                             "--------------------------------------\n" +
                             "Git   Git.Git  2.40    2.45      winget\n" +
                             "7-Zip 7zip.7z  22.01   23.01     winget\n";

        var fromJson = (List<ThirdPartyPatchUpdate>)Call(null, "ParseWingetUpdates", json)!;
        var fromTable = (List<ThirdPartyPatchUpdate>)Call(null, "ParseWingetUpdates", table)!;

        var git = Assert.Single(fromJson);
        Assert.Equal(("Git.Git", "2.40", "2.45"), (git.Id, git.Version, git.AvailableVersion));
        Assert.Equal(2, fromTable.Count);
        Assert.Equal(("7zip.7z", "22.01", "23.01", "winget"), (fromTable[1].Id, fromTable[1].Version, fromTable[1].AvailableVersion, fromTable[1].Source));
    }

    [Fact]
    public void Chocolatey_outdated_output_keeps_only_pipe_rows()
    {
        const string output = "Chocolatey v2.2.0\nOutdated Packages\ngit|2.40.0|2.45.1|false\n|1|2|false\nbroken|1\nChocolatey has determined 1 package(s) are outdated.\n";

        var updates = (List<ThirdPartyPatchUpdate>)Call(null, "ParseChocoOutdated", output)!;

        var git = Assert.Single(updates);
        Assert.Equal(("git", "git", "2.40.0", "2.45.1", "choco"), (git.Id, git.Name, git.Version, git.AvailableVersion, git.Source));
    }
}

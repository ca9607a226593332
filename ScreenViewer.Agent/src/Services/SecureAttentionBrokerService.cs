using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ScreenViewer.Agent.Infrastructure;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Serves the secure-attention sequence (Ctrl+Alt+Del) for session helpers. Only a service process
/// may raise it, so a helper in a user session asks the service over a local named pipe and the
/// service calls SendSAS.
/// </summary>
public sealed class SecureAttentionBrokerService : BackgroundService
{
    internal const string PipeName = "ScreenViewer.Agent.SecureAttention";
    private const byte RequestSas = 0x01;
    private const byte Succeeded = 0x01;
    private const byte Failed = 0x00;
    private const string SystemPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    private readonly ILogger<SecureAttentionBrokerService> _logger;
    private readonly AgentRuntimeContext _runtime;

    public SecureAttentionBrokerService(ILogger<SecureAttentionBrokerService> logger, AgentRuntimeContext runtime)
    {
        _logger = logger;
        _runtime = runtime;
    }

    /// <summary>
    /// Asks the service process to raise the secure-attention sequence. Returns false when no
    /// service answers within a few seconds or the service could not raise it.
    /// </summary>
    public static async Task<bool> RequestSecureAttentionAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(new[] { RequestSas }, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            var reply = new byte[1];
            return await pipe.ReadAsync(reply, timeout.Token) == 1 && reply[0] == Succeeded;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            return false;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // SendSAS works only from a service; session helpers and interactive processes are the
        // requesting side.
        if (!OperatingSystem.IsWindows() || _runtime.IsRoleAwareSessionHelper || Environment.UserInteractive)
            return;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var server = CreateServer();
                await server.WaitForConnectionAsync(stoppingToken);
                await ServeAsync(server, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Secure attention request failed");
                try { await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); } catch (OperationCanceledException) { break; }
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static NamedPipeServerStream CreateServer()
    {
        // Session helpers run as the signed-in user, so authenticated users may connect; the
        // caller's executable is checked per request.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    [SupportedOSPlatform("windows")]
    private async Task ServeAsync(NamedPipeServerStream server, CancellationToken stoppingToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        var request = new byte[1];
        if (await server.ReadAsync(request, timeout.Token) != 1 || request[0] != RequestSas) return;

        var ok = false;
        if (!IsAgentClient(server))
        {
            _logger.LogWarning("Secure attention request refused: the caller is not this agent");
        }
        else
        {
            ok = RaiseSecureAttention();
        }

        await server.WriteAsync(new[] { ok ? Succeeded : Failed }, timeout.Token);
        await server.FlushAsync(timeout.Token);
    }

    /// <summary>Only the agent's own executable (a session helper) may ask for the sequence.</summary>
    [SupportedOSPlatform("windows")]
    private bool IsAgentClient(NamedPipeServerStream server)
    {
        try
        {
            if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out var processId)) return false;
            using var client = Process.GetProcessById((int)processId);
            var clientPath = client.MainModule?.FileName;
            return clientPath != null && Environment.ProcessPath != null &&
                   string.Equals(Path.GetFullPath(clientPath), Path.GetFullPath(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not identify the secure attention caller");
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool RaiseSecureAttention()
    {
        try
        {
            if (!EnsureServicesMayGenerateSas()) return false;
            SendSAS(false);
            _logger.LogInformation("Secure attention sequence sent for a session helper");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SendSAS failed");
            return false;
        }
    }

    /// <summary>
    /// SendSAS is ignored unless the SoftwareSASGeneration policy allows services (bit 1). The
    /// value is written only when absent; a policy an administrator set without the bit stands.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool EnsureServicesMayGenerateSas()
    {
        using var key = Registry.LocalMachine.CreateSubKey(SystemPolicyKey, writable: true);
        var current = key.GetValue("SoftwareSASGeneration");
        if (current is int value && (value & 1) != 0) return true;
        if (current is not null)
        {
            _logger.LogWarning("Secure attention request refused: the SoftwareSASGeneration policy ({Value}) does not allow services", current);
            return false;
        }
        key.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);
        _logger.LogInformation("Allowed services to generate the secure attention sequence (SoftwareSASGeneration=1)");
        return true;
    }

    [DllImport("sas.dll")]
    private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint clientProcessId);
}

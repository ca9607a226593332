/*
 * Runs management requests so that each one ends with a result sent to the broker over the SignalR
 * hub connection, addressed by a client id. When a handler throws, the exception is logged and
 * replaced by a response with Success false and the exception message. The upload handlers use an
 * empty request in place of null and copy the dispatch id onto the result. A separate receipt
 * method acknowledges a management command by id. It sends nothing when the id is blank or the hub
 * is not Connected, and it logs a failed send instead of throwing.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenViewer.Shared.Models;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Management requests run with their result, or a failure result, sent back to the broker, and
/// the receipt that acknowledges a management command.
/// </summary>
public partial class BrokerConnectionService : IBrokerConnectionService, IDisposable
{
    private async Task HandleStartApplicationDeployAsync(StartApplicationDeployRequest request)
    {
        ApplicationDeployResponse result;
        try
        {
            result = await HandleApplicationDeployAsync(request);
        }
        catch (Exception ex)
        {
            result = new ApplicationDeployResponse
            {
                Success = false,
                ErrorMessage = ex.Message,
                ResultState = "failed"
            };
            _logger.LogError(ex, "Error handling application deploy");
        }

        // Set after the try/catch, so both a handler result and a built failure result carry the
        // request's command id.
        result.CommandId = request.CommandId;

        // The null-conditional check skips this step when Config is null. For the "user" context,
        // the SID of the identity the agent process runs under is attached, and the using
        // statement disposes that WindowsIdentity.
        if (request.Config?.ExecutionContext == "user")
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            result.ExecutionUserSid = identity.User?.Value;
        }

        await _connection!.InvokeAsync("ApplicationDeployResult", request.ClientId, result);
    }

    private async Task HandleThirdPartyPatchRequestAsync(ThirdPartyPatchRequest request)
    {
        ThirdPartyPatchResponse result;
        try
        {
            result = await HandleThirdPartyPatchAsync(request);
        }
        catch (Exception ex)
        {
            result = new ThirdPartyPatchResponse
            {
                Success = false,
                ErrorMessage = ex.Message
            };
            _logger.LogError(ex, "Error handling third-party patch request");
        }

        await _connection!.InvokeAsync("ThirdPartyPatchResult", request.ClientId, result);
    }

    private async Task HandlePrinterJobRequestAsync(PrinterJobRequest request)
    {
        PrinterJobResponse result;
        try
        {
            result = await HandlePrinterJobAsync(request);
        }
        catch (Exception ex)
        {
            result = new PrinterJobResponse
            {
                Success = false,
                ErrorMessage = ex.Message
            };
            _logger.LogError(ex, "Error handling printer job");
        }

        await _connection!.InvokeAsync("PrinterJobResult", request.ClientId, result);
    }

    private async Task HandlePrinterDiscoveryRequestAsync(PrinterDiscoveryRequest request)
    {
        PrinterDiscoveryResponse result;
        try
        {
            // This call is synchronous, but it sits inside the try, so its exceptions still become
            // a failure result.
            result = HandlePrinterDiscovery();
        }
        catch (Exception ex)
        {
            result = new PrinterDiscoveryResponse
            {
                Success = false,
                ErrorMessage = ex.Message
            };
            _logger.LogError(ex, "Error handling printer discovery");
        }

        await _connection!.InvokeAsync("PrinterDiscoveryResult", request.ClientId, result);
    }

    private Task HandleSystemInfoRequestAsync(SystemInfoRequest request)
    {
        // Unlike the other handlers, this one has no try/catch. Only the client id is passed on,
        // and any exception reaches the caller.
        return SendSystemInfoResultAsync(request.ClientId);
    }

    private async Task HandleAiShellUploadChunkRequestAsync(AiShellUploadChunkRequest? request)
    {
        // The writer always receives an object. The dispatch id is read from the original request,
        // so it stays null when the request was null. The result's own ClientId, not the
        // request's, picks the recipient.
        var result = await WriteAiShellUploadChunkAsync(request ?? new AiShellUploadChunkRequest());
        result.DispatchId = request?.DispatchId;
        await SendAiShellUploadResultAsync(result.ClientId, result);
    }

    private async Task HandleAiShellUploadFinishRequestAsync(AiShellUploadFinishRequest? request)
    {
        var result = await FinishAiShellUploadAsync(request ?? new AiShellUploadFinishRequest());
        result.DispatchId = request?.DispatchId;
        await SendAiShellUploadResultAsync(result.ClientId, result);
    }

    private async Task SendManagementCommandReceiptAsync(string clientId, string commandName, string commandId)
    {
        // A blank command id leaves nothing to acknowledge, so no receipt is sent.
        if (string.IsNullOrWhiteSpace(commandId))
        {
            return;
        }

        // The field is read once into a local, so the null and state checks and the later invoke
        // use the same connection instance.
        var connection = _connection;
        if (connection == null || connection.State != HubConnectionState.Connected)
        {
            _logger.LogWarning(
                "[Agent] Cannot ack management command={CommandName} commandId={CommandId}; broker connection is not connected",
                commandName, commandId);
            return;
        }

        var receipt = new ManagementCommandReceipt
        {
            ClientId = clientId,
            CommandId = commandId,
            CommandName = commandName,
            AgentConnectionId = connection.ConnectionId ?? string.Empty,
            SessionRole = _runtimeContext.SessionRole,
            ReceivedUtc = DateTime.UtcNow
        };

        // Send failures are only logged, so the caller never sees an exception from the receipt.
        try
        {
            await connection.InvokeAsync("ManagementCommandReceived", receipt);
            _logger.LogInformation(
                "[Agent] Management command receipt sent command={CommandName} commandId={CommandId} clientId={ClientId} role={SessionRole}",
                commandName, commandId, clientId, _runtimeContext.SessionRole);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[Agent] Failed to send management command receipt command={CommandName} commandId={CommandId}",
                commandName, commandId);
        }
    }
}

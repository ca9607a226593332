/*
 * Sends the user's approval or refusal of an authentication or consent prompt back to the hub.
 * With a request id, it calls the hub method named with a "ForRequest" suffix and returns the
 * hub's bool answer. Without one, it calls the plain method and returns true.
 */
using Microsoft.AspNetCore.SignalR.Client;
namespace ScreenViewer.Agent.Core.Services;

public static class AuthenticationResultReporter
{
    public const string CapabilityHeader = "X-Agent-Auth-Correlation";

    public static Task<bool> AuthenticationAsync(
        HubConnection connection, string clientId, string? requestId, bool approved) =>
        SendAsync(connection, "AuthenticationResult", clientId, requestId, approved);

    public static Task<bool> ConsentAsync(
        HubConnection connection, string clientId, string? requestId, bool approved) =>
        SendAsync(connection, "ConsentResult", clientId, requestId, approved);

    private static async Task<bool> SendAsync(
        HubConnection connection, string method, string clientId, string? requestId, bool approved)
    {
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            return await connection.InvokeAsync<bool>(method + "ForRequest", clientId, requestId, approved);
        }

        await connection.InvokeAsync(method, clientId, approved);
        return true;
    }
}

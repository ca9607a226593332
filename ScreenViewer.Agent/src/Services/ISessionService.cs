/*
 * Contract for a session's lifecycle: StartAsync and StopAsync bracket it,
 * AuthenticateSessionAsync checks each ConnectRequest, and session passwords can be read,
 * regenerated or newly generated, with SessionPasswordChanged carrying the new SessionPassword.
 */
using System;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    public interface ISessionService
    {
        Task StartAsync();
        Task StopAsync();
        Task<bool> AuthenticateSessionAsync(ConnectRequest request);
        SessionPassword GetCurrentSessionPassword();
        void RegenerateSessionPassword();
        SessionPassword GenerateNewPassword();
        SessionRuntimeStats GetRuntimeStats();
        bool IsSessionActive { get; }
        event EventHandler<SessionPassword> SessionPasswordChanged;
    }
}

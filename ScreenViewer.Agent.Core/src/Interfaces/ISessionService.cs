/*
 * Runs the session lifecycle through start, end and stop, authenticates connect requests, and
 * handles a session password that can be read, regenerated or newly generated, with change
 * notification and runtime statistics.
 */
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

/// <summary>
/// Mutable counters in which every property is settable; the frame and byte totals are long values
/// and the last size is stored as ints.
/// </summary>
public class SessionRuntimeStats
{
    public long FramesSent { get; set; }
    public long BytesSent { get; set; }
    public long FramesDropped { get; set; }
    public int LastWidth { get; set; }
    public int LastHeight { get; set; }
}

public interface ISessionService
{
    event System.EventHandler<SessionPassword> SessionPasswordChanged;
    Task StartAsync();
    Task EndSessionAsync();
    Task StopAsync();
    Task<bool> AuthenticateSessionAsync(ConnectRequest request);
    SessionPassword GetCurrentSessionPassword();
    void RegenerateSessionPassword();
    SessionPassword GenerateNewPassword();
    SessionRuntimeStats GetRuntimeStats();
}

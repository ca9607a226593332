using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Transport to the broker; the frame, audio and chat Send methods report success as a bool, so
    /// callers must check it rather than expect an exception.
    /// </summary>
    public interface IBrokerConnectionService : IDisposable
    {
        Task ConnectAsync();
        Task DisconnectAsync();
        Task SendHeartbeatAsync();
        Task<bool> SendScreenFrame(ScreenFrame frame, CancellationToken cancellationToken = default);
        Task<bool> SendAudioChunk(AudioChunk chunk);
        Task<bool> SendChatMessage(ChatMessage message);
        /// <summary>
        /// The method name and arguments are passed on untyped, so a mismatch shows up only at run
        /// time.
        /// </summary>
        Task InvokeAsync(string methodName, params object[] args);
        Task SendDisplaysInfoAsync(string clientId, List<DisplayInfo> displays);
        
        bool IsConnected { get; }
        /// <summary>
        /// Handlers return Task so the connection can await each one.
        /// </summary>
        event Func<ConnectRequest, Task>? OnConnectionRequest;
        event Func<InputEvent, Task>? OnInputEvent;
        event Func<FileTransferRequest, Task>? OnFileTransferRequest;
        event Func<ClipboardData, Task>? OnClipboardSync;

        /// <summary>
        /// The scan always uses the configured update source; a true searchOnline is logged and
        /// ignored.
        /// </summary>
        Task PerformPeriodicWindowsUpdateScanAsync(bool searchOnline = false);
        Task RunWindowsUpdateScheduleAsync(System.Threading.CancellationToken cancellationToken);
        Task PerformPeriodicPrinterDiscoveryAsync();
        Task PerformPeriodicThirdPartyPatchScanAsync(string? provider = null);
        Task PerformPeriodicHardwareInventoryAsync();

        /// <summary>
        /// Scan installed software and report it to the broker.
        /// </summary>
        Task PerformPeriodicSoftwareInventoryAsync();
    }
}

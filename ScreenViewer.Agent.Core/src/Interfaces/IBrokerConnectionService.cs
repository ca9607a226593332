/*
 * Connection to a broker: it connects, disconnects and sends heartbeats, and it sends screen
 * frames, audio chunks, chat messages, display lists or named invocations, while raising async
 * events for incoming connection requests, input, file transfers and clipboard data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IBrokerConnectionService : IDisposable
{
    Task ConnectAsync();
    Task DisconnectAsync();
    Task SendHeartbeatAsync();
    Task<bool> SendScreenFrame(ScreenFrame frame);
    Task<bool> SendAudioChunk(AudioChunk chunk);
    Task SendChatMessage(ChatMessage message);
    
    /// <summary>
    /// Because of params, callers can pass any number of arguments after the method name, including
    /// none.
    /// </summary>
    Task InvokeAsync(string methodName, params object[] args);
    Task SendDisplaysInfoAsync(string clientId, List<DisplayInfo> displays);
	
    bool IsConnected { get; }

    event Func<ConnectRequest, Task> OnConnectionRequest;

	event Func<InputEvent, Task> OnInputEvent;

	event Func<FileTransferRequest, Task> OnFileTransferRequest;

	event Func<ClipboardData, Task> OnClipboardSync;
}

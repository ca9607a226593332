/*
 * Shows a chat notification with an optional title and a default timeout of 4000 ms.
 */
using System;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IChatNotifier : IDisposable
{
	void Show(string message, string? title = null, int timeoutMs = 4000);
}

/*
 * Shows a chat window, adds incoming messages to it, and closes it.
 */
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IChatWindowService
{
	void Show();
	void AppendIncoming(ChatMessage message);
	void Close();
}

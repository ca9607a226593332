using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Manages the chat dialog on the agent.
    /// </summary>
    public interface IChatWindowService
    {
        /// <summary>Bring the chat window to the foreground (creates one if none is open).</summary>
        void Show();

        /// <summary>Append a message from the operator to the chat window.</summary>
        void AppendIncoming(ChatMessage message);

        /// <summary>Close the chat window if one is open.</summary>
        void Close();
    }
}

/*
 * Contract for injecting input: mouse and keyboard events arrive as shared model objects, special
 * keys arrive as a plain string, and each call returns an awaitable Task.
 */
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services
{
    public interface IInputInjectionService
    {
        Task InjectMouseEventAsync(MouseInputEvent mouseEvent);
        Task InjectKeyboardEventAsync(KeyboardInputEvent keyboardEvent);
        Task InjectSpecialKeyAsync(string specialKey);
    }
}

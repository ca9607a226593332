/*
 * Injects mouse events, keyboard events and named special keys, each asynchronously.
 */
using System.Threading.Tasks;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IInputInjectionService
{
	Task InjectMouseEventAsync(MouseInputEvent mouseEvent);
	Task InjectKeyboardEventAsync(KeyboardInputEvent keyboardEvent);
	/// <summary>
	/// The special key is passed as a string, not as a typed event.
	/// </summary>
	Task InjectSpecialKeyAsync(string specialKey);
}

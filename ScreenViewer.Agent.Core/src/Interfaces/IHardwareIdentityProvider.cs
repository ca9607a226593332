/*
 * Returns a hardware identity string asynchronously.
 */
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IHardwareIdentityProvider
{
	Task<string> GetHardwareIdentityAsync();
}

/*
 * Updates the registration asynchronously and returns a bool result.
 */
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IRegistrationService
{
    Task<bool> UpdateRegistrationAsync();
}

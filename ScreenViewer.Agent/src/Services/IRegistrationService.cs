/*
 * Contract with one asynchronous call that updates registration and reports success as a bool.
 */
using System.Threading.Tasks;

namespace ScreenViewer.Agent.Services
{
    public interface IRegistrationService
    {
        Task<bool> UpdateRegistrationAsync();
    }
}

using System.Threading.Tasks;

namespace ScreenViewer.Agent.Services
{
    public interface IAgentConfigurationService
    {
        Task LoadConfigurationAsync();
        AgentConfiguration GetConfiguration();
        Task SaveConfigurationAsync(AgentConfiguration config);
        /// <summary>
        /// Both calls return hardware-based identifiers for this machine as strings.
        /// </summary>
        Task<string> GetMachineGuidAsync();
        Task<string> GetTpmUniqueIdAsync();
    }
}

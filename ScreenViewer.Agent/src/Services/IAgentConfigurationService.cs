using System.Threading.Tasks;

namespace ScreenViewer.Agent.Services
{
    public interface IAgentConfigurationService
    {
        Task LoadConfigurationAsync();
        AgentConfiguration GetConfiguration();
        Task SaveConfigurationAsync(AgentConfiguration config);
        /// <summary>
        /// GetMachineGuidAsync returns the Windows MachineGuid, or a generated fallback when it
        /// cannot be read; GetTpmUniqueIdAsync reads no TPM id and returns null.
        /// </summary>
        Task<string> GetMachineGuidAsync();
        Task<string> GetTpmUniqueIdAsync();
    }
}

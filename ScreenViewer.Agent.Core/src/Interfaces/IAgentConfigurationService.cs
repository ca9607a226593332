/*
 * Interface for loading, reading and saving the agent configuration, and for reading the machine
 * and TPM identifiers as strings.
 */
using System.Threading.Tasks;
using ScreenViewer.Agent.Core.Models;

namespace ScreenViewer.Agent.Core.Interfaces;

public interface IAgentConfigurationService
{
	Task LoadConfigurationAsync();
	AgentConfiguration GetConfiguration();
	Task SaveConfigurationAsync(AgentConfiguration config);

	Task<string> GetMachineGuidAsync();
	Task<string> GetTpmUniqueIdAsync();
}

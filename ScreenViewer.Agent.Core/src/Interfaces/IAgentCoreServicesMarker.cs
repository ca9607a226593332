namespace ScreenViewer.Agent.Core.Interfaces;

/// <summary>
/// Marker registered once the agent core services have been added to a service collection.
/// </summary>
public interface IAgentCoreServicesMarker
{
}

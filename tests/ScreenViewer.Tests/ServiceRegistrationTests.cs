using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ScreenViewer.Agent.Configuration;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;

namespace ScreenViewer.Tests;

public class ServiceRegistrationTests
{
    [Fact]
    public void EveryRegisteredServiceAndHostedServiceResolves()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddScreenViewerAgentServices(new EnterpriseConfiguration(), interactive: false, enableAutoUpdate: true);
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        var hosted = provider.GetServices<IHostedService>().Select(s => s.GetType().Name).ToList();
        Assert.Contains(nameof(AgentWorker), hosted);
        Assert.Contains(nameof(AutoUpdateService), hosted);
        Assert.Contains(nameof(WindowsUpdateSchedulerService), hosted);
        Assert.Contains(nameof(DeviceResourceReportingService), hosted);
        Assert.IsType<BrokerConnectionService>(provider.GetRequiredService<IBrokerConnectionService>());
        Assert.IsType<SessionService>(provider.GetRequiredService<ISessionService>());
    }
}

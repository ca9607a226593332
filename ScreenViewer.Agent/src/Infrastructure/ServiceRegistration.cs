/*
 * Registers the agent's components with the dependency-injection container: the given
 * configuration and runtime context, singletons for capture, input, audio, clipboard, file
 * transfer, broker, session and UI services, and the hosted background services. When
 * enableAutoUpdate is true, it also adds a named "AutoUpdate" HttpClient whose server certificates
 * are judged by AgentTlsValidation, along with AutoUpdateService. The generic host starts hosted
 * services in registration order, so AgentWorker, added last, starts after all the others.
 */
using System.Security.Cryptography.X509Certificates;
using ScreenViewer.Agent.Configuration;
using IAgentCoreServicesMarker = ScreenViewer.Agent.Core.Interfaces.IAgentCoreServicesMarker;
using IFileTransferService = ScreenViewer.Agent.Core.Interfaces.IFileTransferService;
using ScreenViewer.Agent.Infrastructure;
using ScreenViewer.Agent.Services;
using ScreenViewer.Shared.Models;
using System.Net.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Infrastructure;

public static class ServiceRegistration
{
    public static IServiceCollection AddScreenViewerAgentServices(
        this IServiceCollection services,
        EnterpriseConfiguration config,
        bool interactive,
        bool enableAutoUpdate,
        AgentRuntimeContext? runtimeContext = null)
    {
        services.AddSingleton<IAgentCoreServicesMarker, AgentCoreServicesMarker>();
        // The instance passed in is registered as is, so every consumer shares the same
        // configuration object.
        services.AddSingleton(config);
        // Without a supplied context the agent is registered with the Service role.
        services.AddSingleton(runtimeContext ?? new AgentRuntimeContext(AgentSessionRole.Service));
        services.AddSingleton<Configuration.ConfigurationManager>();
        services.AddSingleton<IAgentConfigurationService, AgentConfigurationService>();
        services.AddSingleton<IRegistrationService, RegistrationService>();
        services.AddSingleton<IAgentTokenProvider, AgentTokenProvider>();
        services.AddSingleton<IWindowsUpdateStatusReporter, WindowsUpdateStatusReporter>();
        services.AddSingleton<IScreenCaptureService, DxgiScreenCaptureService>();
        services.AddSingleton<IInputInjectionService, InputInjectionService>();
        services.AddSingleton<IAudioCaptureService, AudioCaptureService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IFileTransferService, FileTransferService>();
        services.AddSingleton<IBrokerConnectionService, BrokerConnectionService>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<IChatWindowService, ChatWindowService>();
        services.AddSingleton<ITrayService, TrayService>();
        services.AddSingleton<IViewerOverlayService, ViewerOverlayService>();

        // Auto-update HttpClient registration
        if (enableAutoUpdate)
        {
            // Resolved by name through IHttpClientFactory; the 30-minute timeout replaces
            // HttpClient's default of 100 seconds.
            services.AddHttpClient("AutoUpdate", client =>
            {
                client.Timeout = TimeSpan.FromMinutes(30);
                client.DefaultRequestHeaders.Add("User-Agent", "ScreenViewer-Agent/1.0");
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                var cfgService = sp.GetRequiredService<IAgentConfigurationService>();
                var logger = sp.GetService<ILogger<AutoUpdateService>>();

                return new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = delegate (HttpRequestMessage message, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
                    {
                        // The result of this call alone decides whether the server certificate is
                        // accepted, in place of the default chain check.
                        return AgentTlsValidation.Validate(message, cert, chain, errors, cfgService, logger);
                    }
                };
            });

            services.AddHostedService<AutoUpdateService>();
        }
        // These hosted services are registered whether or not auto-update is enabled.
        services.AddHostedService<SecureAttentionBrokerService>();
        services.AddHostedService<ManagementPolicySyncService>();
        services.AddHostedService<PowerPolicySyncService>();
        services.AddHostedService<PowerStatusReportingService>();
        services.AddHostedService<ReportingScheduleService>();
        services.AddHostedService<WindowsUpdateSchedulerService>();

        // Device resource reporting (CPU / memory / disks / graphics).
        services.AddSingleton<IHardwareTemperatureReader, WindowsHardwareTemperatureReader>();
        services.AddSingleton<ResourceReportingSchedule>();
        services.AddSingleton<IDeviceResourceCollector, WindowsResourceCollector>();
        services.AddHostedService<DeviceResourceReportingService>();

        // Registered last so the host starts it after every other hosted service.
        services.AddHostedService<AgentWorker>();
        return services;
    }
}

/// <summary>
/// Has no members; only its registration as IAgentCoreServicesMarker in this method matters.
/// </summary>
internal sealed class AgentCoreServicesMarker : IAgentCoreServicesMarker
{
}

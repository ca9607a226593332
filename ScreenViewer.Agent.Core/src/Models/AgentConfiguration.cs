namespace ScreenViewer.Agent.Core.Models;

/// <summary>
/// Persisted connection and registration settings of the agent.
/// </summary>
public class AgentConfiguration
{
    /// <summary>
    /// Broker server URL.
    /// </summary>
    public string? ServerUrl { get; set; }

    /// <summary>
    /// Tenant identifier.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// Pre-authentication key for device registration.
    /// </summary>
    public string? ProvisioningKey { get; set; }

    /// <summary>
    /// Secret issued to the device at registration.
    /// </summary>
    public string? DeviceSecret { get; set; }

    /// <summary>
    /// Assigned device identifier value.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// Device group path.
    /// </summary>
    public string? GroupPath { get; set; }

    /// <summary>
    /// Password for unattended access.
    /// </summary>
    public string? UnattendedPassword { get; set; }

    /// <summary>
    /// Time of the last registration.
    /// </summary>
    public DateTime? LastRegistration { get; set; }

    /// <summary>
    /// Token received at registration.
    /// </summary>
    public string? RegistrationToken { get; set; }

    /// <summary>
    /// Enable certificate pinning using TrustedCertificateThumbprint.
    /// </summary>
    public bool CertificatePinning { get; set; }

    /// <summary>
    /// Certificate thumbprint to pin.
    /// </summary>
    public string? TrustedCertificateThumbprint { get; set; }

    /// <summary>
    /// Permit the agent to replace a pinned thumbprint.
    /// </summary>
    public bool AutoReplacePinnedOnMismatch { get; set; }

    /// <summary>
    /// Free-form device tags.
    /// </summary>
    public Dictionary<string, string> Tags { get; set; } = new();

    /// <summary>
    /// Assigned policy identifier.
    /// </summary>
    public string PolicyId { get; set; } = "default";

    /// <summary>
    /// Automatically apply updates.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>
    /// Show the tray UI.
    /// </summary>
    public bool ShowTrayUI { get; set; } = true;

    /// <summary>
    /// Idle timeout of interactive shells in minutes.
    /// </summary>
    public int ShellIdleTimeoutMinutes { get; set; } = 10;

    /// <summary>
    /// Automatically install the broker's TLS certificate.
    /// </summary>
    public bool AutoInstallBrokerCertificate { get; set; } = true;

    /// <summary>
    /// Certificate store name for auto-install.
    /// </summary>
    public string CertificateInstallStore { get; set; } = "Root";

    /// <summary>
    /// Certificate store location: LocalMachine or CurrentUser.
    /// </summary>
    public string CertificateInstallLocation { get; set; } = "LocalMachine";
}

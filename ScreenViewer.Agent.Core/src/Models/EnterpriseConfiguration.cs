using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Core.Models;

/// <summary>
/// Enterprise-grade configuration for on-premises broker deployment.
/// This provides secure, locked-down configuration that end-users cannot modify.
/// </summary>
public class EnterpriseConfiguration
{
    // ===== CORE CONNECTION =====
    
    /// <summary>
    /// Broker server URL. Set by IT admin at deployment time.
    /// </summary>
    public string BrokerUrl { get; set; } = "";
    
    /// <summary>
    /// Automatically install the broker's TLS certificate on first launch
    /// so that agents trust it without manual distribution.
    /// </summary>
    public bool AutoInstallBrokerCertificate { get; set; } = true;

    /// <summary>
    /// Certificate store name for auto-install (e.g. Root, My, TrustedPeople).
    /// </summary>
    public string CertificateInstallStore { get; set; } = "Root";

    /// <summary>
    /// Certificate store location: LocalMachine or CurrentUser.
    /// </summary>
    public string CertificateInstallLocation { get; set; } = "LocalMachine";

    /// <summary>
    /// Company/Organization ID for multi-tenant on-premises deployment.
    /// </summary>
    public string? CompanyId { get; set; }

    /// <summary>
    /// Company/Organization display name shown in UI.
    /// </summary>
    public string? CompanyName { get; set; }
    
    /// <summary>
    /// Pre-authentication key for automatic device registration.
    /// Generated in admin console, deployed with agent installer.
    /// </summary>
    public string? ProvisioningKey { get; set; }
    
    /// <summary>
    /// Default device group for auto-registered devices.
    /// </summary>
    public string? DefaultGroupPath { get; set; }
    
    /// <summary>
    /// Require TLS for all communications. Fail if broker doesn't support HTTPS.
    /// </summary>
    public bool RequireTls { get; set; } = true;
    
    /// <summary>
    /// Certificate thumbprint to pin. Protects against MITM attacks.
    /// </summary>
    public string? TrustedCertificateThumbprint { get; set; }
    
    /// <summary>
    /// Enable certificate pinning using TrustedCertificateThumbprint.
    /// </summary>
    public bool CertificatePinning { get; set; } = false;

    /// <summary>
    /// Permit the agent to replace a pinned thumbprint on a mismatch.
    /// </summary>
    public bool AutoReplacePinnedOnMismatch { get; set; } = false;
    
    /// <summary>
    /// Run as Windows service for 24/7 availability without user login.
    /// </summary>
    public bool RunAsService { get; set; } = false;
    
    /// <summary>
    /// Allow GUI tray application for interactive sessions.
    /// </summary>
    public bool AllowGuiAccess { get; set; } = true;

    // ===== ENDPOINT CAPABILITIES =====

    /// <summary>Gate the screen-sharing / remote-desktop endpoint.</summary>
    public bool AllowRemoteDesktop { get; set; } = true;

    /// <summary>Gate file transfer.</summary>
    public bool AllowFileTransfer { get; set; } = true;

    /// <summary>Gate the chat endpoint.</summary>
    public bool AllowChat { get; set; } = true;

    /// <summary>Gate the audio endpoint.</summary>
    public bool AllowAudio { get; set; } = true;

    /// <summary>Gate clipboard synchronisation.</summary>
    public bool AllowClipboardSync { get; set; } = true;

    /// <summary>Gate the remote shell endpoint.</summary>
    public bool AllowRemoteShell { get; set; } = true;
    
    // ===== SECURITY =====
    
    /// <summary>
    /// Default unattended password hash for agents.
    /// IT sets this once at deployment - prevents agents from getting conflicting passwords.
    /// </summary>
    public string? DefaultUnattendedPasswordHash { get; set; }

    /// <summary>
    /// Allow unattended access without user consent.
    /// </summary>
    public bool AllowUnattendedAccess { get; set; } = true;

    /// <summary>
    /// Require user to approve connection requests.
    /// </summary>
    public bool RequireUserConsentForAccess { get; set; }

    /// <summary>
    /// Allow recording of screen sessions.
    /// </summary>
    public bool AllowSessionRecording { get; set; } = false;

    /// <summary>
    /// Allow the connected viewer to elevate the agent process.
    /// </summary>
    public bool AllowElevation { get; set; } = true;
    
    // ===== LOGGING =====
    
    /// <summary>
    /// Minimum log level. Accepts either the level name or its numeric value.
    /// </summary>
    [JsonConverter(typeof(FlexibleLogLevelConverter))]
    public LogLevel LogLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Log file retention in days. Older logs auto-deleted.
    /// </summary>
    public int LogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Maximum log file size before rotation (MB).
    /// </summary>
    public int LogMaxSizeMb { get; set; } = 50;
    
    // ===== PERFORMANCE =====
    
    /// <summary>
    /// Target FPS for screen sharing (15-60).
    /// </summary>
    public int TargetFps { get; set; } = 30;
    
    /// <summary>
    /// Initial JPEG quality (1-100).
    /// </summary>
    public int InitialQuality { get; set; } = 75;
    
    /// <summary>
    /// Reconnection delay in seconds after connection loss.
    /// </summary>
    public int ReconnectDelaySeconds { get; set; } = 5;
    
    /// <summary>
    /// Maximum reconnection delay (exponential backoff cap).
    /// </summary>
    public int MaxReconnectDelaySeconds { get; set; } = 60;
    
    /// <summary>
    /// Heartbeat interval to broker in seconds.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    
    // ===== UI =====
    
    /// <summary>
    /// Show tray icon with status.
    /// </summary>
    public bool ShowTrayIcon { get; set; } = true;
    
    /// <summary>
    /// Show notifications for connection events.
    /// </summary>
    public bool ShowConnectionNotifications { get; set; } = true;

    /// <summary>
    /// Custom branding logo path (local file or URL).
    /// </summary>
    public string? CustomBrandingLogoPath { get; set; }
    
    // ===== UPDATES =====
    
    /// <summary>
    /// Update channel: stable, beta, alpha.
    /// </summary>
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>
    /// Automatically download and apply broker-approved updates.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;
    
    /// <summary>
    /// Require updates to be cryptographically signed.
    /// </summary>
    public bool RequireSignedUpdates { get; set; } = true;

    /// <summary>
    /// Public key (base64) used to verify signed update artifacts.
    /// </summary>
    public string? UpdateSigningPublicKey { get; set; }

    /// <summary>
    /// Creates development defaults for testing.
    /// </summary>
    public static EnterpriseConfiguration CreateDevDefaults()
    {
        // Uses a localhost broker with TLS not required and updates turned off.
        return new EnterpriseConfiguration
        {
            BrokerUrl = "https://localhost:5001",
            CompanyName = "Dev",
            RequireTls = false,
            LogLevel = LogLevel.Debug,
            CertificatePinning = false,
            AutoInstallBrokerCertificate = true,
            RunAsService = false,
            AllowGuiAccess = true,
            AutoUpdate = false
        };
    }
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ScreenViewer.Agent.Services
{
    /// <summary>
    /// Agent configuration including server URL, security settings, and enrollment data
    /// </summary>
    public class AgentConfiguration
    {
        public string ServerUrl { get; set; }
        public string TenantId { get; set; }
        public string ProvisioningKey { get; set; }
        public string DeviceSecret { get; set; }
        public string ClientId { get; set; }
        public string PolicyId { get; set; } = "default";
        public string GroupPath { get; set; }
        public string UnattendedPassword { get; set; }
        public Dictionary<string, string> Tags { get; set; } = new();
        public bool AutoUpdate { get; set; } = true;
        public bool ShowTrayUI { get; set; } = true;
        /// <summary>
        /// Minutes without activity before an interactive shell opened for a viewer is closed.
        /// Set to 0 to disable idle revocation.
        /// </summary>
        public int ShellIdleTimeoutMinutes { get; set; } = 10;
        public DateTime? LastRegistration { get; set; }
        public string RegistrationToken { get; set; }

        // Security settings
        public bool CertificatePinning { get; set; } = false; // Disabled by default for ease of setup
        public string TrustedCertificateThumbprint { get; set; } // Active (last-known-good) pin; empty = no pin
        public bool AutoReplacePinnedOnMismatch { get; set; }
        public bool AutoInstallBrokerCertificate { get; set; } = true;
        public string CertificateInstallStore { get; set; } = "Root";
        public string CertificateInstallLocation { get; set; } = "LocalMachine";
    }
}

/*
 * Builds one EnterpriseConfiguration by layering sources over the model's property defaults:
 * per-user JSON files, then machine JSON files, then HKEY_LOCAL_MACHINE registry values, then
 * SCREENVIEWER_* environment variables. Each later layer replaces what earlier ones set wherever
 * it supplies a usable value. Every JSON file passes through LoadConfigFileAsync, which overlays
 * the file's keys on the configuration built so far and hands the result to MergeConfiguration,
 * whose per-field rules decide what actually changes. A snapshot taken before the user files and
 * restored after them stops those files from changing nine certificate and update fields. Errors
 * while reading a source are written to the console and that source is skipped, while errors while
 * saving are rethrown as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ScreenViewer.Agent.Configuration
{
    /// <summary>
    /// Chooses the file SaveConfigurationAsync writes: User maps to USER_CONFIG_PATH under the
    /// ApplicationData folder, and Machine maps to MACHINE_CONFIG_PATH under ProgramData.
    /// </summary>
    public enum ConfigurationScope
    {
        User,
        Machine,
    }

    /// <summary>
    /// Manages configuration loading from multiple sources for enterprise deployment
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Opened only beneath Registry.LocalMachine. The value names read from it are the
        /// EnterpriseConfiguration property names, and a few properties also accept an alternate
        /// name.
        /// </summary>
        private const string REGISTRY_KEY = @"SOFTWARE\ScreenViewer\Agent";
        // Per-user settings. Kept separate from the machine baseline so user edits never
        // mutate the enterprise policy; the machine config is merged in after it.
        private static readonly string USER_CONFIG_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ScreenViewer", "enterprise-settings.json");
        // Legacy user writes went to plain settings.json. Merged in after the main user
        // config so either filename works, but new writes land in enterprise-settings.json.
        private static readonly string LEGACY_USER_CONFIG_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ScreenViewer", "settings.json");
        /// <summary>
        /// Read right after the user files, so the values it sets take precedence over them.
        /// SaveConfigurationAsync writes here for ConfigurationScope.Machine.
        /// </summary>
        private const string MACHINE_CONFIG_PATH = @"C:\ProgramData\ScreenViewer\enterprise-config.json";
        /// <summary>
        /// Read after MACHINE_CONFIG_PATH, and only when its JSON contains one of the keys that
        /// JsonLooksLikeEnterpriseConfig checks. Nothing in this class writes to it.
        /// </summary>
        private const string LEGACY_MACHINE_CONFIG_PATH = @"C:\ProgramData\ScreenViewer\agent-config.json";

        /// <summary>
        /// Starts from the property initializers, not from CreateEnterpriseDefaults or
        /// CreateDevelopmentDefaults, and returns a fresh instance on every call. The order of the
        /// four steps below is the precedence order, so reordering them changes which source wins.
        /// </summary>
        public async Task<EnterpriseConfiguration> LoadConfigurationAsync()
        {
            var config = new EnterpriseConfiguration();

            // Load from configuration file (user-level override)
            await LoadFromUserConfigAsync(config);

            // Machine policy (C:\ProgramData\...) — always merged in, since it is the
            // admin's enterprise baseline and must not be shadowed by a per-user file.
            await LoadFromMachineConfigAsync(config);

            // Load from registry (machine-level settings)
            LoadFromRegistry(config);

            // Load from environment variables (highest priority)
            LoadFromEnvironment(config);

            return config;
        }

        /// <summary>
        /// Lets the two user files change everything except the nine fields that
        /// CopyMachineOnlySettings copies. Those nine fields leave this method with the values they
        /// had on entry.
        /// </summary>
        private async Task LoadFromUserConfigAsync(EnterpriseConfiguration config)
        {
            // Certificate and update-signing settings come only from machine-level sources;
            // the per-user files cannot change them.
            var policy = new EnterpriseConfiguration();
            // The snapshot must be taken before either file is read. When called from
            // LoadConfigurationAsync, config still holds the property defaults here, so those
            // defaults are what gets restored.
            CopyMachineOnlySettings(config, policy);

            await LoadConfigFileAsync(USER_CONFIG_PATH, config, requireEnterpriseKeys: false);
            // The legacy file is read second, so it wins over enterprise-settings.json for any key
            // both files set. It is read only if it contains an enterprise key; a settings.json
            // without any such key is ignored.
            await LoadConfigFileAsync(LEGACY_USER_CONFIG_PATH, config, requireEnterpriseKeys: true);

            // Restoring after both files makes any value they wrote to these nine fields have no
            // effect. Machine files, the registry and the environment run later and can still set
            // them.
            CopyMachineOnlySettings(policy, config);
        }

        /// <summary>
        /// Copies exactly the nine certificate and update fields that user files may not change.
        /// UpdateUrl is among them, and neither the registry nor the environment sets it, so only
        /// the machine JSON files can change UpdateUrl.
        /// </summary>
        private static void CopyMachineOnlySettings(EnterpriseConfiguration from, EnterpriseConfiguration to)
        {
            to.CertificatePinning = from.CertificatePinning;
            to.TrustedCertificateThumbprint = from.TrustedCertificateThumbprint;
            to.AutoInstallBrokerCertificate = from.AutoInstallBrokerCertificate;
            to.CertificateInstallStore = from.CertificateInstallStore;
            to.CertificateInstallLocation = from.CertificateInstallLocation;
            to.AutoReplacePinnedOnMismatch = from.AutoReplacePinnedOnMismatch;
            to.UpdateUrl = from.UpdateUrl;
            to.RequireSignedUpdates = from.RequireSignedUpdates;
            to.UpdatePublicKey = from.UpdatePublicKey;
        }

        /// <summary>
        /// The primary file is merged before the legacy one, so the legacy file wins where both set
        /// a value.
        /// </summary>
        private async Task LoadFromMachineConfigAsync(EnterpriseConfiguration config)
        {
            await LoadConfigFileAsync(MACHINE_CONFIG_PATH, config, requireEnterpriseKeys: false);
            await LoadConfigFileAsync(LEGACY_MACHINE_CONFIG_PATH, config, requireEnterpriseKeys: true);
        }

        /// <summary>
        /// A missing key leaves config untouched. An exception partway through is logged, and the
        /// values assigned before it stay in place.
        /// </summary>
        private void LoadFromRegistry(EnterpriseConfiguration config)
        {
            try
            {
                using var baseKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);
                if (baseKey == null)
                {
                    return;
                }

                // Each string tries the property name first and then the alternate name. For
                // example, if BrokerUrl is blank and SERVER_URL holds a URL, SERVER_URL is used;
                // if both are blank or absent, the null result keeps the current value.
                config.BrokerUrl = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.BrokerUrl), "SERVER_URL")
                    ?? config.BrokerUrl;
                config.CompanyId = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.CompanyId), "TENANT_ID")
                    ?? config.CompanyId;
                config.CompanyName = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.CompanyName))
                    ?? config.CompanyName;
                config.DeploymentKey = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.DeploymentKey), "PROVISIONING_KEY")
                    ?? config.DeploymentKey;
                config.DefaultUnattendedPasswordHash = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.DefaultUnattendedPasswordHash), "DEFAULT_UNATTENDED_HASH")
                    ?? config.DefaultUnattendedPasswordHash;
                config.TrustedCertificateThumbprint = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.TrustedCertificateThumbprint))
                    ?? config.TrustedCertificateThumbprint;
                config.UpdatePublicKey = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.UpdatePublicKey))
                    ?? config.UpdatePublicKey;

                // A boolean changes only when the value parses. Unrecognised text leaves the
                // earlier value in place, unlike the environment layer, where unrecognised text
                // means false.
                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.AutoInstallBrokerCertificate), out var autoInstallCert))
                {
                    config.AutoInstallBrokerCertificate = autoInstallCert;
                }

                config.CertificateInstallStore = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.CertificateInstallStore))
                    ?? config.CertificateInstallStore;
                config.CertificateInstallLocation = GetNonEmptyRegistryString(baseKey, nameof(EnterpriseConfiguration.CertificateInstallLocation))
                    ?? config.CertificateInstallLocation;

                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.AutoReplacePinnedOnMismatch), out var autoReplacePinned))
                {
                    config.AutoReplacePinnedOnMismatch = autoReplacePinned;
                }
                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.RequireSignedUpdates), out var requireSigned))
                {
                    config.RequireSignedUpdates = requireSigned;
                }

                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.RunAsService), out var runAsSvc))
                {
                    config.RunAsService = runAsSvc;
                }
                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.AllowGuiAccess), out var allowGui))
                {
                    config.AllowGuiAccess = allowGui;
                }
                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.AutoStartService), out var autoStartSvc))
                {
                    config.AutoStartService = autoStartSvc;
                }
                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.SilentDeployment), out var silentDeploy))
                {
                    config.SilentDeployment = silentDeploy;
                }
                if (TryReadRegistryBool(baseKey, nameof(EnterpriseConfiguration.CertificatePinning), out var certPin))
                {
                    config.CertificatePinning = certPin;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading registry config: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first listed value whose text is not blank, trimmed of surrounding spaces,
        /// or null if none qualifies. A value that throws on read counts as absent. Non-string
        /// kinds go through ToString, so a DWORD of 5 yields "5".
        /// </summary>
        private static string? GetNonEmptyRegistryString(RegistryKey key, params string[] names)
        {
            foreach (var name in names)
            {
                object? val = null;
                try { val = key.GetValue(name); } catch { /* per-value failure — skip */ }

                var str = val?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(str))
                {
                    return str;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true only when a usable boolean was read, and the out value then holds it. A
        /// DWORD of 0 is false and any other DWORD, such as 2, is true. Strings accept 1/true/yes
        /// and 0/false/no, case-insensitively but without trimming, so " yes" is rejected.
        /// </summary>
        private static bool TryReadRegistryBool(RegistryKey key, string name, out bool value)
        {
            value = false;
            object? raw = null;
            try { raw = key.GetValue(name); } catch { /* per-value failure — skip */ }
            if (raw == null)
            {
                return false;
            }

            // A REG_QWORD arrives as a long, so it fails this test and takes the string path
            // below, where only 0 and 1 are recognised.
            if (raw is int i)
            {
                value = i != 0;
                return true;
            }

            var str = raw.ToString();
            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            if (str == "1" || str.Equals("true", StringComparison.OrdinalIgnoreCase)
                || str.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }

            if (str == "0" || str.Equals("false", StringComparison.OrdinalIgnoreCase)
                || str.Equals("no", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }

            // Any other text, such as "on", is not read as a boolean, so the caller keeps its
            // current value.
            return false;
        }

        /// <summary>
        /// Runs last, so a variable that is set overrides every other source, including the nine
        /// fields that user files cannot touch. Unset and empty variables are skipped, but
        /// whitespace-only values still reach their setter.
        /// </summary>
        private void LoadFromEnvironment(EnterpriseConfiguration config)
        {
            var envMappings = new Dictionary<string, Action<string>>
            {
                ["SCREENVIEWER_BROKER_URL"] = value => config.BrokerUrl = value,
                ["SCREENVIEWER_COMPANY_ID"] = value => config.CompanyId = value,
                ["SCREENVIEWER_COMPANY_NAME"] = value => config.CompanyName = value,
                ["SCREENVIEWER_DEPLOYMENT_KEY"] = value => config.DeploymentKey = value,
                ["SCREENVIEWER_RUN_AS_SERVICE"] = value => config.RunAsService = ParseBool(value),
                ["SCREENVIEWER_ALLOW_GUI_ACCESS"] = value => config.AllowGuiAccess = ParseBool(value),
                ["SCREENVIEWER_AUTO_START_SERVICE"] = value => config.AutoStartService = ParseBool(value),
                ["SCREENVIEWER_SILENT_DEPLOYMENT"] = value => config.SilentDeployment = ParseBool(value),
                ["SCREENVIEWER_CERTIFICATE_PINNING"] = value => config.CertificatePinning = ParseBool(value),
                ["SCREENVIEWER_TRUSTED_CERT_THUMBPRINT"] = value => config.TrustedCertificateThumbprint = value,
                ["SCREENVIEWER_AUTO_INSTALL_BROKER_CERT"] = value => config.AutoInstallBrokerCertificate = ParseBool(value),
                ["SCREENVIEWER_CERT_INSTALL_STORE"] = value => config.CertificateInstallStore = value,
                ["SCREENVIEWER_CERT_INSTALL_LOCATION"] = value => config.CertificateInstallLocation = value,
                ["SCREENVIEWER_AUTO_REPLACE_PIN_ON_MISMATCH"] = value => config.AutoReplacePinnedOnMismatch = ParseBool(value),
                ["SCREENVIEWER_LOG_LEVEL"] = value => config.LogLevel = value,
                ["SCREENVIEWER_LOG_TO_FILE"] = value => config.LogToFile = ParseBool(value),
                ["SCREENVIEWER_TARGET_FPS"] = value =>
                {
                    if (int.TryParse(value, out var fps))
                    {
                        // Out-of-range numbers are clamped: 2 becomes 5 and 120 becomes 60.
                        // Non-numeric text leaves TargetFps unchanged. By contrast,
                        // MergeConfiguration ignores an out-of-range value that comes from a file.
                        config.TargetFps = Math.Clamp(fps, 5, 60);
                    }
                },
                ["SCREENVIEWER_DEFAULT_UNATTENDED_HASH"] = value => config.DefaultUnattendedPasswordHash = value,
                ["SCREENVIEWER_REQUIRE_SIGNED_UPDATES"] = value => config.RequireSignedUpdates = ParseBool(value),
                ["SCREENVIEWER_UPDATE_PUBLIC_KEY"] = value => config.UpdatePublicKey = value
            };

            // Each variable is applied on its own. A setter that throws is logged, and the loop
            // moves on to the next variable.
            foreach (var (envVar, setter) in envMappings)
            {
                var value = Environment.GetEnvironmentVariable(envVar);
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        setter(value);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error parsing environment variable {envVar}={value}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// A missing file changes nothing. Any read, parse or deserialization error is logged and
        /// leaves config exactly as it was, because MergeConfiguration runs only after the whole
        /// file has deserialized.
        /// </summary>
        private async Task LoadConfigFileAsync(
            string path,
            EnterpriseConfiguration config,
            bool requireEnterpriseKeys)
        {
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                var json = await File.ReadAllTextAsync(path);
                // A legacy file that fails this check is skipped without any log line.
                if (requireEnterpriseKeys && !JsonLooksLikeEnterpriseConfig(json))
                {
                    return;
                }

                // Keys the file omits keep the values merged so far, so the file changes only what
                // it sets.
                var merged = JsonSerializer.SerializeToNode(config)!.AsObject();
                // The root must be a JSON object, because an array or scalar throws in AsObject
                // and the file is skipped. Keys replace members by exact spelling, so an unknown
                // or differently cased key only adds a member that deserialization ignores.
                foreach (var (key, value) in JsonNode.Parse(json)!.AsObject())
                {
                    // DeepClone is needed because each node still belongs to the parsed object,
                    // and a JsonNode cannot be attached to a second parent.
                    merged[key] = value?.DeepClone();
                }

                // A JSON null for a bool or int property makes this call throw, which rejects the
                // whole file. A null for a string yields null, which MergeConfiguration then
                // skips.
                var fileConfig = merged.Deserialize<EnterpriseConfiguration>();
                if (fileConfig != null)
                {
                    MergeConfiguration(config, fileConfig);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading config from {path}: {ex.Message}");
            }
        }

        /// <summary>
        /// True when the root has any of nine property names, matched case-sensitively. Invalid
        /// JSON, or a root that is not an object (where TryGetProperty throws), yields false.
        /// </summary>
        private static bool JsonLooksLikeEnterpriseConfig(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                return root.TryGetProperty(nameof(EnterpriseConfiguration.BrokerUrl), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.CompanyId), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.CompanyName), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.CertificatePinning), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.DefaultUnattendedPasswordHash), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.AutoUpdate), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.RequireSignedUpdates), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.UpdatePublicKey), out _)
                    || root.TryGetProperty(nameof(EnterpriseConfiguration.LogLevel), out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Anything other than 1/true/yes, compared case-insensitively, is false. For example, "on"
        /// and "true " with a trailing space both become false, whereas the registry layer keeps
        /// the old value for unrecognised text.
        /// </summary>
        private static bool ParseBool(string value) =>
            value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("yes", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Because source was deserialized from target's own values with the file's keys overlaid,
        /// every field the file omits copies back unchanged. Strings are copied only when
        /// non-empty, so a file cannot clear a string setting. Bools and the three connection ints
        /// are copied always, and TargetFps only when it lies in range.
        /// </summary>
        private void MergeConfiguration(EnterpriseConfiguration target, EnterpriseConfiguration source)
        {
            // Only merge non-null/non-empty values
            if (!string.IsNullOrEmpty(source.BrokerUrl) &&
                !string.Equals(source.BrokerUrl, "http://broker.example:443", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(source.BrokerUrl, "https://broker.example:443", StringComparison.OrdinalIgnoreCase))
            {
                target.BrokerUrl = source.BrokerUrl;
            }

            // CompanyId, CompanyName, DeploymentKey and LogLevel check only IsNullOrEmpty, so a
            // whitespace value such as " " is copied. The other strings require non-whitespace
            // text.
            if (!string.IsNullOrEmpty(source.CompanyId))
                target.CompanyId = source.CompanyId;

            if (!string.IsNullOrEmpty(source.CompanyName))
                target.CompanyName = source.CompanyName;

            if (!string.IsNullOrEmpty(source.DeploymentKey))
                target.DeploymentKey = source.DeploymentKey;

            // Bool fields are copied unconditionally: a key the file omits carries the value merged
            // so far (LoadConfigFileAsync), so only a value the file sets changes them.
            target.RunAsService = source.RunAsService;
            target.AllowGuiAccess = source.AllowGuiAccess;
            target.AutoStartService = source.AutoStartService;
            target.SilentDeployment = source.SilentDeployment;
            target.CertificatePinning = source.CertificatePinning;

            if (!string.IsNullOrWhiteSpace(source.TrustedCertificateThumbprint))
            {
                target.TrustedCertificateThumbprint = source.TrustedCertificateThumbprint;
            }

            target.AutoInstallBrokerCertificate = source.AutoInstallBrokerCertificate;

            if (!string.IsNullOrWhiteSpace(source.CertificateInstallStore))
            {
                target.CertificateInstallStore = source.CertificateInstallStore;
            }

            if (!string.IsNullOrWhiteSpace(source.CertificateInstallLocation))
            {
                target.CertificateInstallLocation = source.CertificateInstallLocation;
            }

            target.AutoReplacePinnedOnMismatch = source.AutoReplacePinnedOnMismatch;

            if (!string.IsNullOrWhiteSpace(source.UpdateUrl))
            {
                target.UpdateUrl = source.UpdateUrl;
            }

            if (!string.IsNullOrWhiteSpace(source.UpdateChannel))
            {
                target.UpdateChannel = source.UpdateChannel;
            }

            target.AutoUpdate = source.AutoUpdate;
            target.RequireSignedUpdates = source.RequireSignedUpdates;
            if (!string.IsNullOrWhiteSpace(source.UpdatePublicKey))
            {
                target.UpdatePublicKey = source.UpdatePublicKey;
            }

            if (!string.IsNullOrEmpty(source.LogLevel))
                target.LogLevel = source.LogLevel;

            target.LogToFile = source.LogToFile;

            if (!string.IsNullOrWhiteSpace(source.LogPath))
                target.LogPath = source.LogPath;

            // Merge target FPS only when it lies within 5..60
            if (source.TargetFps >= 5 && source.TargetFps <= 60)
                target.TargetFps = source.TargetFps;

            if (!string.IsNullOrWhiteSpace(source.DefaultUnattendedPasswordHash))
                target.DefaultUnattendedPasswordHash = source.DefaultUnattendedPasswordHash;

            target.EnableRemoteDesktop = source.EnableRemoteDesktop;
            target.EnableFileTransfer = source.EnableFileTransfer;
            target.EnableChatSupport = source.EnableChatSupport;
            target.EnableAudioRedirection = source.EnableAudioRedirection;
            target.EnableTelemetry = source.EnableTelemetry;
            target.AutoFps = source.AutoFps;
            // These are copied even when zero or negative. Validate reports a ConnectionTimeout or
            // ReconnectInterval at or below 0, but not a MaxReconnectAttempts at or below 0.
            target.ConnectionTimeout = source.ConnectionTimeout;
            target.ReconnectInterval = source.ReconnectInterval;
            target.MaxReconnectAttempts = source.MaxReconnectAttempts;
            target.UseProxy = source.UseProxy;

            if (!string.IsNullOrWhiteSpace(source.ProxyUrl))
                target.ProxyUrl = source.ProxyUrl;

            target.ShowTrayIcon = source.ShowTrayIcon;
            target.CreateDesktopShortcut = source.CreateDesktopShortcut;
            target.AllowTrayExit = source.AllowTrayExit;

            if (!string.IsNullOrWhiteSpace(source.TrayIconTooltip))
                target.TrayIconTooltip = source.TrayIconTooltip;

            target.RequireDeploymentKey = source.RequireDeploymentKey;
            target.EnableSessionRecording = source.EnableSessionRecording;

            // The file's dictionary replaces the target's whole dictionary rather than merging per
            // key. A JSON null leaves the current dictionary in place.
            if (source.CustomProperties != null)
                target.CustomProperties = source.CustomProperties;
        }

        /// <summary>
        /// Writes every property as indented JSON to the scope's primary file, creating its folder
        /// if needed and overwriting any existing file. Because the saved file lists every key, a
        /// saved Machine file overrides user-file values on the next load for every bool and int
        /// and for each non-empty string. The nine certificate and update fields saved in User
        /// scope have no effect, because LoadFromUserConfigAsync restores them.
        /// </summary>
        public async Task SaveConfigurationAsync(EnterpriseConfiguration config, ConfigurationScope scope = ConfigurationScope.User)
        {
            try
            {
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                var path = scope == ConfigurationScope.Machine ? MACHINE_CONFIG_PATH : USER_CONFIG_PATH;
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllTextAsync(path, json);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to save configuration: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Enterprise configuration model with all deployment-time settings
    /// </summary>
    public class EnterpriseConfiguration
    {
        // Connection Settings
        public string BrokerUrl { get; set; } = "https://broker.example:443";
        public string CompanyId { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string DeploymentKey { get; set; } = "";
        
        // Service Settings
        public bool RunAsService { get; set; } = false;
        public bool AllowGuiAccess { get; set; } = true;
        public bool SilentDeployment { get; set; } = false;
        public bool AutoStartService { get; set; } = true;

        // Certificate pinning
        public bool CertificatePinning { get; set; } = true;
        /// <summary>
        /// Empty means no thumbprint. Blank values are skipped by both the file and registry
        /// layers, so those layers can replace a thumbprint once set but never clear it.
        /// </summary>
        public string TrustedCertificateThumbprint { get; set; } = "";
        public bool AutoInstallBrokerCertificate { get; set; } = true;
        public string CertificateInstallStore { get; set; } = "Root";
        public string CertificateInstallLocation { get; set; } = "LocalMachine";
        public bool AutoReplacePinnedOnMismatch { get; set; } = true;

        // Configurable unattended password + authentication
        public string DefaultUnattendedPasswordHash { get; set; } = "";

        // Access Control
        public bool EnableRemoteDesktop { get; set; } = true;
        public bool EnableFileTransfer { get; set; } = true;
        public bool EnableChatSupport { get; set; } = true;
        public bool EnableAudioRedirection { get; set; } = true;
        
        // Logging Settings — accepts either a plain string ("Debug") or an object
        // ({ Default: ..., Microsoft: ..., System: ... }) whose "Default" value is used.
        [JsonConverter(typeof(StringOrLogLevelObjectConverter))]
        public string LogLevel { get; set; } = "Information";
        public bool LogToFile { get; set; } = true;
        public string LogPath { get; set; } = "";
        
        // Telemetry
        public bool EnableTelemetry { get; set; } = true;
        /// <summary>
        /// File values outside 5..60 are ignored and environment values are clamped to that range.
        /// The default of 35 lies inside it.
        /// </summary>
        public int TargetFps { get; set; } = 35;
        public bool AutoFps { get; set; } = true;
        
        // Connection Behavior
        public int ConnectionTimeout { get; set; } = 30;
        public int ReconnectInterval { get; set; } = 10;
        public int MaxReconnectAttempts { get; set; } = 5;
        
        // Proxy Settings
        public bool UseProxy { get; set; } = false;
        public string ProxyUrl { get; set; } = "";
        
        // Tray Settings
        public bool ShowTrayIcon { get; set; } = true;
        public bool CreateDesktopShortcut { get; set; } = false;
        public bool AllowTrayExit { get; set; } = true;
        public string TrayIconTooltip { get; set; } = "";
        
        // Auto-update
        public bool AutoUpdate { get; set; } = true;
        public string UpdateUrl { get; set; } = "";
        public string UpdateChannel { get; set; } = "stable";
        public bool RequireSignedUpdates { get; set; } = true;
        public string UpdatePublicKey { get; set; } = "";
        
        // Security
        public bool RequireDeploymentKey { get; set; } = false;
        
        // Recording
        public bool EnableSessionRecording { get; set; } = false;
        
        // Custom Properties
        public Dictionary<string, string> CustomProperties { get; set; } = new();

        /// <summary>
        /// Validate configuration
        /// </summary>
        public List<string> Validate()
        {
            // Collects every problem instead of stopping at the first one, and an empty list means
            // the configuration is valid. A blank BrokerUrl produces two messages, because it also
            // fails the well-formed URL check.
            var errors = new List<string>();
            
            if (string.IsNullOrWhiteSpace(BrokerUrl))
                errors.Add("Broker URL is required");
                
            if (!Uri.IsWellFormedUriString(BrokerUrl, UriKind.Absolute))
                errors.Add("Broker URL must be a valid URL");

            if (string.IsNullOrWhiteSpace(CompanyId))
                errors.Add("Company ID is required");
                
            if (ConnectionTimeout <= 0)
                errors.Add("Connection timeout must be greater than 0");
                
            if (ReconnectInterval <= 0)
                errors.Add("Reconnect interval must be greater than 0");
                
            if (UseProxy && string.IsNullOrWhiteSpace(ProxyUrl))
                errors.Add("Proxy URL is required when UseProxy is enabled");

            if (RequireSignedUpdates && string.IsNullOrWhiteSpace(UpdatePublicKey))
                errors.Add("UpdatePublicKey is required when RequireSignedUpdates is enabled");

            return errors;
        }

        /// <summary>
        /// Create development configuration
        /// </summary>
        public static EnterpriseConfiguration CreateDevelopmentDefaults()
        {
            // RequireSignedUpdates is false here, so Validate does not demand an UpdatePublicKey.
            // BrokerUrl is the same URL that MergeConfiguration treats as unset when it comes from
            // a file.
            return new EnterpriseConfiguration
            {
                BrokerUrl = "https://broker.example:443",
                CompanyId = "dev-company",
                CompanyName = "Development Company",
                AllowGuiAccess = true,
                RunAsService = false,
                LogLevel = "Debug",
                LogToFile = true,
                EnableTelemetry = false,
                AutoUpdate = false,
                RequireSignedUpdates = false
            };
        }

        /// <summary>
        /// Create production/enterprise configuration
        /// </summary>
        public static EnterpriseConfiguration CreateEnterpriseDefaults()
        {
            // As returned, CompanyId and UpdatePublicKey are empty while RequireSignedUpdates is
            // true, so Validate reports both until they are supplied. BrokerUrl keeps its property
            // default.
            return new EnterpriseConfiguration
            {
                RunAsService = true,
                AllowGuiAccess = false,
                SilentDeployment = true,
                CertificatePinning = true,
                RequireDeploymentKey = true,
                LogLevel = "Warning",
                LogToFile = true,
                EnableTelemetry = true,
                AutoUpdate = true,
                RequireSignedUpdates = true,
                ShowTrayIcon = false,
                AllowTrayExit = false
            };
        }
    }

    /// <summary>
    /// Accepts either a plain string ("Debug") or a nested object
    /// ({ Default: ..., Microsoft: ..., System: ... }) for the LogLevel property. Reads the
    /// "Default" sub-value when given an object; ignores per-namespace overrides because
    /// EnterpriseConfiguration exposes a single LogLevel string.
    /// </summary>
    internal sealed class StringOrLogLevelObjectConverter : JsonConverter<string>
    {
        /// <summary>
        /// A converter must leave the reader on the last token of the value it reads.
        /// JsonDocument.ParseValue consumes the whole object, which keeps that contract.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return reader.GetString();
            }
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                using var doc = JsonDocument.ParseValue(ref reader);
                var root = doc.RootElement;
                if (root.TryGetProperty("Default", out var def) && def.ValueKind == JsonValueKind.String)
                {
                    return def.GetString();
                }
                // An object without a string Default, such as {} or {"Default": 3}, maps to
                // "Information".
                return "Information";
            }
            if (reader.TokenType == JsonTokenType.Null)
            {
                // The null flows on to MergeConfiguration, which skips an empty LogLevel, so the
                // earlier value is kept.
                return null;
            }
            // Unknown token type (number/true/false); fall back to whatever GetString makes of it
            // so we don't blow up on weird input.
            try { return reader.GetString(); } catch { return "Information"; }
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            // Null is written as "Information", so a serialized configuration, including the node
            // that LoadConfigFileAsync builds, never holds a null LogLevel.
            writer.WriteStringValue(value ?? "Information");
        }
    }
}

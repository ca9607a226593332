namespace ScreenViewer.Shared.Models
{
    // --- Deployment ---

    public class DeployResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? DeployedPath { get; set; }
        public int? ExitCode { get; set; }
    }

    public class PackageInstallRequest : ManagementRequest
    {
        public string PackageUrl { get; set; } = string.Empty;
        public string? Sha256 { get; set; }
        public string? FileName { get; set; }
        public string? Arguments { get; set; }
        public string? InstallerType { get; set; }
        public int? CacheTtlHours { get; set; }
        public string? CacheKey { get; set; }
        /// <summary>
        /// Legacy single-rule shape; FromLegacy turns it into a DetectionRuleSet with "or" logic.
        /// </summary>
        public PackageDetectionRule? Detection { get; set; }
        /// <summary>
        /// Defaults to true, so a payload that omits the field allows the cache.
        /// </summary>
        public bool AllowCache { get; set; } = true;
        /// <summary>
        /// Install timeout in seconds; defaults to 900, that is 15 minutes.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 900;
    }

    /// <summary>
    /// Single-rule detection (kept for legacy AI-side compat). New code should send
    /// <see cref="DetectionRuleSet"/> with <see cref="DetectionRuleSet.Clauses"/>
    /// populated; the agent automatically falls back to converting this legacy
    /// shape via <see cref="DetectionRuleSet.FromLegacy"/>.
    /// </summary>
    public class PackageDetectionRule
    {
        public string? FilePath { get; set; }
        public string? RegistryKeyPath { get; set; }
        public string? RegistryValueName { get; set; }
        public string? RegistryValueEquals { get; set; }
        public string? MsiProductCode { get; set; }
    }

    /// <summary>
    /// Multi-clause detection contract. <see cref="Logic"/> decides
    /// how clauses are folded by the agent: "and" = every clause must detect;
    /// "or" = any clause detects. Default is "and" because that's the safer
    /// semantics for AI-driven idempotent installs (e.g. "if file exists AND
    /// registry value matches, skip reinstall").
    /// </summary>
    public class DetectionRuleSet
    {
        /// <summary>How clauses combine: "and" (all must detect) or "or" (any detects).</summary>
        public string Logic { get; set; } = "and";

        public List<DetectionClause> Clauses { get; set; } = new();

        /// <summary>
        /// True only when Clauses is non-null and non-empty; a list set to null by a deserializer
        /// counts as no clauses.
        /// </summary>
        public bool HasClauses => Clauses is { Count: > 0 };

        /// <summary>
        /// Translate a legacy single-rule <see cref="PackageDetectionRule"/> into
        /// the multi-clause shape. Used by the agent when the AI hasn't migrated
        /// to the new payload yet. Each non-empty legacy field becomes one
        /// clause joined with OR — preserving the original "any path detects"
        /// behaviour the legacy contract implied.
        /// </summary>
        public static DetectionRuleSet? FromLegacy(PackageDetectionRule? rule)
        {
            // A null legacy rule yields null, not an empty rule set, so callers can tell "no
            // detection sent" from "detection sent".
            if (rule is null) return null;
            // Logic is forced to "or" so any one legacy field detecting is enough, unlike the
            // "and" default of new rule sets.
            var rs = new DetectionRuleSet { Logic = "or" };
            if (!string.IsNullOrWhiteSpace(rule.FilePath))
            {
                rs.Clauses.Add(new DetectionClause
                {
                    Type = "file-exists",
                    Path = rule.FilePath,
                });
            }
            // Whitespace-only fields are skipped the same as null, so a blank product code adds no
            // clause.
            if (!string.IsNullOrWhiteSpace(rule.MsiProductCode))
            {
                rs.Clauses.Add(new DetectionClause
                {
                    Type = "msi-product",
                    MsiProductCode = rule.MsiProductCode,
                });
            }
            // RegistryValueName and RegistryValueEquals are only read when RegistryKeyPath is set;
            // without a key path they are dropped with no clause.
            if (!string.IsNullOrWhiteSpace(rule.RegistryKeyPath))
            {
                // No value name gives "registry-key", otherwise "registry-value"; no expected
                // value gives Operator "exists", otherwise "equals" with Value copied in.
                rs.Clauses.Add(new DetectionClause
                {
                    Type = string.IsNullOrWhiteSpace(rule.RegistryValueName)
                        ? "registry-key"
                        : "registry-value",
                    RegistryKeyPath = rule.RegistryKeyPath,
                    RegistryValueName = rule.RegistryValueName,
                    Operator = string.IsNullOrWhiteSpace(rule.RegistryValueEquals) ? "exists" : "equals",
                    Value = rule.RegistryValueEquals,
                });
            }
            // A rule whose fields are all blank returns null rather than an empty set, so no rule
            // set with zero clauses leaves this method.
            return rs.HasClauses ? rs : null;
        }
    }

    public class DetectionClause
    {
        /// <summary>
        /// Clause type. Supported values:
        ///   "file-exists"      — <see cref="Path"/> exists on disk.
        ///   "registry-key"     — a key at <see cref="RegistryKeyPath"/> exists.
        ///   "registry-value"   — value <see cref="RegistryValueName"/> at
        ///                        <see cref="RegistryKeyPath"/> matches
        ///                        <see cref="Operator"/>/<see cref="Value"/>.
        ///   "msi-product"      — MSI product <see cref="MsiProductCode"/> installed.
        ///   "exe-file"         — file at <see cref="Path"/> has version
        ///                        matching <see cref="Operator"/>/<see cref="Value"/>.
        ///   "program-installed"— program named <see cref="ProgramName"/> in
        ///                        Add/Remove Programs; optional version check.
        ///   "script"           — runs a detection script (PowerShell or cmd).
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Comparison for value-style clauses: "equals" (default), "exists",
        /// "greater-or-equal", "notExists".
        /// </summary>
        public string? Operator { get; set; }

        // file-exists / exe-file
        public string? Path { get; set; }

        // registry-key / registry-value
        public string? RegistryKeyPath { get; set; }
        public string? RegistryValueName { get; set; }

        // registry-value
        public string? Value { get; set; }

        // msi-product
        public string? MsiProductCode { get; set; }

        // program-installed
        public string? ProgramName { get; set; }

        // script
        public string? ScriptType { get; set; }
        public string? Script { get; set; }
        /// <summary>
        /// Default timeout for a "script" clause, in seconds; other clause types do not read it.
        /// </summary>
        public int ScriptTimeoutSeconds { get; set; } = 120;

        /// <summary>
        /// When true (default, preserves the earlier behaviour),
        /// the script clause detects when its exit code is 0. When false, the
        /// clause detects when the script's exit code is NON-zero — which is
        /// the only sane shape for installers like Office Click-to-Run that
        /// exit non-zero with a positive sentinel code (e.g. 0xEA, exit 234)
        /// to mean "this version is already installed". The detection clause
        /// is compared by sentinel stdout (see <see cref="ScriptStdoutContains"/>)
        /// AFTER the exit-code check passes.
        /// </summary>
        public bool ScriptExitCodeZeroMeansDetected { get; set; } = true;

        /// <summary>
        /// Substring the script's stdout must contain for
        /// the detection clause to fire. Used together with
        /// <see cref="ScriptExitCodeZeroMeansDetected"/>=false to detect
        /// vendor "already installed" sentinels (e.g. Click-to-Run's 0xEA in
        /// the "_Telemetry\Click-to-Run\Logs\Apps\Report" path). Case-
        /// insensitive substring match. Ignored when
        /// <see cref="ScriptExitCodeZeroMeansDetected"/>=true.
        /// </summary>
        public string? ScriptStdoutContains { get; set; }
    }

    public class PackageInstallResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int? ExitCode { get; set; }
        public string? Output { get; set; }
        public string? InstalledPath { get; set; }
        public bool AlreadyInstalled { get; set; }
    }

    public class ApplicationInstallConfig
    {
        public string? PackageUrl { get; set; }
        public string? InstallerType { get; set; }
        public string? Arguments { get; set; }

        /// <summary>Runtime for inline script deploys: powershell, cmd, bash, sh.</summary>
        public string? Script { get; set; }

        /// <summary>Legacy alias for inline script runtime from older portal payloads.</summary>
        public string? ScriptType { get; set; }

        public string? WingetId { get; set; }
        public string? ChocoId { get; set; }

        /// <summary>
        /// Execution user context: system, activeSession, assignedUser, allLoggedOnUsers.
        /// Metadata is returned to the portal; install commands remain SYSTEM-scoped.
        /// </summary>
        public string ExecutionContext { get; set; } = "system";

        /// <summary>Seconds detection keeps re-checking after the installer exits; the agent caps it at 600.</summary>
        public int DetectionTimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// Nullable, so an omitted value can be told apart from an explicit one.
        /// </summary>
        public int? TimeoutSeconds { get; set; }
    }

    public class ApplicationDeployRequest : ManagementRequest
    {
        public string? TargetUserSid { get; set; }
        public SoftwareInventoryAction InventoryAction { get; set; }
        public Guid ApplicationId { get; set; }
        public string ApplicationName { get; set; } = string.Empty;

        /// <summary>Install, uninstall, or repair. Defaults to install.</summary>
        public string Intent { get; set; } = "install";

        /// <summary>signedUrl, localPath, wingetId, chocoId, script, assigned, or legacy sourceType payloads.</summary>
        public string SourceType { get; set; } = "url";

        public string? PackageUrl { get; set; }
        public string? Sha256 { get; set; }
        public string? FileName { get; set; }
        public ApplicationInstallConfig Config { get; set; } = new();
        /// <summary>
        /// Null means no detection was sent; a set with no clauses reports HasClauses false.
        /// </summary>
        public DetectionRuleSet? Detection { get; set; }
        /// <summary>
        /// Install timeout in seconds; defaults to 900.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 900;
        public Guid? ManagementJobRunId { get; set; }
        public Guid? ManagementJobRunItemId { get; set; }
    }

    public class ApplicationDeployResponse
    {
        public string? ExecutionUserSid { get; set; }
        public string? CommandId { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int? ExitCode { get; set; }
        public string? Output { get; set; }
        public bool AlreadyInstalled { get; set; }
        /// <summary>
        /// Nullable: null means no detection result was reported, as against a match or a miss.
        /// </summary>
        public bool? DetectionMatched { get; set; }

        /// <summary>
        /// Agent-reported deployment result state. Values, in precedence order:
        ///   managerBlocked          — deployment intent denied (v1.1.57)
        ///   userPromptRequired      — trust gate requires explicit user approval;
        ///                             portal/AI must retain the guidance in
        ///                             <see cref="ErrorMessage"/> and not blindly
        ///                             retry (v1.1.58+)
        ///   unexpectedPayloadFormat — selected package downloaded but has an
        ///                             unsupported archive/file shape
        ///   packageNotFound         — selected package missing from local cache
        ///   checksumMismatch        — configured SHA-256 did not match
        ///   success                 — install ran and detection saw the target version
        ///   installed               — detected already matches target version
        ///   restarted-required      — success but reboot still pending
        ///   failed                  — install failed
        /// Legacy values remain accepted by callers that predate these codes.
        /// </summary>
        public string? ResultState { get; set; }

        public string? DetectedVersion { get; set; }
    }

    public class ApplicationStatusReport
    {
        public string? ExecutionUserSid { get; set; }
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// Wire-format state (lowercase). Agent detection/install code uses PascalCase
        /// enum names (NotInstalled/Outdated/…); callers must map them to the
        /// lowercase wire form (e.g. "not-installed") before populating this field.
        /// </summary>
        public string State { get; set; } = "unknown";

        public string? DetectedVersion { get; set; }
        public DateTime? EvaluatedAtUtc { get; set; }
        public string ExecutionContext { get; set; } = "system";
        public string? Error { get; set; }
        public Guid? ManagementJobRunId { get; set; }
        public Guid? ManagementJobRunItemId { get; set; }
    }

    public class ThirdPartyPatchRequest : ManagementRequest
    {
        /// <summary>scan or install.</summary>
        public string Action { get; set; } = "scan";
        public string? Provider { get; set; }
        /// <summary>
        /// Nullable list, unlike most lists in these contracts, so null can mean "not given" as
        /// apart from an empty list.
        /// </summary>
        public List<string>? PackageIds { get; set; }
        public bool InstallAll { get; set; }
        /// <summary>
        /// Timeout in seconds; defaults to 1800, that is 30 minutes.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 1800;
    }

    public class ThirdPartyPatchResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ProviderUsed { get; set; }
        public bool? WingetAvailable { get; set; }
        public bool? ChocoAvailable { get; set; }
        public int? ExitCode { get; set; }
        public bool RebootRequired { get; set; }
        public string? Output { get; set; }
        public List<ThirdPartyPatchUpdate> Updates { get; set; } = new();
    }

    // --- Remote management ---

    public class RemoteCommandResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class ElevateSessionRequest : ManagementRequest
    {
        public ElevationMode Mode { get; set; }
        public string? AdminUsername { get; set; }
        public string? AdminPassword { get; set; }
        public string? AdminDomain { get; set; }
        /// <summary>
        /// Defaults to true, so the session agent restarts unless the caller turns it off.
        /// </summary>
        public bool RestartSessionAgent { get; set; } = true;
    }

    public class ElevateSessionResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Defaults to true, so a response built without setting it tells the viewer to reconnect.
        /// </summary>
        public bool RequiresReconnect { get; set; } = true;
    }

    public class RunElevatedProcessRequest : ManagementRequest
    {
        public string FileName { get; set; } = string.Empty;
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
        public ElevationMode Mode { get; set; }
        public string? AdminUsername { get; set; }
        public string? AdminPassword { get; set; }
        public string? AdminDomain { get; set; }
    }

    public class RunElevatedProcessResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int? ProcessId { get; set; }
    }

    public class ProcessInfo
    {
        public int Pid { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public double CpuPercent { get; set; }
        public long MemoryBytes { get; set; }
        public string? UserName { get; set; }
        public DateTime? StartTime { get; set; }
    }

    public class ProcessListResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<ProcessInfo> Processes { get; set; } = new();
    }

    public class ServiceListResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<ServiceInfo> Services { get; set; } = new();
    }

    public class InstalledProgram
    {
        public string Name { get; set; } = string.Empty;
        public string? Version { get; set; }
        /// <summary>
        /// Install metadata fields are nullable because any of them may be absent for a program.
        /// </summary>
        public string? Publisher { get; set; }
        public DateTime? InstallDate { get; set; }
        public string? InstallLocation { get; set; }
        public long? EstimatedSize { get; set; }
        public string? SoftwareId { get; set; }
        public string? InstallScope { get; set; }
        public string? UserSid { get; set; }
        public bool? CanUninstallSilently { get; set; }
    }

    public class ProgramListResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<InstalledProgram> Programs { get; set; } = new();
    }

    public class WindowsUpdateListRequest : ManagementRequest
    {
        public bool IncludeInstalled { get; set; }
        public bool IncludeHidden { get; set; }
        public bool IncludePendingReboot { get; set; }
        public bool SearchOnline { get; set; }
    }

    public class WindowsUpdateListResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public bool SystemRebootRequired { get; set; }
        public List<WindowsUpdateInfo> Updates { get; set; } = new();
        public List<WindowsUpdateScheduleInfo>? Schedules { get; set; }
        public string? ScheduleError { get; set; }
    }
}

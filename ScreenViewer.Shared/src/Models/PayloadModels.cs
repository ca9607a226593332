/*
 * Defines the data shapes exchanged between agent, server and viewers, plus a few stored entities:
 * reporting cadence, alert rules and events, connection and registration payloads, policy
 * settings, streaming statistics, input events, and shell and AI-shell request and response
 * bodies. The types hold data and do almost no work. StaleAfter works out to 5 + 2 = 7 minutes,
 * and one 90-second viewing lease spans three 30-second active reports. DeviceInfo routes its
 * backed properties through one SetProperty helper that raises PropertyChanged only on a real
 * change. Entities mark optimistic-concurrency fields with [ConcurrencyCheck], and non-nullable
 * strings and collections are initialised so new payloads serialize without nulls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ScreenViewer.Shared.Models;

// =============================================================================
// Resource telemetry
// =============================================================================

public static class ResourceReportingCadence
{
    /// <summary>Normal background cadence when no viewer is watching.</summary>
    public static readonly TimeSpan BackgroundInterval = TimeSpan.FromMinutes(5);

    /// <summary>Cadence while at least one live session holds a viewing lease.</summary>
    public static readonly TimeSpan ActiveInterval = TimeSpan.FromSeconds(30);

    /// <summary>Active duration guaranteed by one viewer open or heartbeat.</summary>
    public static readonly TimeSpan ViewingLease = TimeSpan.FromSeconds(90);

    /// <summary>Server freshness threshold: five minutes plus two minutes slack.</summary>
    public static readonly TimeSpan StaleAfter = BackgroundInterval + TimeSpan.FromMinutes(2);
}

// =============================================================================
// Monitoring alerts
// =============================================================================

public class MonitoringAlertRule
{
    /// <summary>
    /// Each new instance gets a fresh Guid at construction; any value assigned afterwards, such as
    /// from a stored row, replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid OwnerUserId { get; set; }
    [MaxLength(200)] public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "device-offline"; no other rule types are defined here, and MaxLength caps the
    /// value at 40 characters.
    /// </summary>
    [MaxLength(40)] public string Type { get; set; } = "device-offline";
    /// <summary>
    /// A plain double defaulting to 5; nothing here gives it a unit or checks its range.
    /// </summary>
    public double Threshold { get; set; } = 5;
    public bool Enabled { get; set; } = true;
    public Guid? TargetDeviceId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// An ORM that honours [ConcurrencyCheck] compares the originally read Revision when saving, so
    /// two writers of one rule conflict instead of one silently overwriting the other. Nothing here
    /// increments it, so the saving code must change it.
    /// </summary>
    [ConcurrencyCheck] public int Revision { get; set; }
    /// <summary>
    /// Null on a new rule and stays null until something records an evaluation.
    /// </summary>
    public DateTime? LastEvaluatedAtUtc { get; set; }
    /// <summary>
    /// Null until the rule first triggers; it is set separately from LastEvaluatedAtUtc.
    /// </summary>
    public DateTime? LastTriggeredAtUtc { get; set; }
    /// <summary>
    /// JSON array of devices currently matching the rule, starting as "[]"; it is compared against
    /// new matches to decide which devices newly trigger an event.
    /// </summary>
    public string ActiveSignalsJson { get; set; } = "[]";
    /// <summary>
    /// Navigation to the owning user beside the OwnerUserId key; it is nullable, so readers must
    /// handle null.
    /// </summary>
    public User? Owner { get; set; }
}

public class MonitoringAlertEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// RuleId and DeviceId tie each event to one rule and one device; Rule is the optional
    /// navigation for the first.
    /// </summary>
    public Guid RuleId { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction, not the moment the event is saved.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to "warning" and is limited to 20 characters; no list of allowed severities exists
    /// here.
    /// </summary>
    [MaxLength(20)] public string Severity { get; set; } = "warning";
    [MaxLength(1000)] public string Message { get; set; } = string.Empty;
    public MonitoringAlertRule? Rule { get; set; }
}

public class ConnectResponse
{
    /// <summary>
    /// Success and ErrorMessage are independent properties; nothing here keeps them consistent.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SessionId { get; set; }
    public ConnectionInfo? ConnectionInfo { get; set; }
    /// <summary>
    /// Separate from any client id the caller sent, so the caller can learn which id the server
    /// actually used.
    /// </summary>
    public string? ActualClientId { get; set; }
    public bool ConsentGranted { get; set; } // Whether the device consented to the connection
}

public class ConnectionInfo
{
    public string? DirectEndpoint { get; set; }
    public string? RelayEndpoint { get; set; }
    /// <summary>
    /// Both server lists start empty, so a response without servers serializes as [] rather than
    /// null.
    /// </summary>
    public List<string> StunServers { get; set; } = new();
    public List<string> TurnServers { get; set; } = new();
    public string? SessionKey { get; set; }
}

public class DeviceResourceReport
{
    /// <summary>UTC collection timestamp.</summary>
    public DateTime CollectedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastBootAtUtc { get; set; }
    /// <summary>
    /// Every reading is nullable, so a value the agent could not obtain stays null and is not
    /// confused with a real 0.
    /// </summary>
    public double? CpuUsagePercent { get; set; }
    public double? GpuUsagePercent { get; set; }
    public double? CpuTemperatureCelsius { get; set; }
    public double? GpuTemperatureCelsius { get; set; }
    /// <summary>
    /// Memory totals are unsigned byte counts. MemoryUsagePercent is stored on its own and not
    /// derived here; 4 GiB used of 16 GiB would be 25 only if the sender computes it so.
    /// </summary>
    public ulong? TotalMemoryBytes { get; set; }
    public ulong? UsedMemoryBytes { get; set; }
    public double? MemoryUsagePercent { get; set; }
    /// <summary>
    /// Source and status strings are free text with no fixed set of values defined here.
    /// </summary>
    public string? CpuTemperatureSource { get; set; }
    public string? GpuTemperatureSource { get; set; }
    public string? GpuUsageSource { get; set; }
    public string? CpuTemperatureStatus { get; set; }
    public string? GpuTemperatureStatus { get; set; }
}

public class DeviceResourceInfo
{
    /// <summary>
    /// Combines a device's identity and online state with its latest metrics for display.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;
    public string DisplayId { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public DateTime? LastBootAtUtc { get; set; }
    /// <summary>
    /// A fresh instance has MetricsState "not-reported" and Metrics null; no other state values are
    /// defined here.
    /// </summary>
    public string MetricsState { get; set; } = "not-reported";
    public DeviceResourceReport? Metrics { get; set; }
    /// <summary>
    /// The server-side receive time, kept apart from the agent's collection time inside Metrics.
    /// </summary>
    public DateTime? ReceivedAtUtc { get; set; }
}

/// <summary>Latest-state resource row per device.</summary>
public class DeviceResourceSnapshot
{
    [Key] public Guid DeviceId { get; set; }
    public Guid TenantId { get; set; }
    /// <summary>
    /// With [ConcurrencyCheck], a save conflicts if another writer changed CollectedAtUtc since
    /// this row was read, so two concurrent reports for one device cannot silently overwrite each
    /// other.
    /// </summary>
    [ConcurrencyCheck] public DateTime CollectedAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    /// <summary>
    /// Starts as an empty JSON object and is limited to 16000 characters by MaxLength.
    /// </summary>
    [MaxLength(16000)] public string PayloadJson { get; set; } = "{}";
    public Device? Device { get; set; }
}

// =============================================================================
// Registration Models
// =============================================================================

public class AgentRegistrationRequest
{
    /// <summary>
    /// A string, unlike the Guid TenantId of the entities, so it must be converted before comparing
    /// with stored rows.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public string? ProvisioningKey { get; set; } // Static Provisioning Key
    public string? DeviceSecret { get; set; }
    /// <summary>
    /// DeviceInfo and Tags start non-null, but both are plain settable properties and accept null
    /// here, unlike DeviceInfo.Tags.
    /// </summary>
    public DeviceInfo DeviceInfo { get; set; } = new();
    public Dictionary<string, string> Tags { get; set; } = new();
    public string? GroupPath { get; set; }
}

/// <summary>
/// Raises PropertyChanged so a bound UI refreshes when device fields change.
/// </summary>
public class DeviceInfo : INotifyPropertyChanged
{
    private string _clientId = string.Empty;
    private string? _actualClientId;
    private string _hostname = string.Empty;
    private string _os = string.Empty;
    private string? _osVersion;
    private string? _cpuInfo;
    private int? _memoryGb;
    private bool _isOnline;
    private DateTime? _lastSeen;
    private DateTime? _lastBootAtUtc;
    private Dictionary<string, string> _tags = new();
    private string? _groupPath;
    private string? _description;
    private bool _unattendedEnabled;
    private bool _hasUnattendedPassword;
    private string? _wakeMacAddress;
    private string? _wakeBroadcast;
    private int? _wakePort;

    /// <summary>
    /// Plain auto-properties, so setting these two raises no PropertyChanged, unlike the other
    /// properties.
    /// </summary>
    public string? HardwareIdentity { get; set; }
    public string? PendingHostname { get; set; }

    public string ClientId { get => _clientId; set => SetProperty(ref _clientId, value); }
    public string? ActualClientId { get => _actualClientId; set => SetProperty(ref _actualClientId, value); }
    public string Hostname { get => _hostname; set => SetProperty(ref _hostname, value); }
    public string Os { get => _os; set => SetProperty(ref _os, value); }
    public string? OsVersion { get => _osVersion; set => SetProperty(ref _osVersion, value); }
    public string? CpuInfo { get => _cpuInfo; set => SetProperty(ref _cpuInfo, value); }
    public int? MemoryGb { get => _memoryGb; set => SetProperty(ref _memoryGb, value); }
    public bool IsOnline { get => _isOnline; set => SetProperty(ref _isOnline, value); }
    public DateTime? LastSeen { get => _lastSeen; set => SetProperty(ref _lastSeen, value); }
    public DateTime? LastBootAtUtc { get => _lastBootAtUtc; set => SetProperty(ref _lastBootAtUtc, value); }
    public Dictionary<string, string> Tags
    {
        get => _tags;
        // A null assignment becomes a new empty dictionary, so the getter does not return null.
        // Dictionaries compare by reference, so assigning that new empty instance still raises
        // PropertyChanged. Adding or removing entries inside the dictionary raises nothing.
        set => SetProperty(ref _tags, value ?? new Dictionary<string, string>());
    }
    public string? GroupPath { get => _groupPath; set => SetProperty(ref _groupPath, value); }
    public string? Description { get => _description; set => SetProperty(ref _description, value); }
    public bool UnattendedEnabled { get => _unattendedEnabled; set => SetProperty(ref _unattendedEnabled, value); }
    public bool HasUnattendedPassword { get => _hasUnattendedPassword; set => SetProperty(ref _hasUnattendedPassword, value); }
    public string? WakeMacAddress { get => _wakeMacAddress; set => SetProperty(ref _wakeMacAddress, value); }
    public string? WakeBroadcast { get => _wakeBroadcast; set => SetProperty(ref _wakeBroadcast, value); }
    public int? WakePort { get => _wakePort; set => SetProperty(ref _wakePort, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so strings and nullable dates compare by value and
    /// dictionaries by reference. CallerMemberName supplies the calling property's name, e.g.
    /// "Hostname" from the Hostname setter. Equal values leave the field untouched and return false
    /// with no event.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // Raised after the assignment so handlers reading the property see the new value; with no
        // subscribers the null-conditional call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

// =============================================================================
// Policy Settings
// =============================================================================

public class PolicySettings
{
    /// <summary>
    /// The explicit camelCase JSON names fix the wire format regardless of serializer naming
    /// policy. With System.Text.Json, keys missing from the JSON keep these initializer defaults.
    /// </summary>
    [JsonPropertyName("name")]                public string Name                    { get; set; } = "default";
    [JsonPropertyName("unattendedAllowed")]   public bool   UnattendedAllowed       { get; set; } = true;
    /// <summary>
    /// Nothing here enforces this minimum; it is only carried as a setting.
    /// </summary>
    [JsonPropertyName("unattendedMinLength")] public int    UnattendedMinLength     { get; set; } = 12;
    [JsonPropertyName("allowRecording")]      public bool   AllowRecording           { get; set; } = false;
    /// <summary>Maximum clipboard payload size.</summary>
    [JsonPropertyName("clipboardMaxBytes")]   public long   ClipboardMaxBytes        { get; set; } = 8_000_000;
    [JsonPropertyName("clipboardEnabled")]    public bool   ClipboardEnabled        { get; set; } = true;
    [JsonPropertyName("clipboardAllowedTypes")] public string[] ClipboardAllowedTypes { get; set; } = new[] { "text", "image", "files" };
    [JsonPropertyName("clipboardMaxTextBytes")] public int ClipboardMaxTextBytes    { get; set; } = 512_000;          // 500KB
    [JsonPropertyName("clipboardMaxImageBytes")] public int ClipboardMaxImageBytes  { get; set; } = 4_000_000;        // 4MB PNG
    [JsonPropertyName("clipboardMaxFileList")] public int ClipboardMaxFileList    { get; set; } = 50;               // Max 50 Dateien
    [JsonPropertyName("clipboardStripFormats")] public bool ClipboardStripFormats  { get; set; } = true;            // RTF/HTML entfernen
    /// <summary>
    /// Nullable, unlike the other limits, so a JSON null clears the default of 1920.
    /// </summary>
    [JsonPropertyName("clipboardResizeMaxPixels")] public int? ClipboardResizeMaxPixels { get; set; } = 1920;
    /// <summary>
    /// A string defaulting to "allow"; no other values are defined here.
    /// </summary>
    [JsonPropertyName("fileTransfer")]        public string FileTransfer            { get; set; } = "allow";
    [JsonPropertyName("minViewerVersion")]    public string MinViewerVersion        { get; set; } = "1.0.0";
    /// <summary>
    /// Starts as a RateLimits with its own defaults, but an explicit JSON null sets it to null.
    /// </summary>
    [JsonPropertyName("rateLimits")]          public RateLimits RateLimits          { get; set; } = new();
    /// <summary>
    /// With System.Text.Json's default handling, a geoAllow array in the JSON replaces this default
    /// list rather than adding to it.
    /// </summary>
    [JsonPropertyName("geoAllow")]            public List<string> GeoAllow          { get; set; } = new() { "EU", "US" };
}

public class RateLimits
{
    /// <summary>
    /// Defaults of 5 attempts per minute and 3 concurrent sessions apply when the JSON omits them.
    /// </summary>
    [JsonPropertyName("attemptsPerMinute")]      public int AttemptsPerMinute      { get; set; } = 5;
    [JsonPropertyName("maxConcurrentSessions")]  public int MaxConcurrentSessions  { get; set; } = 3;
}

public class QualityLevelChange
{
    public string? ClientId { get; set; }
    public QualityLevel Level { get; set; }
}

public class QualityLevelApplied
{
    public string? ClientId { get; set; }
    /// <summary>
    /// Requested and effective levels are reported separately, so a viewer can see when the applied
    /// level differs from the request.
    /// </summary>
    public QualityLevel RequestedLevel { get; set; }
    public QualityLevel EffectiveLevel { get; set; }
    public int CaptureWidth { get; set; }
    public int CaptureHeight { get; set; }
    /// <summary>
    /// The capture size and JPEG quality are reported as applied; no range is checked here.
    /// </summary>
    public int JpegQuality { get; set; }
    /// <summary>
    /// The nullable fields are optional in the report and stay null when not supplied.
    /// </summary>
    public double? EstimatedFps { get; set; }
    public double? AverageBytesPerFrame { get; set; }
    public bool? AutoFpsEnabled { get; set; }
    public int? CurrentTargetFps { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// FPS control state shared with the viewers of a session.
/// </summary>
public class FpsState
{
    public string? ClientId { get; set; }
    public bool AutoFpsEnabled { get; set; }
    /// <summary>
    /// The target rate is a whole number and the measured rate a double, so they are compared as
    /// numbers rather than by equality.
    /// </summary>
    public int TargetFps { get; set; }
    public double CurrentMeasuredFps { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Live-frame statistics reported by the agent.
/// </summary>
public class FrameStats
{
    public string? ClientId { get; set; }
    public double Fps { get; set; }
    public double AverageBytesPerFrame { get; set; }
    public double Mbps { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Frame counts and byte totals are cumulative; averages such as bytes per key frame are left
    /// to the reader, e.g. 2,000,000 bytes over 10 key frames gives 200,000.
    /// </summary>
    public long KeyFrames { get; set; }
    public long DeltaFrames { get; set; }
    public long KeyframeBytes { get; set; }
    public long DeltaBytes { get; set; }
    public double AverageDeltaAreaRatio { get; set; }
    public double LastDeltaAreaRatio { get; set; }
    public long PromotedDeltaFrames { get; set; }
    public long EstimatedBytesSaved { get; set; }
    /// <summary>
    /// TotalFrames and FramesDropped are separate counters; nothing here ties them to KeyFrames
    /// plus DeltaFrames.
    /// </summary>
    public long TotalFrames { get; set; }
    public long FramesDropped { get; set; }
    public double AverageCaptureMilliseconds { get; set; }
    public double AverageEncodeMilliseconds { get; set; }
    public double AverageQueueWaitMilliseconds { get; set; }
    public double AverageSendMilliseconds { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Outcome of a runtime resolution change reported by the agent.
/// </summary>
public class DisplayResolutionChangeResult
{
    public string? ClientId { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Identifies which display the change targeted.
    /// </summary>
    public int DisplayIndex { get; set; }
    public int RequestedWidth { get; set; }
    public int RequestedHeight { get; set; }
    /// <summary>
    /// The applied values can differ from the requested ones; AppliedFrequency is null when no
    /// frequency was reported.
    /// </summary>
    public int AppliedWidth { get; set; }
    public int AppliedHeight { get; set; }
    public int? AppliedFrequency { get; set; }
    public string? ErrorMessage { get; set; }
}

public class InputEvent
{
    public string Type { get; set; } = string.Empty; // mouse, keyboard
    /// <summary>
    /// If deserialized with System.Text.Json, the object values arrive as JsonElement rather than
    /// primitive types, so readers must convert them.
    /// </summary>
    public Dictionary<string, object> Data { get; set; } = new();
    /// <summary>
    /// Client capture time in Unix milliseconds.
    /// </summary>
    public long Timestamp { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>
/// A mouse event carrying the position from which it was generated.
/// </summary>
public class MouseInputEvent : InputEvent
{
    /// <summary>
    /// Inherits Type and Data from InputEvent; Type is not set here and stays empty unless
    /// assigned.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public string Button { get; set; } = string.Empty;
    /// <summary>
    /// A plain int that reads as 0 for events that carry no scroll.
    /// </summary>
    public int ScrollDelta { get; set; }
    /// <summary>Per-viewer sequence number.</summary>
    public long SequenceId { get; set; }
}

/// <summary>
/// A key press or release; Key is the browser key name (e.g. "a", "Enter"), KeyCode its virtual-key
/// code when the viewer knows it.
/// </summary>
public class KeyboardInputEvent : InputEvent
{
    public string Action { get; set; } = string.Empty; // down, up
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Code is optional, while KeyCode is a plain int that reads as 0 when not supplied.
    /// </summary>
    public string? Code { get; set; }
    public int KeyCode { get; set; }
    /// <summary>
    /// One flag per modifier key held when the event was generated.
    /// </summary>
    public bool Shift { get; set; }
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Meta { get; set; }
}

public class ShellStartRequest
{
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Carried as plain text in the request body.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public string ViewerConnectionId { get; set; } = string.Empty;
    /// <summary>
    /// Each instance gets a new Guid string at construction, so a request without a shell id still
    /// has a unique one; a supplied value replaces it.
    /// </summary>
    public string ShellId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>Opaque reconnect secret.</summary>
    public string? ReconnectSecret { get; set; }
    /// <summary>Session request used to prove operator approval.</summary>
    public string? AuthenticationRequestId { get; set; }
    /// <summary>
    /// The operator reached this shell through an unattended session request.
    /// </summary>
    public bool IsUnattended { get; set; }
    /// <summary>Prefer the elevated helper when available.</summary>
    public bool PreferElevated { get; set; }
}

public class ShellStartResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Returned beside ActualClientId so the caller learns the shell and client ids the server
    /// used.
    /// </summary>
    public string? ShellId { get; set; }
    public string? ActualClientId { get; set; }
    /// <summary>UTC expiry of the current session; null on failure.</summary>
    public DateTime? SessionExpiresAtUtc { get; set; }
}

/// <summary>
/// Request body for the AI-shell connect endpoint.
/// </summary>
public class AiShellConnectRequest
{
    /// <summary>
    /// The only credential in this request; there is no ClientId field.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    /// <summary>
    /// Gets the same fresh Guid string default as ShellStartRequest.ShellId.
    /// </summary>
    public string ShellId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>Connect onto the agent's elevated AI-shell listener.</summary>
    public bool PreferElevated { get; set; }
}

public class ShellInput
{
    /// <summary>
    /// ShellId routes the input text in Data to the matching running shell.
    /// </summary>
    public string ShellId { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    /// <summary>Must match the elevation selected in ShellStartRequest.</summary>
    public bool PreferElevated { get; set; }
}

/// <summary>Renews an AI-shell lease for a running command.</summary>
public class AiShellKeepAliveRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string ShellId { get; set; } = string.Empty;
    /// <summary>Run against the agent's elevated AI-shell listener.</summary>
    public bool PreferElevated { get; set; }
    /// <summary>Identifier of the running command the lease covers.</summary>
    public string CommandId { get; set; } = string.Empty;
}

/// <summary>
/// Answer to an AI-shell keep-alive request.
/// </summary>
public class AiShellKeepAliveResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Free text describing the failure; no fixed set of kinds is defined here.
    /// </summary>
    public string? FailureKind { get; set; }
    /// <summary>
    /// Echoes the command the response answers, so a caller can match it to its request.
    /// </summary>
    public string CommandId { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Request body for the AI-shell resume handshake, carrying a fresh challenge nonce.
/// </summary>
public class AiShellResumeRequest
{
    public string ClientId { get; set; } = string.Empty;
    public string ShellId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to empty; the fresh nonce must be filled in by the sender.
    /// </summary>
    public string Challenge { get; set; } = string.Empty;
}

/// <summary>
/// Proof returned by the resume endpoint, echoing the shell id and challenge.
/// </summary>
public class AiShellResumeResponse
{
    public string ShellId { get; set; } = string.Empty;
    public string Challenge { get; set; } = string.Empty;
    /// <summary>
    /// ShellId and Challenge are echoed beside it so the caller can check that the proof answers
    /// its own request.
    /// </summary>
    public string Proof { get; set; } = string.Empty;
}

public class ShellOutput
{
    public string ShellId { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    /// <summary>
    /// Distinguishes error output from normal output in the same Data field.
    /// </summary>
    public bool IsError { get; set; }
}

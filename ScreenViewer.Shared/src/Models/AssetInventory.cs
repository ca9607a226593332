/*
 * Models a device's hardware inventory and its operator-entered asset data. An
 * AssetInventoryReport maps section names to sections. Observed turns any object into a section's
 * JSON using the shared web options, and Text reads one string field back out. The snapshot,
 * metadata and history classes store this data as JSON text keyed by device and tenant.
 * DeviceAssetInfo and AssetHistoryInfo combine it with group, online and history details. The
 * rename request and result sit beside ComputerHostname, whose checks test the shape of a name and
 * of a hardware identity.
 */
using System.Text.Json;

namespace ScreenViewer.Shared.Models;

public sealed class AssetInventorySection
{
    /// <summary>reported, failed, unsupported, or permission-limited.</summary>
    public string State { get; set; } = "unknown";

    /// <summary>Client observation time, UTC.</summary>
    public DateTime AttemptedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Left null by default. Observed sets it together with Data, while a section made with new()
    /// carries only AttemptedAtUtc.
    /// </summary>
    public DateTime? CollectedAtUtc { get; set; }

    /// <summary>Short operator-safe cause.</summary>
    public string? Error { get; set; }
    /// <summary>
    /// Text reads this payload only when it is a JSON object.
    /// </summary>
    public JsonElement? Data { get; set; }

    /// <summary>
    /// Serializes with web defaults, so property names come out camelCase. For example, an object
    /// with a Model property yields {"model": ...}, and Text must be asked for "model", not
    /// "Model". A null argument gives a JSON null, which Text treats as no data. AttemptedAtUtc
    /// comes from its own initializer and CollectedAtUtc from this one, so both read the clock
    /// during the same construction.
    /// </summary>
    public static AssetInventorySection Observed(object data) => new()
    {
        State = "reported",
        CollectedAtUtc = DateTime.UtcNow,
        Data = JsonSerializer.SerializeToElement(data, AssetInventoryJson.Options)
    };
}

public sealed class AssetInventoryReport
{
    public int SchemaVersion { get; set; } = 1;
    public DateTime CollectedAtUtc { get; set; } = DateTime.UtcNow;
    public string Platform { get; set; } = "unknown";

    /// <summary>
    /// The [] initializer creates a dictionary with the default ordinal comparer, so section keys
    /// match case-sensitively and "Memory" does not find "memory".
    /// </summary>
    public Dictionary<string, AssetInventorySection> Sections { get; set; } = [];
}

public static class AssetInventoryJson
{
    /// <summary>
    /// Shared so that Observed and any other code serializing reports agree on naming.
    /// JsonSerializerOptions becomes read-only after its first use, so it has to be fully
    /// configured here.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Nine section names in camelCase. When passed to Text, their spelling and case must match the
    /// report's dictionary keys exactly.
    /// </summary>
    public static readonly string[] Sections =
    [
        "identity", "processor", "memory", "storage", "network", "security", "operatingSystem", "users", "battery"
    ];

    /// <summary>
    /// A chain of checks, each returning null on failure: a null report, a missing section, Data
    /// absent or not an object, a missing field, or a field that is not a string. For example, Data
    /// {"name":"X1","count":8} gives "X1" for "name" but null for "count", because numbers are not
    /// converted. Property lookup is case-sensitive.
    /// </summary>
    public static string? Text(AssetInventoryReport? report, string section, string field) =>
        report?.Sections.GetValueOrDefault(section)?.Data is { ValueKind: JsonValueKind.Object } data
            && data.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
}

/// <summary>Operator assertions, kept apart from hardware collection.</summary>
public sealed class AssetBusinessMetadata
{
    [System.ComponentModel.DataAnnotations.MaxLength(160)] public string? AssetTag { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(255)] public string? AssignedUser { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(255)] public string? Location { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(160)] public string? Role { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public DateTime? WarrantyExpiresAt { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(160)] public string? ExternalAssetId { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(4000)] public string? Notes { get; set; }
    /// <summary>
    /// Criticality and Lifecycle are free text rather than enums, and their defaults fit within the
    /// 20- and 30-character caps.
    /// </summary>
    [System.ComponentModel.DataAnnotations.MaxLength(20)] public string Criticality { get; set; } = "normal";
    [System.ComponentModel.DataAnnotations.MaxLength(30)] public string Lifecycle { get; set; } = "unverified";
    /// <summary>
    /// Starts at 0 here, while DeviceAssetMetadata.Revision starts at 1.
    /// </summary>
    public int Revision { get; set; }
}

public sealed class DeviceAssetSnapshot
{
    /// <summary>
    /// Used as the primary key, so there is at most one snapshot per device.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key] public Guid DeviceId { get; set; }
    public Guid TenantId { get; set; }
    /// <summary>
    /// Acts as a concurrency token. Where the attribute is honoured, an update whose original
    /// CollectedAtUtc differs from the stored value fails instead of overwriting it.
    /// </summary>
    [System.ComponentModel.DataAnnotations.ConcurrencyCheck] public DateTime CollectedAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(200)] public string? Manufacturer { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(255)] public string? Model { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(200)] public string? SerialNumber { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(200)] public string? Sku { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(64)] public string ConfigurationHash { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object, so an unset row still parses as an object.
    /// </summary>
    public string PayloadJson { get; set; } = "{}";
    /// <summary>
    /// The null! only silences the nullable warning, and the navigation stays null until it is
    /// assigned or loaded.
    /// </summary>
    public Device Device { get; set; } = null!;
}

public sealed class DeviceAssetMetadata
{
    [System.ComponentModel.DataAnnotations.Key] public Guid DeviceId { get; set; }
    public Guid TenantId { get; set; }
    /// <summary>
    /// Starts at 1 and acts as a concurrency token, so a save carrying a stale revision is rejected
    /// where the attribute is honoured.
    /// </summary>
    [System.ComponentModel.DataAnnotations.ConcurrencyCheck] public int Revision { get; set; } = 1;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string PayloadJson { get; set; } = "{}";
    public Device Device { get; set; } = null!;
}

public sealed class DeviceAssetHistory
{
    /// <summary>
    /// Each instance gets a fresh Guid, so history rows need no key from the caller. Unlike the
    /// snapshot and metadata, which are keyed on DeviceId, one device can have many history rows.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public Guid TenantId { get; set; }
    public DateTime CollectedAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(64)] public string ConfigurationHash { get; set; } = "";
    /// <summary>
    /// Holds JSON array text and defaults to an empty array.
    /// </summary>
    public string ChangedSectionsJson { get; set; } = "[]";
    public string PayloadJson { get; set; } = "{}";
    public Device Device { get; set; } = null!;
}

public sealed class DeviceAssetInfo
{
    public Guid DeviceId { get; set; }
    public Guid? GroupId { get; set; }
    public string? GroupPath { get; set; }
    public string? ExternalCompanyId { get; set; }
    public int SchemaVersion { get; set; } = 1;
    public string ClientId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public bool IsOnline { get; set; }
    public DateTime? LastSeen { get; set; }
    public DateTime? LastBootAtUtc { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? Sku { get; set; }
    /// <summary>
    /// Defaults to "not-reported", a value distinct from the section states.
    /// </summary>
    public string InventoryState { get; set; } = "not-reported";
    public AssetInventoryReport? Inventory { get; set; }
    /// <summary>
    /// Created eagerly, so readers can use Metadata without a null check.
    /// </summary>
    public AssetBusinessMetadata Metadata { get; set; } = new();
}

public sealed class AssetHistoryInfo
{
    public Guid Id { get; set; }
    public DateTime CollectedAtUtc { get; set; }
    public string[] ChangedSections { get; set; } = [];
    public AssetInventoryReport? Inventory { get; set; }
}

// Manager request to rename a client computer. The expected hostname and
// hardware identity identify the device the rename is meant for.
public sealed class ComputerRenameRequest
{
    public string ClientId { get; set; } = "";
    public string CommandId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string ExpectedHostname { get; set; } = "";
    public string HardwareIdentity { get; set; } = "";
}

public sealed class ComputerRenameResult
{
    public bool Success { get; set; }
    public bool RebootRequired { get; set; }
    public string? Hostname { get; set; }
    public string? ErrorMessage { get; set; }
    public string CommandId { get; set; } = "";
}

/// <summary>
/// Examples for IsValid: "PC-01" passes; "-PC1" fails on its first character, "PC1-" on its last,
/// "12345" for lacking a letter, and a 16-character name on length. Only ASCII letters and digits
/// count, so accented letters are rejected.
/// </summary>
public static class ComputerHostname
{
    // Single-label hostname policy: 1-15 alphanumeric-or-hyphen, not starting
    // or ending with a hyphen, and not entirely numeric.
    public static bool IsValid(string? name) =>
        name is { Length: >= 1 and <= 15 }
            && char.IsAsciiLetterOrDigit(name[0])
            && char.IsAsciiLetterOrDigit(name[^1])
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            && name.Any(char.IsAsciiLetter);

    /// <summary>
    /// True only for exactly 64 ASCII hex digits, in either case. A 63-character string or one
    /// containing 'g' returns false, and null fails the pattern.
    /// </summary>
    public static bool IsHardwareIdentity(string? value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}

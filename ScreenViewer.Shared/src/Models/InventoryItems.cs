namespace ScreenViewer.Shared.Models;

public class WindowsUpdateInfo
{
    public string UpdateId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<string> KbArticleIds { get; set; } = new();
    public List<string> Categories { get; set; } = new();
    public long MaxDownloadSizeBytes { get; set; }
    public bool IsDownloaded { get; set; }
    public bool IsInstalled { get; set; }
    public bool IsAwaitingReboot { get; set; }
    public bool IsMandatory { get; set; }
    public bool RequiresReboot { get; set; }
}

public class ThirdPartyPatchUpdate
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? AvailableVersion { get; set; }
    public string? Source { get; set; }
}

public class InstalledPrinterInfo
{
    public string? Name { get; set; }
    public string? PortName { get; set; }
    public string? DriverName { get; set; }
    public string PrinterStatus { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsNetwork { get; set; }
    public bool IsShared { get; set; }
    public string? ShareName { get; set; }
    public string? Location { get; set; }
    public string? Comment { get; set; }
    public string? PrintProcessor { get; set; }
}

public class ServiceInfo
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Status { get; set; }
}

public class EventLogEntry
{
    public DateTime TimeGenerated { get; set; }
    public string? Level { get; set; }
    public string? Source { get; set; }
    public string? Message { get; set; }
}

public class NetworkAdapterItem
{
    public string Name { get; set; } = string.Empty;
    public string? MacAddress { get; set; }
    public List<string> IpAddresses { get; set; } = new();
}

public class RegistryKey
{
    public string Name { get; set; } = string.Empty;
}

public class RegistryValue
{
    public string Name { get; set; } = string.Empty;
    public string? Kind { get; set; }
    public string? Data { get; set; }
}

/// <summary>
/// A published agent build; UpdateSignature signs and verifies its fields.
/// </summary>
public class UpdateManifest
{
    public string? Version { get; set; }
    public string? Channel { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256Hash { get; set; }
    public long SizeBytes { get; set; }
    public string? MinimumVersion { get; set; }
    public bool IsMandatory { get; set; }
    public DateTime PublishedAt { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? Signature { get; set; }
    public string? SignatureAlgorithm { get; set; }
}

public class AiShellDeploymentFile
{
    public string Path { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    /// <summary>Hash the file must have before it is replaced, or "absent" for a new file.</summary>
    public string? ExpectedCurrentSha256 { get; set; }
}

public class AiShellDeploymentFileResult
{
    public string Path { get; set; } = string.Empty;
    public string? Sha256 { get; set; }
    public string? PreviousSha256 { get; set; }
    /// <summary>"replaced", "rolled_back" or "rollback_failed".</summary>
    public string? Status { get; set; }
    public string? Error { get; set; }
}

/*
 * Printer job request and response, plus nullable status snapshots for printer discovery, hardware
 * and software inventory. A new request defaults to an "install" action in "DirectIP" mode, with
 * every other field empty.
 */
namespace ScreenViewer.Shared.Models;

public class PrinterJobRequest : ManagementRequest
{
    /// <summary>
    /// Holds free-form strings; nothing here limits the values.
    /// </summary>
    public string Action { get; set; } = "install";
    public string? ProfileName { get; set; }
    public string Mode { get; set; } = "DirectIP";
    public string? DriverName { get; set; }
    public string? DriverInfPath { get; set; }
    public string? PortName { get; set; }
    public string? PrinterIp { get; set; }
    public string? ShareName { get; set; }
    public string? QueueName { get; set; }
    /// <summary>
    /// Defaults to false, so the printer becomes the default only when the caller asks.
    /// </summary>
    public bool SetDefault { get; set; }
    /// <summary>URL of a downloadable driver package.</summary>
    public string? DriverPackageUrl { get; set; }
    /// <summary>Expected SHA-256 of the package file.</summary>
    public string? DriverPackageSha256 { get; set; }
}

public class PrinterJobResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Output { get; set; }
}

/// <summary>
/// Null fields in these reports mean no value was reported.
/// </summary>
public class PrinterDiscoveryStatusReport
{
    public DateTime? LastScanAtUtc { get; set; }
    public int? PrinterCount { get; set; }
}

public class HardwareInventoryStatusReport
{
    public DateTime? LastScanAtUtc { get; set; }
    public DateTime? LastBootAtUtc { get; set; }
    public string? CpuName { get; set; }
    public ulong? TotalMemoryBytes { get; set; }
    public string? OsName { get; set; }
}

public class SoftwareInventoryStatusReport
{
    /// <summary>
    /// Starts at 1 when a report is created.
    /// </summary>
    public int InventorySchemaVersion { get; set; } = 1;
    public DateTime? LastScanAtUtc { get; set; }
    public int? ProgramCount { get; set; }
    /// <summary>
    /// Can be null even when ProgramCount is set, because the two are separate fields.
    /// </summary>
    public List<InstalledProgram>? Programs { get; set; }
}

/*
 * Machine snapshot covering the OS, CPU, memory, GPU, firmware, disks, network adapters and user.
 * The string and boot-time fields are nullable. The numeric fields are not, so a figure that was
 * never filled in reads as zero, the same as a real zero.
 */
namespace ScreenViewer.Shared.Models;

public class SystemInfoResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    // OS
    public string? ComputerName { get; set; }
    public string? OsName { get; set; }
    public string? OsVersion { get; set; }
    public string? OsArchitecture { get; set; }
    public DateTime? LastBootTime { get; set; }
    /// <summary>
    /// A TimeSpan, so uptime defaults to zero rather than null.
    /// </summary>
    public TimeSpan SystemUptime { get; set; }

    // CPU
    public string? CpuName { get; set; }
    public int CpuCores { get; set; }
    public int CpuLogicalProcessors { get; set; }
    public double CpuUsagePercent { get; set; }

    // Memory
    public ulong TotalMemoryBytes { get; set; }
    /// <summary>
    /// Byte counts are ulong, so they can't go negative.
    /// </summary>
    public ulong AvailableMemoryBytes { get; set; }
    public double MemoryUsagePercent { get; set; }

    // GPU
    public string? GpuName { get; set; }

    // BIOS / Motherboard
    public string? BiosManufacturer { get; set; }
    public string? BiosVersion { get; set; }
    public string? MotherboardManufacturer { get; set; }
    public string? MotherboardModel { get; set; }

    // Disks
    public List<DiskInfoItem> Disks { get; set; } = new();

    // Network Adapters
    public List<NetworkAdapterItem> NetworkAdapters { get; set; } = new();

    // User & misc
    public string? CurrentUser { get; set; }
    public string? Domain { get; set; }
    public string? DotNetVersion { get; set; }
    public string? AgentVersion { get; set; }
}

/// <summary>
/// One drive's details: its letters, label, type, file system, sizes and usage.
/// </summary>
public class DiskInfoItem
{
    public string? DriveLetter { get; set; }
    public string? Label { get; set; }
    public string? DriveType { get; set; }
    public string? FileSystem { get; set; }
    public ulong TotalBytes { get; set; }
    public ulong FreeBytes { get; set; }
    /// <summary>
    /// Stored on its own, apart from TotalBytes and FreeBytes, so nothing here recomputes it.
    /// </summary>
    public double UsagePercent { get; set; }
}

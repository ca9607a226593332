using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Collects CPU, GPU and memory load, boot time and temperatures from Windows APIs. A value the
/// machine does not expose stays null.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsResourceCollector : IDeviceResourceCollector
{
    private static readonly TimeSpan CpuSampleWindow = TimeSpan.FromSeconds(1);
    private const string GpuUsageSource = "Windows GPU engine counters";

    private readonly IHardwareTemperatureReader _temperatureReader;

    public WindowsResourceCollector(IHardwareTemperatureReader temperatureReader)
    {
        _temperatureReader = temperatureReader;
    }

    public async Task<DeviceResourceReport> CollectAsync(CancellationToken ct)
    {
        var report = new DeviceResourceReport
        {
            LastBootAtUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)
        };

        // Formatted GPU counters need two samples: the first query after the provider unloaded
        // reads 0, so it only primes the one taken after the CPU window.
        ReadGpuUsage();
        report.CpuUsagePercent = await ReadCpuUsageAsync(ct);

        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (GlobalMemoryStatusEx(ref memory) && memory.TotalPhys > 0)
        {
            report.TotalMemoryBytes = memory.TotalPhys;
            report.UsedMemoryBytes = memory.TotalPhys - memory.AvailPhys;
            report.MemoryUsagePercent = Math.Round(100.0 * report.UsedMemoryBytes.Value / memory.TotalPhys, 1);
        }

        ct.ThrowIfCancellationRequested();
        report.GpuUsagePercent = ReadGpuUsage();
        if (report.GpuUsagePercent != null) report.GpuUsageSource = GpuUsageSource;

        var temperatures = _temperatureReader.Read();
        report.CpuTemperatureCelsius = temperatures.Cpu;
        report.GpuTemperatureCelsius = temperatures.Gpu;
        report.CpuTemperatureSource = temperatures.CpuSource;
        report.GpuTemperatureSource = temperatures.GpuSource;
        report.CpuTemperatureStatus = temperatures.CpuStatus;
        report.GpuTemperatureStatus = temperatures.GpuStatus;
        report.CollectedAtUtc = DateTime.UtcNow;
        return report;
    }

    /// <summary>Busy share of all processors over a one-second window (kernel time includes idle).</summary>
    private static async Task<double?> ReadCpuUsageAsync(CancellationToken ct)
    {
        if (!GetSystemTimes(out var idle1, out var kernel1, out var user1)) return null;
        await Task.Delay(CpuSampleWindow, ct);
        if (!GetSystemTimes(out var idle2, out var kernel2, out var user2)) return null;
        var idle = idle2 - idle1;
        var total = (kernel2 - kernel1) + (user2 - user1);
        if (total <= 0) return null;
        return Math.Round(Math.Clamp(100.0 * (total - idle) / total, 0, 100), 1);
    }

    /// <summary>
    /// Sums the per-process utilisation of each engine (adapter and engine type) and reports the
    /// busiest engine, as Task Manager does for the GPU graph.
    /// </summary>
    private static double? ReadGpuUsage()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);
            using var engines = searcher.Get();
            var perEngine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject engine in engines)
                using (engine)
                {
                    var name = engine["Name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;
                    // "pid_1234_luid_0x0_0x1234_phys_0_eng_0_engtype_3D": drop the process part.
                    var luid = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
                    var key = luid >= 0 ? name[luid..] : name;
                    var value = Convert.ToDouble(engine["UtilizationPercentage"] ?? 0UL);
                    perEngine[key] = perEngine.GetValueOrDefault(key) + value;
                }

            return perEngine.Count == 0 ? null : Math.Min(100, perEngine.Values.Max());
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException or InvalidCastException or FormatException)
        {
            // Counters are missing on machines without a WDDM 2 driver.
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}

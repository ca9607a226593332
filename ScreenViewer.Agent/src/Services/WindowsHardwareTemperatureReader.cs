/*
 * Reports a GPU temperature read through the gdi32 D3DKMT adapter calls, reports the CPU as
 * unavailable, derives a hashed hardware identity and reads any pending computer rename. Read
 * calls ReadGpuTemperature, which enumerates adapters twice (once for a count, once to fill an
 * unmanaged buffer), queries performance data for each adapter index, decodes it and keeps the
 * highest value, then closes the handles and frees the buffer. WindowsMachineIdentity hashes the
 * BIOS UUID from WMI with the registry MachineGuid and caches the result under a lock.
 */
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace ScreenViewer.Agent.Services;

/// <summary>Enterprise-stable empty sensor answers so dashboards can distinguish unavailable from zero.</summary>
public sealed record HardwareTemperatureReading(
    double? Cpu,
    double? Gpu,
    string? CpuStatus = null,
    string? GpuStatus = null,
    string? CpuSource = null,
    string? GpuSource = null);

/// <summary>Collects only readings exposed by supported Windows management interfaces.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareTemperatureReader : IHardwareTemperatureReader
{
    private const string CpuUnavailable = "Windows does not expose a supported CPU temperature reading";
    private const string GpuUnavailable = "The display driver does not expose a supported GPU temperature reading";

    public HardwareTemperatureReading Read()
    {
        // Nothing assigns cpu, so every reading carries a null Cpu and CpuUnavailable as its
        // status.
        double? cpu = null;
        double? gpu = null;

        // Only loader and platform exceptions are absorbed here; any other exception reaches the
        // caller.
        try
        {
            gpu = ReadGpuTemperature();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or PlatformNotSupportedException)
        {
            // An unavailable driver/query API is a normal machine state, not a monitoring failure.
        }

        // GPU status and source never appear together: a null reading gets the unavailable message
        // and no source, and a value gets a source and no status.
        return new(
            cpu,
            gpu,
            CpuUnavailable,
            gpu is null ? GpuUnavailable : null,
            GpuSource: gpu is null ? null : "Windows display driver (WDDM)");
    }

    private static double? ReadGpuTemperature()
    {
        AdapterEnumeration enumeration = default;
        // The first call passes no buffer and only learns the adapter count; a failing status,
        // zero adapters or more than 128 ends the read early.
        if (D3DKMTEnumAdapters2(ref enumeration) < 0 || enumeration.Count > 128 || enumeration.Count == 0) return null;

        uint count = enumeration.Count;
        // With the count capped at 128 and 20-byte entries, the allocation is at most 2560 bytes.
        IntPtr buffer = Marshal.AllocHGlobal(checked((int)count * Marshal.SizeOf<AdapterInfo>()));
        enumeration.Adapters = (ulong)buffer;
        var adapterOpened = false;
        try
        {
            // adapterOpened is set only after the fill succeeds, so the finally block closes
            // handles only when the API has written them.
            if (D3DKMTEnumAdapters2(ref enumeration) < 0) return null;
            adapterOpened = true;
            double? bestTemperature = null;

            // Math.Min keeps the loop inside the allocated buffer even if the second call reports
            // more adapters than were sized for.
            for (var index = 0; index < Math.Min(enumeration.Count, count); index++)
            {
                var adapter = Marshal.PtrToStructure<AdapterInfo>(buffer + index * Marshal.SizeOf<AdapterInfo>());
                if (adapter.Handle == 0) continue;

                uint segmentCount = 1;
                // A failed count query falls back to 1, and the clamp keeps the loop between 1 and
                // 16 indexes, each passed as PhysicalAdapterIndex.
                if (!Query(adapter.Handle, 30 /* KMTQAITYPE_SEGMENTCOUNT */, ref segmentCount)) segmentCount = 1;
                for (uint segment = 0; segment < Math.Clamp(segmentCount, 1u, 16u); segment++)
                {
                    var performance = new AdapterPerformanceData { PhysicalAdapterIndex = segment };
                    if (!Query(adapter.Handle, 62 /* KMTQAITYPE_ADAPTERPERFDATA */, ref performance)) continue;
                    var celsius = DecodeTemperature(performance.Temperature);
                    // Keeps the maximum over all adapters and indexes; raw values 455 and 612
                    // decode to 45.5 and 61.2, so 61.2 is returned.
                    if (celsius is { } temperature && (!bestTemperature.HasValue || temperature > bestTemperature.Value))
                        bestTemperature = temperature;
                }
            }

            return bestTemperature;
        }
        finally
        {
            // Handles are re-read from the buffer because the loop copies above are discarded;
            // FreeHGlobal below runs on every path, including the early return after a failed
            // fill.
            if (adapterOpened)
                for (var index = 0; index < Math.Min(enumeration.Count, count); index++)
                {
                    var adapter = Marshal.PtrToStructure<AdapterInfo>(buffer + index * Marshal.SizeOf<AdapterInfo>());
                    if (adapter.Handle != 0) D3DKMTCloseAdapter(ref adapter.Handle);
                }
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Zero is treated as not reported and values above 2000 are rejected: 654 gives 65.4, while 0
    /// and 2500 give null.
    /// </summary>
    internal static double? DecodeTemperature(uint tenthsCelsius) => tenthsCelsius is > 0 and <= 2000 ? tenthsCelsius / 10.0 : null;

    /// <summary>
    /// The fixed block pins value so the address placed in Data stays valid for the call; DataSize
    /// is 4 for a uint and 64 for AdapterPerformanceData, and a non-negative status counts as
    /// success.
    /// </summary>
    private static unsafe bool Query<T>(uint adapter, int type, ref T value) where T : unmanaged
    {
        fixed (T* pointer = &value)
        {
            AdapterQuery query = new() { Handle = adapter, Type = type, Data = (ulong)pointer, DataSize = (uint)sizeof(T) };
            return D3DKMTQueryAdapterInfo(ref query) >= 0;
        }
    }

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTEnumAdapters2(ref AdapterEnumeration enumeration);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTQueryAdapterInfo(ref AdapterQuery query);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTCloseAdapter(ref uint handle);

    /// <summary>
    /// Count sits at offset 0 and the buffer address at offset 8, leaving four bytes of padding
    /// between them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct AdapterEnumeration
    {
        [FieldOffset(0)] public uint Count;
        [FieldOffset(8)] public ulong Adapters;
    }

    /// <summary>
    /// Each entry is 20 bytes, which sets the stride used when reading handles out of the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal struct AdapterInfo
    {
        [FieldOffset(0)] public uint Handle;
        [FieldOffset(4)] public uint LuidLow;
        [FieldOffset(8)] public int LuidHigh;
        [FieldOffset(12)] public uint Sources;
        [FieldOffset(16)] public int PrecisePresentRegions;
    }

    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal struct AdapterPerformanceData
    {
        [FieldOffset(0)] public uint PhysicalAdapterIndex;
        [FieldOffset(8)] public ulong MemoryFrequency;
        [FieldOffset(16)] public ulong MaxMemoryFrequency;
        [FieldOffset(24)] public ulong MaxMemoryFrequencyOc;
        [FieldOffset(32)] public ulong MemoryBandwidth;
        [FieldOffset(40)] public ulong PcieBandwidth;
        [FieldOffset(48)] public uint FanRpm;
        [FieldOffset(52)] public uint Power;
        /// <summary>
        /// Read as a raw value that DecodeTemperature divides by ten.
        /// </summary>
        [FieldOffset(56)] public uint Temperature;
        [FieldOffset(60)] public byte PowerStateOverride;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct AdapterQuery
    {
        [FieldOffset(0)] public uint Handle;
        [FieldOffset(4)] public int Type;
        [FieldOffset(8)] public ulong Data;
        [FieldOffset(16)] public uint DataSize;
    }
}

/// <summary>
/// Hardware identity is keyed by BIOS UUID, using the Windows machine GUID only to build a SHA-256 salt.
/// The two inputs are normalized and reduced to one non-reversible identity hash; raw hardware GUIDs are never emitted.
/// </summary>
internal static class WindowsMachineIdentity
{
    /// <summary>
    /// Gate serialises the first computation; because ??= assigns only a non-null value, a failed
    /// read is retried on the next access.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _identity;

    public static string? HardwareIdentity
    {
        get
        {
            lock (Gate) return _identity ??= ReadIdentity();
        }
    }

    /// <summary>Returns null unless both stable source identifiers are present; never uses MAC, IP, or the hostname.</summary>
    internal static string? Calculate(string? uuid, string? machineGuid)
    {
        // Rejects an unparsable, empty or all-ones BIOS UUID and an unparsable or empty machine
        // GUID.
        if (!Guid.TryParse(uuid, out var bios) || bios == Guid.Empty || bios == new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")
            || !Guid.TryParse(machineGuid, out var salt) || salt == Guid.Empty) return null;
        // The D format normalises case and braces, so differently written forms of the same GUIDs
        // hash identically; the result is 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"sv-hardware-v1:{bios:D}:{salt:D}")));
    }

    private static string? ReadIdentity()
    {
        // Any failure in the registry or WMI access yields null instead of a substitute
        // identifier.
        try
        {
            // The 64-bit registry view is requested so a 32-bit process reads the same
            // MachineGuid.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);
            using var products = searcher.Get();
            // Only the first WMI product is used; with none, execution falls through to the final
            // return null.
            foreach (ManagementObject product in products)
                using (product)
                    return Calculate(product["UUID"]?.ToString(), cryptography?.GetValue("MachineGuid")?.ToString());
        }
        catch
        {
			// No safe hardware identity can be derived; omit rather than substitute a mutable hostname.
		}
        return null;
	}

    /// <summary>Persisted Windows rename awaiting machine restart; the live runtime name may still be the old one.</summary>
    public static string? PendingHostname
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName");
            var pending = key?.GetValue("ComputerName") as string;
            // A name matching the running one, ignoring case, means no rename is pending and
            // yields null; a missing key also yields null.
            return string.Equals(pending, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? null : pending;
        }
    }
}

/*
 * Gathers a hardware, OS, security, user and battery inventory of the local Windows machine,
 * mostly through WMI queries and a few native and COM calls. CollectAsync fills one report section
 * after another, and each section reader goes through Read, which turns provider failures into a
 * section state and error text instead of letting them escape. Nested Read calls inside a section
 * isolate optional providers, so one missing namespace does not blank its siblings. Query returns
 * rows keyed by camel-cased field names, and Value, Text and Counter look values up by those keys.
 * Only cancellation leaves CollectAsync as an exception.
 */
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using ScreenViewer.Agent.Core.Interfaces;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Agent.Services;

/// <summary>
/// Reads a bounded local inventory on Windows. Provider/permission failures are
/// represented as observed section state, not stale or guessed data.
/// </summary>
public sealed class WindowsAssetInventoryCollector : IAssetInventoryCollector
{
    /// <summary>
    /// Caps the rows Query accepts from one provider and the terminal sessions ReadInteractiveUsers
    /// walks. Reaching it in Query throws, so that section becomes an error rather than a truncated
    /// list.
    /// </summary>
    private const int Limit = 256;

    /// <summary>
    /// The blocking WMI and native calls run on a pool thread. Sections are read in sequence into
    /// the same report, so a failure in one leaves the others intact. Cancellation is checked
    /// before each section and per row, and it ends the task as cancelled.
    /// </summary>
    public Task<AssetInventoryReport> CollectAsync(CancellationToken ct)
        => Task.Run(() =>
        {
            var report = new AssetInventoryReport { Platform = "windows" };
            Section("identity", () =>
            {
                // Each class is expected to yield one row. FirstOrDefault leaves a null row when
                // the class returns nothing, and the Text and Value helpers then give null for
                // every field from it.
                var computer = Query("Win32_ComputerSystem", "Manufacturer,Model,SystemSKUNumber,SystemType,HypervisorPresent", ct).FirstOrDefault();
                var product = Query("Win32_ComputerSystemProduct", "UUID,IdentifyingNumber,Version", ct).FirstOrDefault();
                var bios = Query("Win32_BIOS", "SerialNumber,Manufacturer,SMBIOSBIOSVersion,ReleaseDate", ct).FirstOrDefault();
                var enclosure = Query("Win32_SystemEnclosure", "ChassisTypes,SMBIOSAssetTag", ct).FirstOrDefault();
                var board = Query("Win32_BaseBoard", "Manufacturer,Product,SerialNumber", ct).FirstOrDefault();
                var manufacturer = Text(computer, "Manufacturer");
                var model = Text(computer, "Model");
                bool virtualMachine = model is not null && new[] { "virtual", "vmware", "kvm", "hvm domu", "parallels" }.Any(v => model.Contains(v, StringComparison.OrdinalIgnoreCase));
                return new
                {
                    deviceName = Environment.MachineName,
                    manufacturer, model,
                    modelNumber = Text(computer, "SystemSKUNumber"),
                    serialNumber = Text(bios, "SerialNumber") ?? Text(product, "IdentifyingNumber"),
                    hardwareUuid = Text(product, "UUID"),
                    formFactorCode = Value(enclosure, "ChassisTypes"),
                    formFactorName = Value(enclosure, "ChassisTypes") is ushort[] codes ? string.Join(", ", codes.Select(ChassisType)) : null,
                    assetTag = Text(enclosure, "SMBIOSAssetTag"),
                    virtualMachine = computer is null ? (bool?)null : virtualMachine,
                    hypervisorPresent = Value(computer, "HypervisorPresent"),
                    firmwareVendor = Text(bios, "Manufacturer"),
                    firmwareVersion = Text(bios, "SMBIOSBIOSVersion"),
                    firmwareReleaseDate = Date(Value(bios, "ReleaseDate")),
                    boardVendor = Text(board, "Manufacturer"),
                    boardProduct = Text(board, "Product"),
                    boardSerialNumber = Text(board, "SerialNumber")
                };
            });
            // A processor query failure marks the whole section, since it is not wrapped in its
            // own Read.
            Section("processor", () => new { processors = Query("Win32_Processor", "Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,Architecture", ct) });
            Section("memory", () =>
            {
                var sticks = Query("Win32_PhysicalMemory", "DeviceLocator,BankLabel,Manufacturer,PartNumber,SerialNumber,Capacity,Speed,ConfiguredClockSpeed,SMBIOSMemoryType", ct);
                var arrays = Query("Win32_PhysicalMemoryArray", "MemoryDevices,MaxCapacityEx", ct);
                // Adds up the slot counts of all memory arrays, with a missing count treated as 0.
                // For example, two arrays of 2 slots each give 4.
                int slots = arrays.Sum(a => Convert.ToInt32(Value(a, "MemoryDevices") ?? 0));
                // The total is queried separately from the identity section's Win32_ComputerSystem
                // row, because each section reads independently.
                var total = Value(Query("Win32_ComputerSystem", "TotalPhysicalMemory", ct).FirstOrDefault(), "TotalPhysicalMemory");
                return new
                {
                    totalBytes = total,
                    modules = sticks,
                    arrays,
                    populatedSlots = sticks.Count,
                    slots = slots > 0 ? slots : (int?)null,
                    freeSlots = slots > 0 && slots >= sticks.Count ? slots - sticks.Count : (int?)null,
                    maxBytes = arrays.Count > 0 && arrays.All(a => Convert.ToUInt64(Value(a, "MaxCapacityEx") ?? 0UL) > 0)
                        ? (ulong?)((ulong)arrays.Sum(a => Convert.ToDecimal(Value(a, "MaxCapacityEx"))) * 1024UL) : null
                };
            });
            Section("storage", () =>
            {
                var disks = Query("Win32_DiskDrive", "Index,Model,SerialNumber,Size,InterfaceType,MediaType,FirmwareRevision,Status", ct);
                // Wrapped in Read so an absent or denied storage namespace becomes a nested
                // section state, while the Win32_DiskDrive result above still stands.
                var extended = Read(() => Query("MSFT_PhysicalDisk", "FriendlyName,SerialNumber,MediaType,BusType,Size,HealthStatus,OperationalStatus", ct, "root\\Microsoft\\Windows\\Storage"));
                // Only ready fixed drives, at most 100. Reading the label or size of a drive that
                // is not ready would fail.
                var volumes = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                    .Take(100).Select(d => new { drive = d.Name, label = d.VolumeLabel, fileSystem = d.DriveFormat, totalBytes = d.TotalSize, freeBytes = d.AvailableFreeSpace }).ToArray();
                return new { disks, physicalDisks = extended, volumes };
            });
            Section("network", () => new
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Take(100).Select(n =>
                {
                    var p = n.GetIPProperties();
                    return new
                    {
                        name = n.Name, description = n.Description,
                        macAddress = n.GetPhysicalAddress().ToString(), operationalStatus = n.OperationalStatus.ToString(), speed = n.Speed,
                        addresses = p.UnicastAddresses.Select(a => a.Address.ToString()).ToArray(),
                        gateways = p.GatewayAddresses.Select(a => a.Address.ToString()).ToArray(),
                        dnsServers = p.DnsAddresses.Select(a => a.ToString()).ToArray(), dnsSuffix = p.DnsSuffix,
                        dhcpServers = p.DhcpServerAddresses.Select(a => a.ToString()).ToArray()
                    };
                }).ToArray()
            });
            Section("security", () =>
            {
                // Every security source below has its own Read, so one denied or missing provider
                // shows its own state without hiding the others.
                var bitLocker = Read(() => Query("Win32_EncryptableVolume", "DriveLetter,ProtectionStatus,ConversionStatus,EncryptionMethod", ct, "root\\CIMV2\\Security\\MicrosoftVolumeEncryption"));
                var tpm = Read(() => new { devices = Query("Win32_Tpm", "SpecVersion,IsActivated_InitialValue,IsEnabled_InitialValue,IsOwned_InitialValue", ct, "root\\CIMV2\\Security\\MicrosoftTpm") });
                // An integer registry value of 1 gives true and any other integer gives false. A
                // missing key or a non-integer value gives null.
                var secureBoot = Read(() => new { enabled = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled", null) is int sb ? sb == 1 : (bool?)null });
                var defender = Read(() => Query("MSFT_MpComputerStatus", "AMServiceEnabled,AntivirusEnabled,RealTimeProtectionEnabled,AntivirusSignatureLastUpdated,AntivirusSignatureVersion,AntivirusSignatureAge", ct, "root\\Microsoft\\Windows\\Defender"));
                var antivirus = Read(() => Query("AntiVirusProduct", "displayName,productState,timestamp", ct, "root\\SecurityCenter2"));
                var firewall = Read(ReadFirewall);
                return new { bitLocker, tpm, secureBootEnabled = secureBoot, defender, antivirus, firewall };
            });
            Section("operatingSystem", () =>
            {
                var os = Query("Win32_OperatingSystem", "Caption,Version,BuildNumber,OSArchitecture,InstallDate,LastBootUpTime,ProductType", ct).FirstOrDefault();
                var computer = Query("Win32_ComputerSystem", "Domain,PartOfDomain", ct).FirstOrDefault();
                var entra = Read(ReadEntraJoin);
                // Restricted by the WHERE clause to products with the given ApplicationID that
                // have a partial product key.
                var license = Read(() => Query("SoftwareLicensingProduct", "Name,LicenseStatus", ct, "root\\CIMV2", "ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"));
                return new
                {
                    name = Text(os, "Caption"), version = Text(os, "Version"), buildNumber = Text(os, "BuildNumber"),
                    architecture = Text(os, "OSArchitecture"), installedOn = Date(Value(os, "InstallDate")),
                    lastBootTime = Date(Value(os, "LastBootUpTime")), productType = Value(os, "ProductType"),
                    domain = Text(computer, "Domain"), domainJoined = Value(computer, "PartOfDomain"), entraJoin = entra, license
                };
            });
            // Session enumeration failure throws from ReadInteractiveUsers, and Read records it as
            // this section's state.
            Section("users", () => new { interactiveSessions = ReadInteractiveUsers(), source = "Windows Terminal Services" });
            Section("battery", () =>
            {
                var present = Query("Win32_Battery", "Name,DeviceID,Status,EstimatedChargeRemaining,EstimatedRunTime,BatteryStatus", ct);
                var designedSection = Read(() => Query("BatteryStaticData", "InstanceName,DesignedCapacity", ct, "root\\WMI"));
                var fullSection = Read(() => Query("BatteryFullChargedCapacity", "InstanceName,FullChargedCapacity", ct, "root\\WMI"));
                var cycleSection = Read(() => Query("BatteryCycleCount", "InstanceName,CycleCount", ct, "root\\WMI"));
                // Builds one entry per instance in the designed-capacity results. The full-charge
                // capacity and cycle count are matched to it by instance name through Counter.
                var details = new List<object>();
                // Data is only walked when that read produced a JSON array. An access-denied or
                // unsupported state leaves details empty.
                if (designedSection.Data is { ValueKind: JsonValueKind.Array } designed)
                    foreach (var item in designed.EnumerateArray())
                    {
                        string? instance = item.GetProperty("instanceName").GetString();
                        // The capacity stays null unless the property exists and holds a number
                        // that fits in an unsigned 64-bit integer.
                        var designedCapacity = item.TryGetProperty("designedCapacity", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetUInt64(out var dv) ? (ulong?)dv : null;
                        var fullCapacity = Counter(fullSection, "fullChargedCapacity", instance);
                        details.Add(new { instance, designedCapacity, fullCapacity, healthPercent = BatteryHealth(designedCapacity, fullCapacity), cycleCount = Counter(cycleSection, "cycleCount", instance) });
                    }
                return new { present, details, designLimits = designedSection, leveledFull = fullSection, cycleCount = cycleSection };
            });
            return report;

            // Checks cancellation first so no new provider call starts after cancellation. It then
            // stores whatever state Read produces under the section name, overwriting any earlier
            // entry with that name.
            void Section(string name, Func<object?> read)
            {
                ct.ThrowIfCancellationRequested();
                report.Sections[name] = Read(read);
            }
        }, ct);

    /// <summary>
    /// Maps failures to states. Unauthorized access and WMI access denied become "access-denied",
    /// an invalid namespace or class becomes "unsupported", and anything else becomes "error" with
    /// the message cut to 300 characters. OperationCanceledException is excluded from the last
    /// catch so cancellation still propagates out of CollectAsync.
    /// </summary>
    internal static AssetInventorySection Read(Func<object?> read)
    {
        try { return AssetInventorySection.Observed(read()); }
        catch (UnauthorizedAccessException) { return new AssetInventorySection { State = "access-denied", Error = "The Agent account cannot read this inventory provider." }; }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied) { return new AssetInventorySection { State = "access-denied", Error = "The Agent account cannot read this inventory provider." }; }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass) { return new AssetInventorySection { State = "unsupported", Error = "This inventory provider is unavailable on this system." }; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new AssetInventorySection { State = "error", Error = ex.Message[..Math.Min(ex.Message.Length, 300)] }; }
    }

    /// <summary>
    /// Native imports for the join lookup and session enumeration. Every buffer they return is
    /// released with its matching free call in a finally block below.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] private static extern int NetGetAadJoinInformation(string? tenant, out nint info);
    [DllImport("netapi32.dll")] private static extern void NetFreeAadJoinInformation(nint info);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSEnumerateSessions(nint server, int reserved, int version, out nint sessions, out int count);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSQuerySessionInformation(nint server, int id, int field, out nint buffer, out int bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// Gives the full-charge capacity as a percent of the design capacity, rounded to one decimal.
    /// For example, a design of 50000 and full of 42500 give 85.0. Either value being null or 0
    /// gives null, which avoids dividing by zero.
    /// </summary>
    internal static double? BatteryHealth(ulong? designed, ulong? full) => designed is > 0 && full is > 0 ? Math.Round(full.Value / (double)designed.Value * 100, 1) : null;
    /// <summary>
    /// Translates the listed chassis codes to names. Any other code is kept visible as "Unknown
    /// (n)", so 12 becomes "Unknown (12)".
    /// </summary>
    private static string ChassisType(ushort code) => code switch { 3 => "Desktop", 4 => "Low-profile desktop", 5 => "Pizza box", 6 => "Mini tower", 7 => "Tower", 8 => "Portable", 9 => "Laptop", 10 => "Notebook", 13 => "All-in-one", 14 => "Subnotebook", 23 => "Rack mount", 30 => "Tablet", 31 => "Convertible", 32 => "Detachable", _ => "Unknown (" + code + ")" };

    /// <summary>
    /// Builds a WQL SELECT from the comma-separated field list, with an optional WHERE filter,
    /// against the given namespace. Enumeration is bounded by an 8-second timeout. The fields
    /// string must have no spaces after commas, because each split piece is used both as the WMI
    /// property name and, camel-cased, as the row key.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(string type, string fields, CancellationToken ct, string scope = @"root\CIMV2", string? filter = null)
    {
        string query = "SELECT " + fields + " FROM " + type + (filter is null ? "" : " WHERE " + filter);
        using var searcher = new ManagementObjectSearcher(scope, query, new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(8) });
        using var results = searcher.Get();
        var rows = new List<Dictionary<string, object?>>();
        foreach (ManagementBaseObject item in results)
        {
            // Disposes each result object as it is consumed, including when cancellation or the
            // row limit throws mid-loop.
            using (item)
            {
                ct.ThrowIfCancellationRequested();
                // On the 257th row this throws instead of returning a partial list. Read turns the
                // exception into an "error" state.
                if (rows.Count >= Limit)
                    throw new IOException("Inventory provider returned too many entries.");
                var row = new Dictionary<string, object?>();
                foreach (string field in fields.Split(','))
                {
                    string name = JsonNamingPolicy.CamelCase.ConvertName(field);
                    // Strings pass through Clean, so placeholders become null. Other values, such
                    // as arrays or numbers, are stored as WMI returned them.
                    row[name] = item[field] is string text ? Clean(text) : item[field];
                }
                rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>
    /// Trims the value, returns null for blank input or any listed placeholder text (ignoring
    /// case), and cuts anything else to 512 characters.
    /// </summary>
    internal static string? Clean(string? value)
    {
        value = value?.Trim();
        return string.IsNullOrWhiteSpace(value) || new[] { "unknown", "default string", "to be filled by o.e.m.", "system serial number", "none", "not specified", "not applicable", "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff" }.Contains(value, StringComparer.OrdinalIgnoreCase) ? null : value[..Math.Min(value.Length, 512)];
    }

    /// <summary>
    /// Converts the key the same way Query builds its row keys, so callers can pass the WMI
    /// property name. A null row gives null.
    /// </summary>
    private static object? Value(Dictionary<string, object?>? row, string key) => row?.GetValueOrDefault(JsonNamingPolicy.CamelCase.ConvertName(key));
    private static string? Text(Dictionary<string, object?>? row, string key) => Value(row, key) as string;
    /// <summary>
    /// Only strings of at least 14 characters are parsed as WMI datetimes, and the result is
    /// converted to UTC. A malformed value yields null instead of failing the section.
    /// </summary>
    private static DateTime? Date(object? value)
    {
        try { return value is string text && text.Length >= 14 ? ManagementDateTimeConverter.ToDateTime(text).ToUniversalTime() : null; }
        catch (ArgumentException) { return null; }
    }

    private static object? ReadFirewall()
    {
        // If the ProgID is not registered, this throws NotSupportedException, which Read records
        // as an "error" state.
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2") ?? throw new NotSupportedException("Windows Firewall API is unavailable."))!;
        try
        {
            // The code maps index 1 to domain, 2 to private and 4 to public.
            bool domain = (bool)policy.FirewallEnabled[1];
            bool privateProfile = (bool)policy.FirewallEnabled[2];
            bool publicProfile = (bool)policy.FirewallEnabled[4];
            return new { domain, @private = privateProfile, @public = publicProfile };
        }
        finally
        {
            // Releases the COM object in finally, so it is freed even when a property read throws.
            Marshal.FinalReleaseComObject(policy);
        }
    }

    private static object? ReadEntraJoin()
    {
        // A nonzero return code throws Win32Exception, which Read records as an "error" state. A
        // zero pointer with success is reported as not joined, and no free call is made.
        int code = NetGetAadJoinInformation(null, out nint ptr);
        if (code != 0) throw new Win32Exception(code);
        if (ptr == 0) return new { state = "not-joined", tenantId = (string?)null, deviceId = (string?)null };
        try
        {
            var info = Marshal.PtrToStructure<AadJoinInfo>(ptr);
            // The code maps join type 1 to "joined", 2 to "registered" and anything else to
            // "unknown".
            return new { state = info.JoinType switch { 1 => "joined", 2 => "registered", _ => "unknown" }, tenantId = Marshal.PtrToStringUni(info.TenantId), deviceId = Marshal.PtrToStringUni(info.DeviceId) };
        }
        finally
        {
            NetFreeAadJoinInformation(ptr);
        }
    }

    private static List<object?> ReadInteractiveUsers()
    {
        // Server handle 0 and the version and reserved arguments are passed as shown. Failure
        // throws with the last Win32 error, so the users section gets an error state.
        if (!WTSEnumerateSessions(0, 0, 1, out nint sessions, out int count)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var users = new List<object?>();
            // Walks the native array by stepping a pointer by the managed struct size, reading at
            // most Limit entries even if more sessions exist.
            for (int i = 0; i < Math.Min(count, Limit); i++)
            {
                var session = Marshal.PtrToStructure<WtsSession>(sessions + i * Marshal.SizeOf<WtsSession>());
                string? user = QuerySessionString(5, session.Id);
                // Sessions with no user name are skipped. The code maps state 0 to "active", 4 to
                // "disconnected" and any other value to "other".
                if (!string.IsNullOrWhiteSpace(user))
                    users.Add(new { user, domain = QuerySessionString(7, session.Id), sessionId = session.Id, state = session.State == 0 ? "active" : session.State == 4 ? "disconnected" : "other" });
            }
            return users;
        }
        finally { WTSFreeMemory(sessions); }
    }

    /// <summary>
    /// A failed query returns null instead of throwing, so one unreadable session does not abort
    /// the whole list. A successful buffer is always freed.
    /// </summary>
    private static string? QuerySessionString(int field, int sessionId)
    {
        if (!WTSQuerySessionInformation(0, sessionId, field, out nint buffer, out int bytes)) return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }

    /// <summary>
    /// Returns the first numeric value of the field whose instance name equals the given one. It
    /// returns null when the section holds no array, no instance matches, or the value is not an
    /// unsigned 64-bit number.
    /// </summary>
    private static ulong? Counter(AssetInventorySection section, string field, string? instance)
    {
        if (section.Data is not { ValueKind: JsonValueKind.Array } data) return null;
        foreach (var item in data.EnumerateArray())
            if (item.GetProperty("instanceName").GetString() == instance &&
                item.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out ulong count)) return count;
        return null;
    }

    /// <summary>
    /// Sequential layout with fields in this order; reading DeviceId or TenantId relies on the
    /// order and sizes matching the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AadJoinInfo { public int JoinType; public nint Certificate; public nint DeviceId; public nint IdpDomain; public nint TenantId; }
    /// <summary>
    /// Layout used as the element stride in ReadInteractiveUsers, so adding or reordering fields
    /// would misread every element after the first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSession { public int Id; public nint Station; public int State; }
}

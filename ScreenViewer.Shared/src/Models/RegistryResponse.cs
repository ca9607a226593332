/*
 * One registry listing: the path read, its subkeys and its values, with both lists empty by
 * default.
 */
namespace ScreenViewer.Shared.Models;

public class RegistryResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>Registry path (e.g. "HKEY_LOCAL_MACHINE\Software\...")</summary>
    public string CurrentPath { get; set; } = string.Empty;
    public List<RegistryKey> SubKeys { get; set; } = new();
    public List<RegistryValue> Values { get; set; } = new();
}

/*
 * Every field is nullable, so a setting that was not read stays null instead of showing zero or
 * false.
 */
namespace ScreenViewer.Shared.Models;

/// <summary>
/// Snapshot of the target machine's power-management configuration.
/// </summary>
public class PowerStatusReport
{
    public DateTime? ReportedAtUtc { get; set; }
    public string? ActiveSchemeGuid { get; set; }
    public string? ActiveSchemeName { get; set; }

    /// <summary>
    /// Each Ac/Dc pair holds the same setting, one value per power source, in minutes.
    /// </summary>
    public int? AcDisplayOffMinutes { get; set; }
    public int? DcDisplayOffMinutes { get; set; }
    public int? AcSleepMinutes { get; set; }
    public int? DcSleepMinutes { get; set; }
    public int? AcHibernateMinutes { get; set; }
    public int? DcHibernateMinutes { get; set; }

    public string? LidCloseAction { get; set; }
    public string? PowerButtonAction { get; set; }
    public string? SleepButtonAction { get; set; }

    /// <summary>
    /// Null means unknown, which is kept apart from false.
    /// </summary>
    public bool? AllowHybridSleep { get; set; }
    public bool? AllowHibernate { get; set; }
}

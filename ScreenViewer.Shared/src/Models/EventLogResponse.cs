/*
 * Event-log query result; Entries starts empty, never null, by default.
 */
namespace ScreenViewer.Shared.Models;

public class EventLogResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<EventLogEntry> Entries { get; set; } = new();
}

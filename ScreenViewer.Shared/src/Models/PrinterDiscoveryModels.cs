/*
 * Printer scan request, which defaults to a 120-second timeout, and its response listing the
 * printers found.
 */
namespace ScreenViewer.Shared.Models;

public class PrinterDiscoveryRequest : ManagementRequest
{
    public int TimeoutSeconds { get; set; } = 120;
}

public class PrinterDiscoveryResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<InstalledPrinterInfo> Printers { get; set; } = new();
}

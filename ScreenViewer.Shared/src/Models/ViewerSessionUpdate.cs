namespace ScreenViewer.Shared.Models;

/// <summary>
/// Who is watching a session; ViewerCount is sent alongside the list of emails.
/// </summary>
public class ViewerSessionUpdate
{
    public int ViewerCount { get; set; }
    public List<string> ViewerEmails { get; set; } = new();
}

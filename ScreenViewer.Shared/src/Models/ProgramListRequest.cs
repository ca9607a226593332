/*
 * Two requests that carry only the fields ManagementRequest supplies.
 */
namespace ScreenViewer.Shared.Models;

public class ProgramListRequest : ManagementRequest
{
}

public class SystemInfoRequest : ManagementRequest
{
}

using ScreenViewer.Shared.Utils;

namespace ScreenViewer.Tests;

public class ClientIdHelperTests
{
    [Fact]
    public void DisplayFormatKeepsDashedIdsAndHashesOthersToThreeGroups()
    {
        Assert.Equal("123-456-789", ClientIdHelper.ToDisplayFormat("123-456-789"));
        var display = ClientIdHelper.ToDisplayFormat("AGT-0123456789abcdef");
        Assert.Matches(@"^\d{3}-\d{3}-\d{3}$", display);
        Assert.Equal(display, ClientIdHelper.ToDisplayFormat("0123456789abcdef"));
    }
}

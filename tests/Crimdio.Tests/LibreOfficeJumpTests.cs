using Sylavo.Core.Models;
using Sylavo.UI;

namespace Crimdio.Tests;

// E5: the LibreOffice jump's wait rule and how the UNO client's answer becomes the outcome the
// main window reports (LibreOffice itself is not needed for these).
public class LibreOfficeJumpTests
{
    [Fact]
    public void WaitRuleCountsFromTheConnectionOnceThereIsOne()
    {
        Assert.False(LibreOfficeNavigator.IsOverdue(false, 59_000, -1));
        Assert.True(LibreOfficeNavigator.IsOverdue(false, 61_000, -1));
        // Connected at 50 s: the open limit runs from there, plus the jump's once the document is in.
        Assert.False(LibreOfficeNavigator.IsOverdue(false, 105_000, 50_000));
        Assert.True(LibreOfficeNavigator.IsOverdue(false, 115_000, 50_000));
        Assert.False(LibreOfficeNavigator.IsOverdue(true, 115_000, 50_000));
    }

    [Fact]
    public void ClientAnswersBecomeTheOutcomes()
    {
        Assert.Equal(AppSettingRequest.LibreOfficeHiddenSheet, LibreOfficeNavigator.OutcomeOf("hiddensheet").Request);
        Assert.True(LibreOfficeNavigator.OutcomeOf("csvreopened").Opened);
        Assert.True(LibreOfficeNavigator.OutcomeOf("busy").IsBusy);
        Assert.False(LibreOfficeNavigator.OutcomeOf("something else").Opened);
    }
}

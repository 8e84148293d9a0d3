/*
 * Checks wrap-around tab cycling and dotted version comparison.
 */
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class WindowTests
{
    [Fact]
    public void CycleIndex_WrapsBothWaysAndIsZeroWithoutTabs()
    {
        Assert.Equal(0, Cycle.Index(2, 3, true));
        // Going back from the first of 3 tabs wraps to index 2.
        Assert.Equal(2, Cycle.Index(0, 3, false));
        Assert.Equal(0, Cycle.Index(0, 0, false));
    }

    [Fact]
    public void SemVerIsNewer_ComparesNumericPartsWithMissingOrNonNumericAsZero()
    {
        Assert.True(SemVer.IsNewer("1.10", "1.9"));
        Assert.False(SemVer.IsNewer("1.9", "1.10"));
        Assert.False(SemVer.IsNewer("1.0", "1"));
        // The part 3-beta is not numeric, so it counts as zero and 1.2.3-beta equals 1.2.
        Assert.False(SemVer.IsNewer("1.2.3-beta", "1.2"));
        Assert.True(SemVer.IsNewer("1.0.1", "1"));
    }
}

/*
 * Checks the layout arithmetic on (Left, Top, Right, Bottom) tuples: when a front window covers
 * enough of a target to align with it, and how each tile maps onto a work area.
 */
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class LayoutTests
{
    [Fact]
    public void ShouldAlign_OnlyWhenFrontCoversMoreThanHalfOfTarget()
    {
        var target = (0, 0, 1000, 800);
        Assert.True(Layout.ShouldAlign(target, (10, 10, 1010, 810)));
        Assert.False(Layout.ShouldAlign(target, (1000, 0, 2000, 800)));
        // Here the overlap is 500 × 800 = 400000, exactly half of 800000, so alignment needs
        // strictly more than half.
        Assert.False(Layout.ShouldAlign(target, (500, 0, 1000, 800)));
        Assert.False(Layout.ShouldAlign((0, 0, 0, 800), (0, 0, 1000, 800)));
    }

    [Fact]
    public void TileFrame_MapsUnitFractionsOntoArea()
    {
        var area = (100, 50, 1100, 850);
        Assert.Equal((100, 50, 600, 850), Layout.TileFrame(Layout.Tile.Left, area));
        // A third of the 1000-wide area ends at 100 + 333 = 433.
        Assert.Equal((100, 50, 433, 850), Layout.TileFrame(Layout.Tile.LeftThird, area));
        Assert.Equal((600, 450, 1100, 850), Layout.TileFrame(Layout.Tile.BottomRight, area));
        Assert.Equal(area, Layout.TileFrame(Layout.Tile.Fill, area));
    }

    [Fact]
    public void TileFrame_TilesMeetAndReachTheAreaEdges()
    {
        var area = (0, 0, 1000, 600);
        Assert.Equal(Layout.TileFrame(Layout.Tile.MiddleThird, area).Right, Layout.TileFrame(Layout.Tile.RightThird, area).Left);
        Assert.Equal(1000, Layout.TileFrame(Layout.Tile.RightThird, area).Right);
        // With width 1001 the split falls at 500, yet the tile still ends on 1001.
        Assert.Equal((500, 0, 1001, 601), Layout.TileFrame(Layout.Tile.Right, (0, 0, 1001, 601)));
        Assert.Equal(601, Layout.TileFrame(Layout.Tile.Bottom, (0, 0, 1001, 601)).Bottom);
    }
}

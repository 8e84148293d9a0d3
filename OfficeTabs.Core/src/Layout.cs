namespace OfficeTabs.Core;

using System;

/// <summary>Window alignment and tiling geometry.</summary>
public static class Layout
{
    /// <summary>Requires the front window to cover more than 50% of the
    /// target's own area: never true for side-by-side windows on one screen,
    /// true for windows stacked on top of each other.</summary>
    public static bool ShouldAlign((int Left, int Top, int Right, int Bottom) target,
                                   (int Left, int Top, int Right, int Bottom) front)
    {
        // Clamped at 0 so disjoint rectangles give zero overlap, not a negative that could
        // multiply into a positive area.
        int xOverlap = Math.Max(0, Math.Min(target.Right, front.Right) - Math.Max(target.Left, front.Left));
        int yOverlap = Math.Max(0, Math.Min(target.Bottom, front.Bottom) - Math.Max(target.Top, front.Top));
        // Long avoids int overflow for large rectangles; a zero or negative area never aligns.
        long targetArea = (long)(target.Right - target.Left) * (target.Bottom - target.Top);
        // Strictly greater: exactly half coverage, as with a window on one half of the target,
        // does not align.
        return targetArea > 0 && (double)xOverlap * yOverlap / targetArea > 0.5;
    }

    /// <summary>Halves, thirds and quarters, plus fill.</summary>
    public enum Tile { Left, Right, Top, Bottom, Fill, LeftThird, MiddleThird, RightThird, TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>Rows for a picker grouped by intent: sided pairs, the three
    /// thirds, the four quarters, stacked pair, then Fill.</summary>
    public static readonly Tile[][] Groups = { new[] { Tile.Left, Tile.Right }, new[] { Tile.LeftThird, Tile.MiddleThird, Tile.RightThird }, new[] { Tile.TopLeft, Tile.TopRight, Tile.BottomLeft, Tile.BottomRight }, new[] { Tile.Top, Tile.Bottom }, new[] { Tile.Fill } };

    public static string Title(Tile t) => t switch
    {
        Tile.Left => "Tile left half",
        Tile.Right => "Tile right half",
        Tile.Top => "Tile top half",
        Tile.Bottom => "Tile bottom half",
        Tile.LeftThird => "Left third",
        Tile.MiddleThird => "Middle third",
        Tile.RightThird => "Right third",
        Tile.TopLeft => "Top left quarter",
        Tile.TopRight => "Top right quarter",
        Tile.BottomLeft => "Bottom left quarter",
        Tile.BottomRight => "Bottom right quarter",
        _ => "Fill screen",
    };

    /// <summary>Unit fractions (x, y, width, height) of the visible area.</summary>
    public static (double X, double Y, double W, double H) Unit(Tile t) => t switch
    {
        Tile.Left => (0, 0, 0.5, 1),
        Tile.Right => (0.5, 0, 0.5, 1),
        Tile.Top => (0, 0, 1, 0.5),
        Tile.Bottom => (0, 0.5, 1, 0.5),
        Tile.LeftThird => (0, 0, 1.0 / 3, 1),
        Tile.MiddleThird => (1.0 / 3, 0, 1.0 / 3, 1),
        Tile.RightThird => (2.0 / 3, 0, 1.0 / 3, 1),
        Tile.TopLeft => (0, 0, 0.5, 0.5),
        Tile.TopRight => (0.5, 0, 0.5, 0.5),
        Tile.BottomLeft => (0, 0.5, 0.5, 0.5),
        Tile.BottomRight => (0.5, 0.5, 0.5, 0.5),
        _ => (0, 0, 1, 1),
    };

    /// <summary>Maps a unit fraction onto a rect.</summary>
    public static (int Left, int Top, int Right, int Bottom) TileFrame(Tile t, (int Left, int Top, int Right, int Bottom) area)
    {
        var (u, v, w, h) = Unit(t);
        int aw = area.Right - area.Left, ah = area.Bottom - area.Top;
        // Each edge rounds from the area on its own, so adjacent tiles share their edge and the
        // far tiles end on the area's edge. Example: width 1000 gives thirds at 0, 333, 667, 1000.
        int left = area.Left + (int)Math.Round(u * aw);
        int top = area.Top + (int)Math.Round(v * ah);
        return (left, top, area.Left + (int)Math.Round((u + w) * aw), area.Top + (int)Math.Round((v + h) * ah));
    }
}

namespace OfficeTabs.Core;

using System;

/// <summary>Wraparound step for switching between tabs. With no tabs the
/// result is 0.</summary>
public static class Cycle
{
    /// <summary>
    /// The extra + count handles C#'s negative remainder. Example: current 0, count 3, backward
    /// gives ((-1 % 3) + 3) % 3 = 2.
    /// </summary>
    public static int Index(int current, int count, bool forward) =>
        count > 0 ? (((current + (forward ? 1 : -1)) % count) + count) % count : 0;
}

/// <summary>Dotted-numeric version compare ("1.2.3"); missing or
/// non-numeric parts are 0.</summary>
public static class SemVer
{
    /// <summary>
    /// True only when a is strictly newer; equal versions give false. Example: "1.10" vs "1.9" is
    /// newer, "1.0" vs "1" is equal.
    /// </summary>
    public static bool IsNewer(string a, string b)
    {
        string[] pa = a.Split('.'), pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Parts like "3-beta" fail parsing and count as 0.
            int x = i < pa.Length && int.TryParse(pa[i], out var v) ? v : 0;
            int y = i < pb.Length && int.TryParse(pb[i], out var w) ? w : 0;
            if (x != y) return x > y;
        }
        return false;
    }
}

namespace OfficeTabs.Core;


/// <summary>Fixed tag color names.</summary>
public static class TagColors
{
    /// <summary>
    /// Order is fixed; code may rely on position as well as name.
    /// </summary>
    public static readonly string[] All = { "red", "orange", "yellow", "green", "blue", "purple" };
}

namespace OfficeTabs.Core;

/// <summary>An Office "family" MTab can tab for, with its process name, COM
/// ProgID, top-level window class and brand color.</summary>
public sealed record OfficeApp(
    string Key,            // also the settings key
    string DisplayName,    // tab label fallback + preferences row
    string ProcessName,    // process stem: identity
    string ProgId,         // COM
    string WindowClass,    // Windows top-level class
    string? DocNoun,       // what a saved item is called; null when there is none
    byte R, byte G, byte B) // tab accent = brand color
{
    /// <summary>
    /// The RGB triple is the tab accent; Accent returns it unchanged for Office-backed tabs.
    /// </summary>
    public static readonly OfficeApp Word = new OfficeApp("word", "Word", "WINWORD", "Word.Application", "OpusApp", "document", 43, 87, 154);
    public static readonly OfficeApp Excel = new OfficeApp("excel", "Excel", "EXCEL", "Excel.Application", "XLMAIN", "workbook", 33, 115, 70);
    public static readonly OfficeApp PowerPoint = new OfficeApp("powerpoint", "PowerPoint", "POWERPNT", "PowerPoint.Application", "PPTFrameClass", "presentation", 210, 71, 38);
    // Outlook has no documents to save (docNoun null).
    public static readonly OfficeApp Outlook = new OfficeApp("outlook", "Outlook", "OUTLOOK", "Outlook.Application", "rctrl_renwnd32", null, 0, 120, 212);

    /// <summary>
    /// FromProcessName and the default Apps map both walk this array, so a new family must be added
    /// here to be found or enabled.
    /// </summary>
    public static readonly OfficeApp[] All = { Word, Excel, PowerPoint, Outlook };

    /// <summary>File extensions that belong to this family (case-insensitive);
    /// anything not Word, Excel or PowerPoint gets the Outlook item types.</summary>
    public System.Collections.Generic.HashSet<string> Extensions => Key switch
    {
        "word" => new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "doc", "docx", "docm", "dot", "dotx", "dotm", "rtf", "odt" },
        "excel" => new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "xls", "xlsx", "xlsm", "xlsb", "xlt", "xltx", "xltm", "csv", "ods" },
        "powerpoint" => new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "ppt", "pptx", "pptm", "pot", "potx", "potm", "pps", "ppsx", "odp" },
        _ => new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "msg", "eml", "oft" },
    };

    /// <summary>Looks a family up by process name (case-insensitive).</summary>
    public static OfficeApp? FromProcessName(string name) =>
        System.Linq.Enumerable.FirstOrDefault(All,
            a => string.Equals(a.ProcessName, name, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>A tab's subject: one <see cref="OfficeApp"/>, or <c>Office</c> =
/// null for other apps (then <c>Accent</c> is a deterministic palette pick by
/// key hash).</summary>
public sealed record TrackedApp(string Key, string DisplayName, OfficeApp? Office)
{
    /// <summary>
    /// Reuses the family key, so settings and hidden-app entries for the Office tab and its tracked
    /// app share one key.
    /// </summary>
    public static TrackedApp From(OfficeApp o) => new TrackedApp(o.Key, o.DisplayName, o);

    /// <summary>
    /// Eight colors; a key's slot is StableHash(key) % 8, so two apps can share a color.
    /// </summary>
    private static readonly (byte, byte, byte)[] Palette =
        { (92, 107, 191), (51, 140, 140), (153, 102, 179), (191, 115, 51),
          (77, 140, 89), (179, 77, 102), (89, 128, 166), (140, 140, 77) };

    /// <summary>
    /// StableHash is masked non-negative, so the modulo index is always within the palette.
    /// </summary>
    public (byte R, byte G, byte B) Accent =>
        Office != null ? (Office.R, Office.G, Office.B)
        : Palette[StableHash(Key) % Palette.Length];

    /// <summary>Deterministic, spread hash (DJB variant). NOT
    /// <c>string.GetHashCode()</c>, which is randomized per process on .NET
    /// Core and would reshuffle every synthetic tab's accent on each launch.</summary>
    public static int StableHash(string s)
    {
        // Example: "a" gives 5381 * 33 + 97 = 177670. Changing the seed or multiplier recolors
        // every non-Office tab.
        int h = 5381;
        foreach (char c in s) h = unchecked(h * 33 + c);
        // Clears the sign bit so the modulo in Accent never yields a negative index, even after
        // overflow wrapped h.
        return h & 0x7FFFFFFF;
    }
}

/*
 * Turns a window's file path or title into a short tab label. A path yields its file name;
 * otherwise trailing app and status suffixes are peeled off the title. Known Office extensions are
 * then dropped. TagKey builds a grouping key from the path, or from the cleaned title prefixed
 * with "title:".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OfficeTabs.Core;

public static class TabLabel
{
    private static readonly HashSet<string> OfficeExtensions = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "doc", "docx", "docm", "dot", "dotx", "rtf",
        "xls", "xlsx", "xlsm", "xlsb", "csv",
        "ppt", "pptx", "pptm", "pot", "potx",
    };

    private static readonly string[] SuffixWords = new[]
    {
        "Saved", "Word", "Excel", "PowerPoint", "Outlook",
        "Compatibility Mode", "Read-Only", "Protected View",
        "Repaired", "Shared", "Last Modified", "AutoRecovered",
        "Autosaved", "Message (HTML)", "Message (Plain Text)",
        "Message (Rich Text)",
    };

    /// <summary>
    /// Matches one suffix at the very end, either after a dash, en dash, em dash or bullet, or
    /// inside square brackets. Only the dash form also accepts "Saved to ..." and "Last
    /// Modified..." text.
    /// </summary>
    private static readonly Regex Suffix = new(
        @"(\s*[-–—•]\s*("
            + string.Join("|", SuffixWords.Select(Regex.Escape).Append(@"Saved to .+").Append(@"Last Modified.*"))
            + @")|\s*\[("
            + string.Join("|", SuffixWords.Select(Regex.Escape))
            + @")\])\s*$",
        RegexOptions.Compiled);

    public static string Label(string title, string path)
    {
        if (!string.IsNullOrEmpty(path))
            return StripExtension(Path.GetFileName(path));

        var text = title;
        // Each pass removes one trailing suffix until none matches. For example, "Budget.xlsx -
        // Read-Only - Excel" loses " - Excel", then " - Read-Only", and finally becomes "Budget".
        while (true)
        {
            var match = Suffix.Match(text);
            if (!match.Success) break;
            text = text.Remove(match.Index, match.Length);
        }
        return StripExtension(text.Trim());
    }

    private static string StripExtension(string name)
    {
        var ext = Path.GetExtension(name).TrimStart('.');
        // Extensions are compared without regard to case. Any extension not in the set is kept, so
        // "notes.txt" stays whole.
        return OfficeExtensions.Contains(ext) ? Path.GetFileNameWithoutExtension(name) : name;
    }

    public static string TagKey(string title, string path) =>
        string.IsNullOrEmpty(path) ? "title:" + Label(title, null) : path;
}

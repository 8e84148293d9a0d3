namespace OfficeTabs.Core;

using System;
using System.IO;

/// <summary>Append-only diagnostics log. Never throws.</summary>
public static class Log
{
    /// <summary>Overridable; defaults to MTab.log under the local application
    /// data folder.</summary>
    public static string Path { get; set; } =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MTab", "MTab.log");

    /// <summary>
    /// The lock serializes appends from threads within this process only, so lines from concurrent
    /// writers don't interleave.
    /// </summary>
    private static readonly object Gate = new object();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // The folder may not exist on first run, and AppendAllText does not create it.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
        }
        catch { /* diagnostics must never break the feature */ }
    }
}

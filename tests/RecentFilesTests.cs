/*
 * Checks how recent files are merged from two maps of path to time and filtered by app, query and
 * existence.
 */
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class RecentFilesTests
{
    /// <summary>
    /// The path gone.docx is treated as missing by Exists below.
    /// </summary>
    private static Dictionary<string, double> Seeds() =>
        new() { ["/d/a.docx"] = 10, ["/d/b.xlsx"] = 20, ["/d/gone.docx"] = 30 };

    private static Dictionary<string, double> Own() =>
        new() { ["/D/A.DOCX"] = 40, ["/d/b.xlsx"] = 5, ["/d/c.pptx"] = 25, ["/d/x.docx"] = 1 };

    private static bool Exists(string path) => !path.Contains("gone");

    [Fact]
    public void List_MergesOwnOverSeedsByNewerTimeNewestFirst()
    {
        // Paths match in any case and the newer time wins: own a at 40 beats seed 10, seed b at 20
        // beats own 5, so the order is a 40, c 25, b 20, x 1.
        Assert.Equal(new[] { "/d/a.docx", "/d/c.pptx", "/d/b.xlsx", "/d/x.docx" },
            RecentFiles.List(Own(), Seeds(), "", Exists));
    }

    [Fact]
    public void List_FiltersByAppThenAppKeyQueryAndExistence()
    {
        Assert.Equal(new[] { "/d/a.docx", "/d/x.docx" },
            RecentFiles.List(Own(), Seeds(), " ", Exists, OfficeApp.Word, "powerpoint"));
        Assert.Equal(new[] { "/d/a.docx", "/d/c.pptx", "/d/b.xlsx" },
            RecentFiles.List(Own(), Seeds(), "", Exists, appKey: "powerpoint",
                apps: new() { ["/d/c.pptx"] = "powerpoint", ["/d/x.docx"] = "word" }));
        // The query is trimmed and matched in any case.
        Assert.Equal(new[] { "/d/a.docx" }, RecentFiles.List(Own(), Seeds(), "  A.DOC ", Exists));
    }
}

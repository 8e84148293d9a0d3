/*
 * Checks that RenameDocument refuses a name already taken or equal to the current one before any
 * COM call, leaving both files untouched.
 */
using App.Windowing;
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class OfficeAppLocatorTests
{
    [Fact]
    public void RenameDocument_RefusesExistingOrSameNameBeforeAnyComCall()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "Report.docx");
        File.WriteAllText(path, "report");
        File.WriteAllText(Path.Combine(dir, "Final.docx"), "final");
        // A COM call fails on this machine and logs; a refusal before it logs nothing.
        Log.Path = Path.Combine(dir, "test.log");
        var entry = new WindowEntry(1, TrackedApp.From(OfficeApp.Word), 1);

        Assert.Null(OfficeAppLocator.RenameDocument(entry, path, "Final"));
        // Differing only in case still counts as the same name.
        Assert.Null(OfficeAppLocator.RenameDocument(entry, path, "REPORT"));
        Assert.False(File.Exists(Log.Path));
        Assert.Equal("report", File.ReadAllText(path));
        Assert.Equal("final", File.ReadAllText(Path.Combine(dir, "Final.docx")));
    }
}

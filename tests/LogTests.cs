/*
 * Checks that Log.Write creates a missing folder, appends one line per call and swallows failures.
 */
using OfficeTabs.Core;
using Xunit;

// Log.Path and the environment are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeTabs.Tests;

public class LogTests
{
    [Fact]
    public void Write_CreatesFolderAppendsLinesAndNeverThrows()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Log.Path = Path.Combine(dir, "sub", "test.log");
        Log.Write("one");
        Log.Write("two");
        string[] lines = File.ReadAllLines(Log.Path);
        Assert.Equal(2, lines.Length);
        // Each line ends with a space and then the message.
        Assert.EndsWith(" two", lines[1]);

        // The folder now lies under an existing file, so it cannot be created; this Write must
        // still return without throwing.
        Log.Path = Path.Combine(Log.Path, "under-a-file.log");
        Log.Write("three");
    }
}

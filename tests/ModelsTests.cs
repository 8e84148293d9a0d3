/*
 * Checks Office family lookup by process name, each family's extension list and how a tracked
 * app's accent colour is picked.
 */
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class ModelsTests
{
    [Fact]
    public void FromProcessName_MatchesAnyCaseAndUnknownIsNull()
    {
        Assert.Same(OfficeApp.Word, OfficeApp.FromProcessName("winword"));
        Assert.Same(OfficeApp.PowerPoint, OfficeApp.FromProcessName("POWERPNT"));
        Assert.Null(OfficeApp.FromProcessName("notepad"));
    }

    [Fact]
    public void Extensions_BelongToTheirFamily()
    {
        // The upper-case DOCX must be found in Word's list.
        Assert.Contains("DOCX", OfficeApp.Word.Extensions);
        Assert.Contains("csv", OfficeApp.Excel.Extensions);
        Assert.DoesNotContain("docx", OfficeApp.Excel.Extensions);
        Assert.Contains("msg", OfficeApp.Outlook.Extensions);
    }

    [Fact]
    public void Accent_IsBrandColourForOfficeElsePaletteSlotOfStableHash()
    {
        Assert.Equal(((byte)33, (byte)115, (byte)70), TrackedApp.From(OfficeApp.Excel).Accent);
        // The hash is pinned to a fixed number, so an app keeps the same palette colour from one
        // run to the next.
        Assert.Equal(177670, TrackedApp.StableHash("a"));
        Assert.Equal(((byte)89, (byte)128, (byte)166), new TrackedApp("a", "A", null).Accent);
    }
}

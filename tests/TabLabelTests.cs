/*
 * Checks how a tab's label and tag key come from the document path or, failing that, from the
 * window title.
 */
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class TabLabelTests
{
    [Fact]
    public void Label_PrefersPathElseStripsStatusPartsThenOfficeExtension()
    {
        // A path wins over the title, giving the file name without its extension.
        Assert.Equal("Budget", TabLabel.Label("Other - Excel", "/docs/Budget.xlsx"));
        Assert.Equal("Report", TabLabel.Label("Report.docx [Read-Only] - Word", ""));
        Assert.Equal("Deck", TabLabel.Label("Deck.pptx • Saved to this PC - PowerPoint", ""));
        // Only Office extensions are stripped, so .txt stays.
        Assert.Equal("notes.txt", TabLabel.Label("notes.txt [Read-Only]", ""));
        Assert.Equal("Plan - Draft", TabLabel.Label("Plan - Draft", ""));
    }

    [Fact]
    public void TagKey_IsPathElseTitlePrefixedLabel()
    {
        Assert.Equal("/docs/a.docx", TabLabel.TagKey("a.docx - Word", "/docs/a.docx"));
        // Without a path the key is title: plus the label.
        Assert.Equal("title:Report", TabLabel.TagKey("Report.docx - Compatibility Mode - Word", ""));
    }
}

using PrideDor.WordAddIn.Core.Text;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class SpaceRulesTests
{
    [Fact]
    public void AsciiIdeographicAndNoBreakSpacesGoButTabsStayAndMarksCollapseToOne()
    {
        const string text = " a\u3000b\u00A0c\td \r\r";
        // Tabs stay and the "\r\r" collapses to one mark. The 4 counted are the spaces only, not
        // the extra mark.
        Assert.Equal("abc\td\r", SpaceRules.Remove(text, false));
        Assert.Equal(4, SpaceRules.Count(text, false));
    }

    [Fact]
    public void KeepingTheIndentKeepsOnlyTheLeadingRun()
    {
        const string text = "\u3000 a b \r";
        Assert.Equal("\u3000 ab\r", SpaceRules.Remove(text, true));
        Assert.Equal(2, SpaceRules.Count(text, true));
    }

    [Fact]
    public void AllSpaceParagraphIsWhollyIndentWhenKept()
    {
        // A paragraph of only spaces is entirely indent when the indent is kept.
        Assert.Equal("  \r", SpaceRules.Remove("  \r", true));
        Assert.Equal(0, SpaceRules.Count("  \r", true));
        Assert.Equal("\r", SpaceRules.Remove("  \r", false));
    }

    [Fact]
    public void NullIsEmpty()
    {
        Assert.Equal(string.Empty, SpaceRules.Remove(null!, false));
        Assert.Equal(0, SpaceRules.Count(null!, true));
    }
}

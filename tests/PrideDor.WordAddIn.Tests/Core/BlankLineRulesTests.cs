using PrideDor.WordAddIn.Core.Text;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class BlankLineRulesTests
{
    [Theory]
    [InlineData("\r\r", true)]
    [InlineData(" \t\u3000\u00A0\uFEFF\r", true)]
    [InlineData("\u0085\r", false)]
    [InlineData("\f\r", false)]
    [InlineData(" a\r", false)]
    [InlineData(null, false)]
    public void OnlyWhitespaceOrZeroWidthNoBreakSpaceParagraphsAreRemovable(string text, bool expected)
    {
        // Ideographic, no-break and zero-width no-break spaces count as blank. U+0085 and form
        // feed do not.
        Assert.Equal(expected, BlankLineRules.IsRemovable(text));
    }
}

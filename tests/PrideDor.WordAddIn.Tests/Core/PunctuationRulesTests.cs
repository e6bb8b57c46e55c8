using System;
using PrideDor.WordAddIn.Core.Text;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class PunctuationRulesTests
{
    [Fact]
    public void ChineseToEnglishMapsEveryFullWidthMarkIncludingTheEnumerationComma()
    {
        const string text = "甲，。？！：；（）【】《》“”‘’、乙";
        // All 17 full-width marks convert; the enumeration comma becomes a plain comma.
        Assert.Equal("甲,.?!:;()[]<>\"\"'',乙", PunctuationRules.Convert(text, PunctuationDirection.ZhToEn));
        Assert.Equal(17, PunctuationRules.CountHits(text, PunctuationDirection.ZhToEn));
    }

    [Fact]
    public void EnglishToChineseMapsMarksAndDropsOnlyOneFollowingSpace()
    {
        const string text = "a, b.  c(d)[e]<f>?!:;";
        // One space after a mark is dropped and the second kept. The 12 hits are the marks;
        // dropped spaces are not counted.
        Assert.Equal("a，b。 c（d）【e】《f》？！：；", PunctuationRules.Convert(text, PunctuationDirection.EnToZh));
        Assert.Equal(12, PunctuationRules.CountHits(text, PunctuationDirection.EnToZh));
    }

    [Fact]
    public void EnglishToChineseAlternatesOpeningAndClosingQuotes()
    {
        const string text = "\"a\" \"b\" 'c'";
        // Double and single quotes alternate independently, so 'c' still opens with ‘.
        Assert.Equal("“a” “b” ‘c’", PunctuationRules.Convert(text, PunctuationDirection.EnToZh));
        Assert.Equal(6, PunctuationRules.CountHits(text, PunctuationDirection.EnToZh));
    }

    [Fact]
    public void NullTextIsEmptyButAnUnknownDirectionStillThrows()
    {
        Assert.Equal(string.Empty, PunctuationRules.Convert(null!, PunctuationDirection.EnToZh));
        Assert.Equal(0, PunctuationRules.CountHits(null!, PunctuationDirection.ZhToEn));
        // The direction is checked even when the text is null.
        Assert.Throws<ArgumentOutOfRangeException>(() => PunctuationRules.Convert(null!, (PunctuationDirection)7));
        Assert.Throws<ArgumentOutOfRangeException>(() => PunctuationRules.CountHits("a", (PunctuationDirection)7));
    }
}

using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class PaginationAnomalyPolicyTests
{
    [Fact]
    public void OnlyTheLastPageBreakIsReportedAndOnlyWhenNothingButWhitespaceFollows()
    {
        // The break at 1 has "b" after it. The one at 3 has only spaces, tab, ideographic space
        // and CR LF after it.
        var anomaly = Assert.Single(PaginationAnomalyPolicy.FindBlankPageBreaks("a\fb\f \t\u3000\r\n"));
        Assert.Equal(3, anomaly.Index);
        Assert.Equal(PageBreakAnomalyKind.Trailing, anomaly.Kind);
        Assert.Empty(PaginationAnomalyPolicy.FindBlankPageBreaks("a\fb\f c\r"));
        // Null text yields no anomalies.
        Assert.Empty(PaginationAnomalyPolicy.FindBlankPageBreaks(null!));
    }

    [Theory]
    [InlineData("a\r \r\t\r", 1, 5, 2)]
    [InlineData("a\t \r\r\r", 3, 5, 2)]
    public void TrailingBlankRunStartsAtTheLastTextParagraphsMarkAndStopsBeforeTheFinalMark(string text, int expectedStart, int expectedEnd, int expectedCount)
    {
        // Trailing spaces and tabs of the last text paragraph belong to it, not to the blank run.
        Assert.True(PaginationAnomalyPolicy.TryFindTrailingBlankParagraphs(text, 2, out var start, out var end, out var count));
        // For "a\r \r\t\r" the run starts at 1 (the "a" mark) and ends at 5 (the final mark), with
        // two blank paragraphs.
        Assert.Equal((expectedStart, expectedEnd, expectedCount), (start, end, count));
    }

    [Theory]
    [InlineData("a\r \r\t\r", 3)]
    [InlineData("a\r \r\t\r", 0)]
    [InlineData("a\r\r\r ", 1)]
    [InlineData("\r\r\r", 1)]
    [InlineData("a\a\r\r\r", 1)]
    [InlineData("a\f\r\r\r", 1)]
    [InlineData("a\u000e\r\r\r", 1)]
    public void TrailingBlankRunIsNotReportedWhenTooShortUnterminatedOrAfterStructure(string text, int minimum)
    {
        Assert.False(PaginationAnomalyPolicy.TryFindTrailingBlankParagraphs(text, minimum, out _, out _, out _));
    }

    [Fact]
    public void BlankCleanupTextMustBeAllBlankWithEnoughMarks()
    {
        // " \r\t\r" holds two marks, so a minimum of 3 fails. Text with no mark fails even at
        // minimum 0.
        Assert.True(PaginationAnomalyPolicy.IsBlankParagraphCleanupText(" \r\t\r", 2));
        Assert.False(PaginationAnomalyPolicy.IsBlankParagraphCleanupText(" \r\t\r", 3));
        Assert.False(PaginationAnomalyPolicy.IsBlankParagraphCleanupText("a\r\r", 1));
        Assert.False(PaginationAnomalyPolicy.IsBlankParagraphCleanupText(" ", 0));
    }
}

using PrideDor.WordAddIn.Core.Health;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Core;

public class HeadingOrphanPolicyTests
{
    /// <summary>
    /// The defaults put the heading on page 3 and what follows on page 4, on an 800-high page with
    /// 100 margins.
    /// </summary>
    private static bool IsCandidate(
        float position, int headingPage = 3, int followingPage = 4, float top = 100f, float bottom = 100f,
        bool keptWithNext = false, bool visual = false, bool forcedBreak = false, bool table = false)
        => HeadingOrphanPolicy.IsCandidate(headingPage, followingPage, position, 800f, top, bottom, keptWithNext, visual, forcedBreak, table);

    [Theory]
    [InlineData(519f, false)]
    [InlineData(520f, true)]
    [InlineData(800f, true)]
    [InlineData(801f, false)]
    public void HeadingMustSitInTheBottomThirtyPercentOfTheTextBlock(float position, bool expected)
    {
        // Page 800 with 100 margins: the text block is 600 high, so the zone starts at 520.
        Assert.Equal(expected, IsCandidate(position));
    }

    [Fact]
    public void OnlyAMoveToExactlyTheNextPageWithNothingExplainingItCounts()
    {
        // The move must be from page n to n + 1 exactly, and page 0 is never a candidate.
        Assert.False(IsCandidate(600f, followingPage: 3));
        Assert.False(IsCandidate(600f, followingPage: 5));
        Assert.False(IsCandidate(600f, headingPage: 0, followingPage: 1));
        // Keep-with-next, a visual element, a forced break or a table each explain the move.
        Assert.False(IsCandidate(600f, keptWithNext: true));
        Assert.False(IsCandidate(600f, visual: true));
        Assert.False(IsCandidate(600f, forcedBreak: true));
        Assert.False(IsCandidate(600f, table: true));
    }

    [Fact]
    public void NegativeMarginsCountAsZeroAndNoTextBlockMeansNoCandidate()
    {
        // A top margin of -100 counts as 0: zone from 490, not 460. A bottom margin of -100
        // counts as 0: zone from 590, not 660.
        Assert.False(IsCandidate(480f, top: -100f));
        Assert.True(IsCandidate(600f, bottom: -100f));
        // Margins of 400 and 400 leave no text block on an 800 page.
        Assert.False(IsCandidate(790f, top: 400f, bottom: 400f));
    }
}
